/*
 * Visual settings for a scroller: a group URL, a page button URL and an auto-load value.
 */
namespace Lib.Engine.Descriptor.UI
{
    public class ScrollerDescr : VisualDescr
    {
        public string GroupUrl;
        public string PageButtonUrl;
        public string AutoLoad;
    }
}
