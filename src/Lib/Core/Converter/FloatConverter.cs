/*
 * Reads floats from numeric tokens or from numeric strings, which are parsed with the invariant
 * culture so "1.5" works whatever the device locale; writing is a no-op.
 */
using System;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	public class FloatConverter : JsonConverter 
	{
		public override bool CanConvert (Type objectType)
		{
			return true;
		}
		
		public override bool CanRead
		{
			get { return true; }
		}
		
		public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.String)
			{
				String text = reader.Value.ToString();
				// existingValue is unboxed before parsing, so the string branch needs it to hold a
				// float, and an unparseable string returns that value.
				float value = (float) existingValue;
				if (!System.Single.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) value = (float) existingValue;
				return value;
			}
			if (reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.Integer)
			{
				return Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
			}
			return existingValue;
		}
		
		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
