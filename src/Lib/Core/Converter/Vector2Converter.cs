/*
 * Parses text into the Vector2 struct, whose TypeConverter attribute names this class, so
 * TypeDescriptor lookups such as FromStringOfConverter's reach it; source types other than string
 * go to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Lib.Core.Converter
{
	// Reads a descriptor's Lib.Core.Data.Vector2 from its JSON string "x,y".
	public class Vector2Converter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null)
			{
				string[] xy = text.Split(',');
				// Exactly two parts are required: "1.5, 2" gives (1.5, 2), while "1,2,3" or "7"
				// throws; the invariant culture keeps the dot as the decimal mark.
				if (xy.Length != 2)
				{
					throw new FormatException("Vector2 must be \"x,y\": " + text);
				}
				return new Lib.Core.Data.Vector2(
					float.Parse(xy[0].Trim(), CultureInfo.InvariantCulture),
					float.Parse(xy[1].Trim(), CultureInfo.InvariantCulture));
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}
