/*
 * Integer width and height pair, serialized through ISerializer and converted to and from "w,h"
 * text by SizeConverter.
 */
using System.ComponentModel;
using Lib.Core.Data;

namespace Lib.Core.Math
{
    [TypeConverter(typeof(SizeConverter))]
    public struct Size : ISerializable
    {
        // Fields
        public int Width;
        public int Height;

        public Size( int w, int h )
        {
            Width = w;
            Height = h;
        }

        // ISerializable implementation
        public void Serialize( ISerializer serializer )
        {
            // Each field takes SerializeInt's return value, with Width handled before Height.
            Width = serializer.SerializeInt( Width );
            Height = serializer.SerializeInt( Height );
        }
    }
}
