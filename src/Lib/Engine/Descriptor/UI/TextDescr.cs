/*
 * A visual descriptor that carries a text Value, which defaults to an empty string.
 */
namespace Lib.Engine.Descriptor.UI
{
	public class TextDescr : VisualDescr
	{
        public string Value = string.Empty;
	}
}
