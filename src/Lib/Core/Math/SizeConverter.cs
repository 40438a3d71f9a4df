/*
 * TypeConverter attached to Size by attribute. It writes a Size as "Width,Height" text and parses
 * that text back, and hands every other type to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Lib.Core.Math
{
    public class SizeConverter : TypeConverter
    {
        // constructor
        public SizeConverter()
        {
        }

        // TypeConverter implementation
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if(destinationType == typeof(string))
            {
                // value is cast to Size without a check; Size(3, 4) becomes "3,4".
                return ((Size)(value)).Width + "," + ((Size)(value)).Height;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if(sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if(value is string)
            {
                // Only the first two parts are read, with int.Parse in the current culture rather
                // than the culture argument. "3,4,9" gives Size(3, 4), while a single part or a
                // non-integer throws.
                string[] xy = ((string)(value)).Split(',');
                return new Size(int.Parse(xy[0]), int.Parse(xy[1]));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
