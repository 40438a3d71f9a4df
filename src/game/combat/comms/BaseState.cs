using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: the modules of a defending base.</summary>
	[ProtoContract(Name = "BaseState")]
	public sealed class BaseState
	{
		private readonly List<ModuleState> mModulestates = new List<ModuleState>();
		/// <summary>
		/// Field number 1 identifies the list on the wire. There is no setter, so deserialization
		/// must fill the existing list.
		/// </summary>
		[ProtoMember(1, Name = "modulestates")]
		public List<ModuleState> modulestates { get { return mModulestates; } }
	}
}
