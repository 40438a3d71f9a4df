using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	/// <summary>
	/// Returns values ordered by their integer keys; the keys themselves are dropped, so gaps close
	/// up and a repeated key keeps the last value.
	/// </summary>
	public class SortedArrayOfConverter<T> : JsonConverter 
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
			// Array has all the "one off's"
			// Nested sorted dictionary will have those values in the correct order
			SortedDictionary<int, T> retval = new SortedDictionary<int, T>();

			while (true) {
				reader.Read();
				if (reader.TokenType == JsonToken.EndArray) { break; }

				reader.Read();
				// A non-numeric key throws a FormatException.
				int n = System.Convert.ToInt32(reader.Value.ToString());

				reader.Read();
				T def = (T)serializer.Deserialize(reader, typeof(T));

				retval[n] = def;
				reader.Read();
			}

			return retval.Values.ToArray();
		}

		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
