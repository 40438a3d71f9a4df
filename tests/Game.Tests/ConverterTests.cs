/*
 * Checks that Newtonsoft deserialization, steered by converter attributes on small private
 * descriptor classes, turns string-encoded JSON into bools, floats, trimmed string arrays,
 * index-ordered arrays, parsed sizes, vectors, rects and key/value collections. Most tests wrap
 * one raw JSON token in an object naming a single field and read it with JsonConvert. The
 * key/value test instead drives two converters directly through Read, reaching the internal one by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lib.Core.Converter;
using Lib.Core.Math;
using Newtonsoft.Json;
using Xunit;

#pragma warning disable 0649 // descriptor fields are set by the JSON reader

namespace Game.Tests
{
	// Descriptor JSON is read by Newtonsoft with these converters on the fields (as in FrameBitmapDescr, MetaObjectDescr,
	// DescriptorsFx, AudioLookupDescr, VisualDescr, AtlasDescr; the fields are copied here).
	public class ConverterTests
	{
		private class FlagDescr
		{
			/// <summary>
			/// The field starts true, so each false case shows that the converter actually wrote
			/// the value.
			/// </summary>
			[JsonConverter(typeof(BoolConverter))]
			public bool StaticUrlTextScreenSize = true;
		}

		private class ScaleDescr
		{
			[JsonConverter(typeof(FloatConverter))]
			public float ScaleRange = 1.0f;
		}

		private class LookupDescr
		{
			[JsonConverter(typeof(CommaSeparatedStringArrayConverter))]
			public string[] Lookup;
		}

		private class FramesDescr
		{
			[JsonConverter(typeof(SortedArrayOfConverter<string>))]
			public string[] Frames;

			[JsonConverter(typeof(FromStringOfConverter<Size>))]
			public Size[] Sizes;
		}

		private class ShapeDescr
		{
			public Lib.Core.Data.Vector2 Offset;
			public Lib.Core.Data.Rect Area;
			public Size Footprint;
		}

		[Theory]
		[InlineData("\"on\"", true)]
		[InlineData("\"true\"", true)]
		[InlineData("\"1\"", true)]
		[InlineData("\"off\"", false)]
		[InlineData("\"0\"", false)]
		[InlineData("false", false)]
		public void BoolConverterReadsOnTrueOneAsTrue(string json, bool expected)
		{
			// The token is spliced in as raw JSON, so `false` is a real JSON boolean while the
			// quoted cases reach the converter as strings.
			FlagDescr d = JsonConvert.DeserializeObject<FlagDescr>("{\"StaticUrlTextScreenSize\": " + json + "}");
			Assert.Equal(expected, d.StaticUrlTextScreenSize);
		}

		[Theory]
		[InlineData("\"2.5\"", 2.5f)]
		[InlineData("\"-0.25\"", -0.25f)]
		[InlineData("7", 7f)]
		public void FloatConverterReadsNumbersWrittenAsStrings(string json, float expected)
		{
			// The unquoted 7 shows that plain JSON numbers still read alongside the quoted ones.
			ScaleDescr d = JsonConvert.DeserializeObject<ScaleDescr>("{\"ScaleRange\": " + json + "}");
			Assert.Equal(expected, d.ScaleRange);
		}

		[Theory]
		[InlineData("\"SoundA, SoundB ,SoundC\"", new string[] { "SoundA", "SoundB", "SoundC" })]
		[InlineData("\"\"", new string[0])]
		[InlineData("null", null)]
		public void CommaSeparatedStringsBecomeATrimmedArray(string json, string[] expected)
		{
			// An empty string gives a zero-length array, but JSON null leaves the field null;
			// blanks around each comma-separated name are trimmed.
			LookupDescr d = JsonConvert.DeserializeObject<LookupDescr>("{\"Lookup\": " + json + "}");
			Assert.Equal(expected, d.Lookup);
		}

		// [[index, value], ...] is read in index order; the field after it is still read.
		[Fact]
		public void SortedArrayOrdersByIndexAndFromStringOfReadsEachString()
		{
			// The pairs arrive as indices 2, 0, 1, so the a, b, c result shows that order comes
			// from each pair's first element, not from input position.
			FramesDescr d = JsonConvert.DeserializeObject<FramesDescr>(
				"{\"Frames\": [[2, \"c\"], [0, \"a\"], [1, \"b\"]], \"Sizes\": [\"1,2\", \"3,4\"]}");

			Assert.Equal(new string[] { "a", "b", "c" }, d.Frames);
			Assert.Equal(2, d.Sizes.Length);
			// "3,4" gives Width 3 and Height 4, so the first number is the width.
			Assert.Equal(3, d.Sizes[1].Width);
			Assert.Equal(4, d.Sizes[1].Height);
		}

		// Vector2/Rect (Lib.Core.Data) and Size (Lib.Core.Math) carry TypeConverters that read "x,y" / "x,y,w,h" / "w,h".
		[Fact]
		public void TypeConvertedFieldsReadTheirStrings()
		{
			// "1.5, -2" shows that a blank after the comma is accepted; "0,8,16,32" becomes x 0, y
			// 8, width 16, height 32.
			ShapeDescr d = JsonConvert.DeserializeObject<ShapeDescr>(
				"{\"Offset\": \"1.5, -2\", \"Area\": \"0,8,16,32\", \"Footprint\": \"3,2\"}");

			Assert.Equal(1.5f, d.Offset.Val.x);
			Assert.Equal(-2f, d.Offset.Val.y);
			Assert.Equal(new UnityEngine.Rect(0f, 8f, 16f, 32f), d.Area.Val);
			Assert.Equal(3, d.Footprint.Width);
			Assert.Equal(2, d.Footprint.Height);
		}

		[Fact]
		public void MalformedVector2IsRejected()
		{
			// Three numbers for a two-component vector fail; any exception type passes.
			Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<ShapeDescr>("{\"Offset\": \"1,2,3\"}"));
		}

		// VisualDescr's States/StateAnimations (ArrayDictionaryConverter, internal) and UpdateStates (KeyValueArrayConverter)
		// read [[key, value], ...]: the dictionary keeps the last value of a key, the pair array keeps order and repeats.
		[Fact]
		public void KeyValuePairArraysReadAsDictionaryAndAsOrderedPairs()
		{
			const string json = "[[\"idle\", \"a\"], [\"hit\", \"b\"], [\"idle\", \"c\"]]";
			// The converter is internal, so it is looked up by its generic name (`1 marks one type
			// parameter) in BoolConverter's assembly and closed over string.
			Type dictType = typeof(BoolConverter).Assembly.GetType("Lib.Core.Converter.ArrayDictionaryConverter`1").MakeGenericType(typeof(string));

			Dictionary<string, string> states = (Dictionary<string, string>)Read((JsonConverter)Activator.CreateInstance(dictType), json);
			KeyValuePair<string, string>[] updates = (KeyValuePair<string, string>[])Read(new KeyValueArrayConverter<string>(), json);

			// Three pairs with idle twice leave two keys, and idle's later value c replaces a.
			Assert.Equal(2, states.Count);
			Assert.Equal("c", states["idle"]);
			Assert.Equal("b", states["hit"]);
			Assert.Equal(new string[] { "idle", "hit", "idle" }, Array.ConvertAll(updates, p => p.Key));
			Assert.Equal(new string[] { "a", "b", "c" }, Array.ConvertAll(updates, p => p.Value));
		}

		private static object Read(JsonConverter converter, string json)
		{
			JsonTextReader reader = new JsonTextReader(new StringReader(json));
			// Moves onto the opening array token first, as ReadJson expects the reader to sit on
			// the value; typeof(object) and a null existing value are passed, so these converters
			// must not depend on them.
			reader.Read();
			return converter.ReadJson(reader, typeof(object), null, JsonSerializer.CreateDefault());
		}
	}
}
