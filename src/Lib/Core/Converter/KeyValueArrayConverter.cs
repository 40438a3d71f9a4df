/*
 * Reads the same array of single-property objects as the dictionary converter, but into an ordered
 * KeyValuePair array, so document order and repeated keys are kept.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	public class KeyValueArrayConverter<V> : JsonConverter 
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
			List <KeyValuePair <string, V>> retval = new List <KeyValuePair <string, V>>();

			while (true) {
				reader.Read();
				if (reader.TokenType == JsonToken.EndArray) { break; }

				reader.Read();
				
				String id = reader.Value.ToString ();
				
				reader.Read();
				V def = (V)serializer.Deserialize(reader, typeof(V));

				retval.Add (new KeyValuePair<string, V>(id, def));
				// Steps past the element's end token so the next Read lands on the next element or
				// on the closing bracket.
				reader.Read();
			}

			return retval.ToArray ();
		}
		
		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
