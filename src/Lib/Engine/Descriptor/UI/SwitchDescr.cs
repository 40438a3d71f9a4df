/*
 * Text settings for a switch, with an option to save settings when its state changes.
 */
namespace Lib.Engine.Descriptor.UI
{
	public class SwitchDescr : TextDescr
	{
		public bool SaveSettingsOnStateChanged;
	}
}
