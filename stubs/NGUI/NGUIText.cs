// Stand-in for NGUI's NGUIText: the shared text settings the game reads (the dynamic font, and the game's HTML code table).
using System.Collections.Generic;
using UnityEngine;

public static class NGUIText
{
	// The game's addition: characters that user text must not carry raw (they are markup), with the HTML code that stands for each.
	public struct HTMLCodeReplacement
	{
		public string html;
		public string replacementStr;

		public HTMLCodeReplacement(string html, string replacementStr)
		{
			this.html = html;
			this.replacementStr = replacementStr;
		}
	}

	public static readonly List<HTMLCodeReplacement> htmlCodeReplacements = new List<HTMLCodeReplacement>
	{
		new HTMLCodeReplacement("&#91;", "["),
		new HTMLCodeReplacement("&#93;", "]"),
	};

	private static Font mDynamicFont;

	// The font that labels without a bitmap font are drawn with: the system's default UI font, with a blank glyph texture
	// (the Font stand-in lays its glyphs out on a 16x16 grid).
	public static Font dynamicFont
	{
		// NGUI sets this field from each label it draws; this stub builds one shared font instead.
		get
		{
			if (mDynamicFont == null)
			{
				mDynamicFont = Font.CreateDynamicFontFromOSFont("Arial", 16);
				Material mat = new Material(Shader.Find("UI/Default Font"));
				mat.mainTexture = new Texture2D(256, 256);
				mDynamicFont.material = mat;
			}
			return mDynamicFont;
		}
	}
}
