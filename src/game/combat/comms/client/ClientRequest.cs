/*
 * Wraps one client-to-server combat message for protobuf-net: a join, a command batch, or a flag
 * or value such as restart, max damage, tutorial step or AI mode. Every field is optional; the
 * nullable backing fields record whether each scalar was set, and their Specified properties let
 * protobuf-net skip unset ones.
 */
using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: the envelope of everything the client sends to the combat server; one field is set.</summary>
	[ProtoContract(Name = "ClientRequest")]
	public sealed class ClientRequest
	{
		[ProtoMember(1, Name = "join")]
		public JoinBattle join { get; set; }

		[ProtoMember(2, Name = "command")]
		public Command command { get; set; }

		/// <summary>
		/// Null means unsent; restart then reads false, so a sent false is told apart only by
		/// restartSpecified.
		/// </summary>
		private bool? mRestart;
		[ProtoMember(3, Name = "restart")]
		public bool restart { get { return mRestart ?? false; } set { mRestart = value; } }
		public bool restartSpecified { get { return mRestart != null; } set { if (!value) { mRestart = null; } } }

		private float? mMaxDamage;
		[ProtoMember(4, Name = "maxDamage")]
		public float maxDamage { get { return mMaxDamage ?? 0f; } set { mMaxDamage = value; } }
		public bool maxDamageSpecified { get { return mMaxDamage != null; } set { if (!value) { mMaxDamage = null; } } }

		private bool? mNextTutorialStep;
		[ProtoMember(5, Name = "nextTutorialStep")]
		public bool nextTutorialStep { get { return mNextTutorialStep ?? false; } set { mNextTutorialStep = value; } }
		public bool nextTutorialStepSpecified { get { return mNextTutorialStep != null; } set { if (!value) { mNextTutorialStep = null; } } }

		/// <summary>
		/// tutorialStepId reads 0 when absent, so a real step 0 needs tutorialStepIdSpecified to be
		/// seen.
		/// </summary>
		private int? mTutorialStepId;
		[ProtoMember(6, Name = "tutorialStepId")]
		public int tutorialStepId { get { return mTutorialStepId ?? 0; } set { mTutorialStepId = value; } }
		public bool tutorialStepIdSpecified { get { return mTutorialStepId != null; } set { if (!value) { mTutorialStepId = null; } } }

		private uint? mAiMode;
		[ProtoMember(7, Name = "aiMode")]
		public uint aiMode { get { return mAiMode ?? 0; } set { mAiMode = value; } }
		public bool aiModeSpecified { get { return mAiMode != null; } set { if (!value) { mAiMode = null; } } }
	}
}
