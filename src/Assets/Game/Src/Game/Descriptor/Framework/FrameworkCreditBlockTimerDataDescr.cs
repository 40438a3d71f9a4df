using Lib.Core;

namespace Assets.Game.Src.Game.Descriptor.Framework
{
	// The "timer_data" of the framework's credit-block timer answer: the new-user sale's time left and end
	// time, and whether it is the Google Play variant of the bonus.
	public class FrameworkCreditBlockTimerDataDescr : TaldevexObject
	{
		public long nus_time_remaining;
		public long nus_end_time;
		public bool gpl_nus_bonus;
	}
}
