// Stand-in for Unity's Font and CharacterInfo (UnityEngine): a dynamic font with computed fixed-pitch glyph metrics; no glyphs are rasterised.
namespace UnityEngine
{
	public enum FontStyle
	{
		Normal = 0,
		Bold = 1,
		Italic = 2,
		BoldAndItalic = 3
	}

	public struct CharacterInfo
	{
		public Rect uv;
		public Rect vert;
		public float width;
		public bool flipped;
	}

	public sealed class Font : Object
	{
		private const int kDefaultSize = 16;

		public Font()
		{
		}

		public Font(string name)
		{
			this.name = name;
		}

		public Material material { get; set; }

		public static Font CreateDynamicFontFromOSFont(string fontname, int size)
		{
			return new Font(fontname);
		}

		public void RequestCharactersInTexture(string characters)
		{
			RequestCharactersInTexture(characters, 0, FontStyle.Normal);
		}

		public void RequestCharactersInTexture(string characters, int size)
		{
			RequestCharactersInTexture(characters, size, FontStyle.Normal);
		}

		public void RequestCharactersInTexture(string characters, int size, FontStyle style)
		{
			// Metrics are computed on request by GetCharacterInfo; there is no atlas to fill.
		}

		public bool GetCharacterInfo(char ch, out CharacterInfo info)
		{
			return GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
		}

		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
		{
			return GetCharacterInfo(ch, out info, size, FontStyle.Normal);
		}

		// Every printable character is a cell 0.6 of the size wide (narrow for spaces), with its uv in a 16x16 grid by code.
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
		{
			info = new CharacterInfo();
			if (ch < ' ')
			{
				return false;
			}
			if (size <= 0)
			{
				size = kDefaultSize;
			}
			float advance = ch == ' ' ? size * 0.3f : size * 0.6f;
			info.width = (float)System.Math.Round(advance);
			info.vert = new Rect(0f, 0f, info.width, -size);
			int cell = ch % 256;
			info.uv = new Rect((cell % 16) / 16f, (cell / 16) / 16f, 1f / 16f, 1f / 16f);
			return true;
		}
	}
}
