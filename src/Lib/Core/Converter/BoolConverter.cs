/*
 * Reads booleans that the JSON may carry either as strings or as real booleans; writing is a
 * no-op.
 */
using System;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	public class BoolConverter : JsonConverter 
	{
		public override bool CanConvert (Type objectType)
		{
			return (objectType == typeof(string)) || (objectType == typeof(bool));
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
				// Only the exact lowercase strings "on", "true" and "1" give true, so "True" or
				// "yes" give false.
				bool result = (text == "on" || text == "true" || text == "1");
				return result;
			}
			if (reader.TokenType == JsonToken.Boolean && objectType == typeof(bool))
			{
				return (bool)reader.Value;
			}
			// Other tokens, such as the number 1, leave the existing value unchanged.
			return existingValue;
		}
		
		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
