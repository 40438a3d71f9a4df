/*
 * Text visual settings plus animation duration, glow pulse time and pulse settings.
 */
namespace Lib.Engine.Descriptor.UI
{
	public class CounterAnimatedTextDescr : TextVisualDescr
	{
		public float TimeToAnimate;
		public float GlowPulseTime;
		public string GlowPulseSettings;
	}
}
