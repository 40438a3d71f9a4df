/*
 * Text settings for an edit box, with trimming and deselect-on-enter options.
 */
namespace Lib.Engine.Descriptor.UI
{
	public class EditBoxDescr : TextDescr
	{
		public bool TrimString;
		public bool DeselectOnEnter;
	}
}
