using System.IO;
using System.Text;
using Lib.Core.Data;
using Newtonsoft.Json;

namespace Lib.Engine.Utils
{
	// JSON to and from objects for the framework API's payloads (release notes, credit blocks,
	// top-ups, battle results, support requests), read as the descriptors are.
	public static class JSONUtils
	{
		/// <summary>
		/// Null or empty input returns default(T), which is null for reference types, and is not
		/// parsed.
		/// </summary>
		public static T DeserialiseStr<T>(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return default(T);
			}
			using (StringReader text = new StringReader(json))
			{
				return Read<T>(text);
			}
		}

		public static T Deserialise<T>(byte[] json)
		{
			if (json == null || json.Length == 0)
			{
				return default(T);
			}
			// StreamReader honours a byte-order mark and otherwise reads the bytes as UTF-8.
			using (StreamReader text = new StreamReader(new MemoryStream(json)))
			{
				return Read<T>(text);
			}
		}

		public static string Serialize(object obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		private static T Read<T>(TextReader text)
		{
			using (JsonReader reader = new NewJsonTextReader(text))
			{
				return new JsonSerializer().Deserialize<T>(reader);
			}
		}
	}
}
