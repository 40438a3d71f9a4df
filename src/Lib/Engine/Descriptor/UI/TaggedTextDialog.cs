/*
 * Dialog settings for a list of text rows: an offset, a list context, a row string, and columns
 * that each name a text visual and give their own offset.
 */
using Lib.Core;
using Lib.Core.Data;

namespace Lib.Engine.Descriptor.UI {
    public class TaggedTextList : DialogDescr
    {
        public class Column : TaldevexObject
        {
            public string TextVisual;
            public Rect Offset;
        }

        public Rect Offset;
        public string ListContext;
        public string RowString;
        public Column[] Columns;

    }
}
