/*
 * Describes a group of visuals with a layout mode, a selection mode and one Item holding a URL,
 * position, padding, indent and area. Serialize handles the base fields first, then the nested
 * Item through SerializeClass, then the two mode strings.
 */
using Lib.Core;
using Lib.Core.Data;

namespace Lib.Engine.Descriptor.UI
{
    public class GroupDescr : VisualDescr
    {
        public class Item : TaldevexObject, ISerializable
        {
            public string Url;
            public Vector2 Pos;
            public Vector2 Padding;
            public Rect Indent;
            public Rect Area;

            /// <summary>
            /// Each vector and rect goes through the serializer by its Val member, and the result
            /// is stored back.
            /// </summary>
            public void Serialize(ISerializer serializer)
            {
                Url = serializer.SerializeString(Url);
                Pos.Val = serializer.SerializeVec2(Pos.Val);
                Padding.Val = serializer.SerializeVec2(Padding.Val);
                Indent.Val = serializer.SerializeRect(Indent.Val);
                Area.Val = serializer.SerializeRect(Area.Val);
            }
        }

        public Item GroupItem;
        public string LayoutMode;
        public string SelectionMode;

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            GroupItem = (Item)(object)serializer.SerializeClass(GroupItem);
            LayoutMode = serializer.SerializeString(LayoutMode);
            SelectionMode = serializer.SerializeString(SelectionMode);
        }
    }
}
