/*
 * Reads a JSON array of single-property objects into a Dictionary<string, B> keyed by property
 * name; writing is a no-op, and subclasses change how each value is read by overriding ReadValue.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	class ArrayDictionaryConverter<B> : JsonConverter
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
			Dictionary<string, B> retval = new Dictionary<string, B> ();

			while (true) {
				reader.Read ();
				if (reader.TokenType == JsonToken.EndArray) {
					break;
				}

				// Each pass expects an element's start token, its property name, its value and its
				// end token, so [{"a":1},{"b":2}] gives a→1 and b→2, and a repeated name keeps its
				// last value.
				reader.Read ();

				String id = reader.Value.ToString ();

				reader.Read ();
				B def = ReadValue (serializer, reader);

				retval [id] = def;
				reader.Read ();
			}

			return retval;
		}
		
		protected virtual B ReadValue (JsonSerializer serializer, JsonReader reader)
		{
			return (B) serializer.Deserialize (reader, typeof (B));
		}
		
		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			//Not supporting writing this way
		}
	}
}
