using Lib.Core;

namespace Game.Descriptor.Framework
{
	// The "topup_data" of the framework's topup answer: the coin blocks on sale and the new-user sale
	// (time left and end time of the bonus offer; gpl_nus_bonus when it is the Google Play variant).
	public class FrameworkTopupDataDescr : TaldevexObject
	{
		public FrameworkCreditsBlockDescr[] credit_blocks;
		public long nus_time_remaining;
		public long nus_end_time;
		public bool gpl_nus_bonus;
	}
}
