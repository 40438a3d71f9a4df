/*
 * Background settings for a dialog, plus modal, ignore-input and sound category options.
 */
namespace Lib.Engine.Descriptor.UI
{
	public class DialogDescr : BackgroundDescr
	{
		public bool IsModal;
		public bool IgnoreInput;
        public string SoundCategory; 
	}
}
