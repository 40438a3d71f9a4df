/*
 * Reads the array of single-property objects as string arrays split at commas, so "a,b" gives
 * ["a","b"].
 */
using System;
namespace Lib.Core.Converter
{
	class DictionaryOfCommaSepStringsConverter : ArrayDictionaryConverter<string[]>
	{
		protected override string[] ReadValue (Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.JsonReader reader) 
		{
			String commaSepString = (System.String) serializer.Deserialize (reader, typeof (System.String));
			return commaSepString.Split (',');
		}
	}
}
