// Stand-in for MiniJSON's Json: parses and writes JSON through Newtonsoft.Json, giving MiniJSON's plain object trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using Newtonsoft.Json;

namespace MiniJSON
{
	public static class Json
	{
		// Gives Dictionary<string, object>, List<object>, long, double, string, bool or null; null for invalid JSON.
		public static object Deserialize(string json)
		{
			if (json == null)
			{
				return null;
			}
			try
			{
				using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
				{
					reader.DateParseHandling = DateParseHandling.None;
					reader.FloatParseHandling = FloatParseHandling.Double;
					reader.MaxDepth = null;
					if (!ReadToken(reader))
					{
						return null;
					}
					object result = ReadValue(reader);
					// Any token after the first value makes the whole result null here, while
					// MiniJSON returns the first value and ignores whatever follows it.
					if (ReadToken(reader))
					{
						return null;
					}
					return result;
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}

		public static string Serialize(object obj)
		{
			StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
			using (JsonTextWriter writer = new JsonTextWriter(text))
			{
				writer.Culture = CultureInfo.InvariantCulture;
				WriteValue(writer, obj);
			}
			return text.ToString();
		}

		/// <summary>
		/// Comment tokens are skipped, so JSON with comments parses in this stub, unlike MiniJSON,
		/// which has no comment syntax.
		/// </summary>
		private static bool ReadToken(JsonTextReader reader)
		{
			while (reader.Read())
			{
				if (reader.TokenType != JsonToken.Comment)
				{
					return true;
				}
			}
			return false;
		}

		private static object ReadValue(JsonTextReader reader)
		{
			switch (reader.TokenType)
			{
			case JsonToken.StartObject:
				Dictionary<string, object> table = new Dictionary<string, object>();
				while (ReadToken(reader) && reader.TokenType == JsonToken.PropertyName)
				{
					string name = (string)reader.Value;
					if (!ReadToken(reader))
					{
						break;
					}
					table[name] = ReadValue(reader);
				}
				if (reader.TokenType != JsonToken.EndObject)
				{
					throw new JsonReaderException("Unterminated object");
				}
				return table;
			case JsonToken.StartArray:
				List<object> array = new List<object>();
				while (ReadToken(reader) && reader.TokenType != JsonToken.EndArray)
				{
					array.Add(ReadValue(reader));
				}
				if (reader.TokenType != JsonToken.EndArray)
				{
					throw new JsonReaderException("Unterminated array");
				}
				return array;
			case JsonToken.Integer:
				// An integer beyond the long range becomes a double here, while MiniJSON's long
				// parse fails on it and gives 0.
				if (reader.Value is BigInteger)
				{
					return double.Parse(reader.Value.ToString(), CultureInfo.InvariantCulture);
				}
				return Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture);
			case JsonToken.Float:
				return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
			case JsonToken.String:
			case JsonToken.Boolean:
				return reader.Value;
			case JsonToken.Null:
			case JsonToken.Undefined:
				return null;
			default:
				throw new JsonReaderException("Unexpected token " + reader.TokenType);
			}
		}

		private static void WriteValue(JsonTextWriter writer, object value)
		{
			if (value == null)
			{
				writer.WriteNull();
			}
			else if (value is string || value is char)
			{
				writer.WriteValue(value.ToString());
			}
			else if (value is bool)
			{
				writer.WriteValue((bool)value);
			}
			else if (value is IDictionary)
			{
				writer.WriteStartObject();
				foreach (DictionaryEntry entry in (IDictionary)value)
				{
					writer.WritePropertyName(entry.Key.ToString());
					WriteValue(writer, entry.Value);
				}
				writer.WriteEndObject();
			}
			else if (value is IEnumerable)
			{
				writer.WriteStartArray();
				foreach (object item in (IEnumerable)value)
				{
					WriteValue(writer, item);
				}
				writer.WriteEndArray();
			}
			else if (value is float || value is double || value is decimal)
			{
				writer.WriteValue(value);
			}
			else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long)
			{
				writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			else if (value is ulong)
			{
				writer.WriteValue((ulong)value);
			}
			else
			{
				writer.WriteValue(value.ToString());
			}
		}
	}
}
