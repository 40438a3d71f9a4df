/*
 * Lets a type converter build a Rect from a string, and hands any other source type to the
 * Vector2Converter base.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Lib.Core.Data;
using Newtonsoft.Json; 

namespace Lib.Core.Converter
{
	public class RectConverter : Vector2Converter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			if (sourceType == typeof(string))
			{
				return true;
			}
			return base.CanConvertFrom( context, sourceType );
		}
		
		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			if (value is string)
			{
				return new Rect(value as string);
			}
			
			return base.ConvertFrom( context, culture, value );
		}
	}
}
