using System;
using System.IO;
using Newtonsoft.Json;

namespace Lib.Core.Data
{
	// A JSON reader that can go back: GetSnapshot marks the current position and SetSnapshot returns
	// to it, so a converter can look ahead in an object (e.g. for its "Class") and then hand the whole
	// object to the descriptor loader. It reads the text through a JsonTextReader and returns to a
	// snapshot by reading the text again up to that token.
	public class NewJsonTextReader : JsonReader, IJsonLineInfo
	{
		private string mText;
		private JsonTextReader mReader;
		private int mTokenIndex;

		public NewJsonTextReader(TextReader reader)
		{
			mText = reader.ReadToEnd();
			mReader = CreateReader();
		}

		public object GetSnapshot()
		{
			return mTokenIndex;
		}

		public void SetSnapshot(object snapshot)
		{
			int tokenIndex = (int)snapshot;
			if (tokenIndex == mTokenIndex)
			{
				return;
			}
			mReader = CreateReader();
			mTokenIndex = 0;
			while (mTokenIndex < tokenIndex && mReader.Read())
			{
				++mTokenIndex;
			}
		}

		private JsonTextReader CreateReader()
		{
			JsonTextReader reader = new JsonTextReader(new StringReader(mText));
			reader.DateParseHandling = DateParseHandling.None;
			return reader;
		}

		private T Counted<T>(T result)
		{
			if (mReader.TokenType != JsonToken.None)
			{
				++mTokenIndex;
			}
			return result;
		}

		public override bool Read()
		{
			bool read = mReader.Read();
			if (read)
			{
				++mTokenIndex;
			}
			return read;
		}

		public override int? ReadAsInt32()
		{
			return Counted(mReader.ReadAsInt32());
		}

		public override string ReadAsString()
		{
			return Counted(mReader.ReadAsString());
		}

		public override byte[] ReadAsBytes()
		{
			return Counted(mReader.ReadAsBytes());
		}

		public override double? ReadAsDouble()
		{
			return Counted(mReader.ReadAsDouble());
		}

		public override bool? ReadAsBoolean()
		{
			return Counted(mReader.ReadAsBoolean());
		}

		public override decimal? ReadAsDecimal()
		{
			return Counted(mReader.ReadAsDecimal());
		}

		public override DateTime? ReadAsDateTime()
		{
			return Counted(mReader.ReadAsDateTime());
		}

		public override DateTimeOffset? ReadAsDateTimeOffset()
		{
			return Counted(mReader.ReadAsDateTimeOffset());
		}

		public override JsonToken TokenType
		{
			get { return mReader.TokenType; }
		}

		public override object Value
		{
			get { return mReader.Value; }
		}

		public override Type ValueType
		{
			get { return mReader.ValueType; }
		}

		public override int Depth
		{
			get { return mReader.Depth; }
		}

		public override string Path
		{
			get { return mReader.Path; }
		}

		public override char QuoteChar
		{
			get { return mReader.QuoteChar; }
		}

		public bool HasLineInfo()
		{
			return true;
		}

		public int LineNumber
		{
			get { return mReader.LineNumber; }
		}

		public int LinePosition
		{
			get { return mReader.LinePosition; }
		}
	}
}
