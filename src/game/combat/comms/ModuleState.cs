/*
 * Places one base module through its shared EntityState, grid cell, rotation flag, tag, power flag
 * and minefield status, each optional.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a base module.</summary>
	[ProtoContract(Name = "ModuleState")]
	public sealed class ModuleState
	{
		/// <summary>
		/// No Specified flag: entity is null when it was not sent, so code reading entity.serverInd
		/// must handle a missing entity.
		/// </summary>
		[ProtoMember(1, Name = "entity")]
		public EntityState entity { get; set; }

		/// <summary>
		/// gridX and gridY read 0 when absent, which matches a cell at 0, so gridXSpecified and
		/// gridYSpecified are the only way to tell a module at column or row 0 from one sent
		/// without a position.
		/// </summary>
		private int? mGridX;
		[ProtoMember(2, Name = "gridX")]
		public int gridX { get { return mGridX ?? 0; } set { mGridX = value; } }
		public bool gridXSpecified { get { return mGridX != null; } set { if (!value) { mGridX = null; } } }

		private int? mGridY;
		[ProtoMember(3, Name = "gridY")]
		public int gridY { get { return mGridY ?? 0; } set { mGridY = value; } }
		public bool gridYSpecified { get { return mGridY != null; } set { if (!value) { mGridY = null; } } }

		/// <summary>
		/// rotation is a bool, not an angle; when absent it reads false.
		/// </summary>
		private bool? mRotation;
		[ProtoMember(4, Name = "rotation")]
		public bool rotation { get { return mRotation ?? false; } set { mRotation = value; } }
		public bool rotationSpecified { get { return mRotation != null; } set { if (!value) { mRotation = null; } } }

		private string mTag;
		[ProtoMember(5, Name = "tag")]
		public string tag { get { return mTag; } set { mTag = value; } }
		public bool tagSpecified { get { return mTag != null; } set { if (!value) { mTag = null; } } }

		private bool? mNoPower;
		[ProtoMember(6, Name = "noPower")]
		public bool noPower { get { return mNoPower ?? false; } set { mNoPower = value; } }
		public bool noPowerSpecified { get { return mNoPower != null; } set { if (!value) { mNoPower = null; } } }

		/// <summary>
		/// minefieldStatus is a plain int with no named values here; when absent it reads 0.
		/// </summary>
		private int? mMinefieldStatus;
		[ProtoMember(7, Name = "minefieldStatus")]
		public int minefieldStatus { get { return mMinefieldStatus ?? 0; } set { mMinefieldStatus = value; } }
		public bool minefieldStatusSpecified { get { return mMinefieldStatus != null; } set { if (!value) { mMinefieldStatus = null; } } }
	}
}
