using System;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	// Reads a string[] written in JSON as one comma-separated string: "a, b,c" -> {"a","b","c"}.
	public class CommaSeparatedStringArrayConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(string[]);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			string text = reader.Value.ToString();
			if (text.Length == 0)
			{
				return new string[0];
			}
			string[] values = text.Split(',');
			for (int i = 0; i < values.Length; ++i)
			{
				values[i] = values[i].Trim();
			}
			return values;
		}

		// Descriptors are only read, as with the other converters here.
		public override bool CanWrite
		{
			get { return false; }
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
