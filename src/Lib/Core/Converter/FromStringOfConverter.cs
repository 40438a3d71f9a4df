using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace Lib.Core.Converter
{
	// Reads T (or an array of T) written in JSON as string(s), each turned into a T by T's
	// TypeConverter ([TypeConverter] on T), e.g. ["0,0,16,16", "16,0,16,16"] -> T[].
	public class FromStringOfConverter<T> : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(T) || objectType == typeof(T[]);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			if (reader.TokenType != JsonToken.StartArray)
			{
				return FromString(reader.Value.ToString());
			}
			List<T> values = new List<T>();
			while (reader.Read() && reader.TokenType != JsonToken.EndArray)
			{
				values.Add(FromString(reader.Value.ToString()));
			}
			return values.ToArray();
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

		private static T FromString(string text)
		{
			return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(null, CultureInfo.InvariantCulture, text);
		}
	}
}
