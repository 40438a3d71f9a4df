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
				float value = (float) existingValue;
				System.Single.TryParse(text, out value);
				return value;
			}
			return existingValue;
		}
		
		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
