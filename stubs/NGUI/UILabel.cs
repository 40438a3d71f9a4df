// Stand-in for NGUI's UILabel: a widget that keeps its text; plus the game's HTML-entity decoding helper.
using UnityEngine;

public class UILabel : UIWidget
{
	[SerializeField] private string mText = "";

	// Most lines the label shows (0 = no limit).
	public int maxLineCount = 0;

	public string text
	{
		get { return mText; }
		set { mText = value ?? ""; }
	}

	// The game's addition: turns the HTML codes that user text is sanitised with back into the characters they stand for.
	public static string ConvertHTMLEncoding(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		foreach (NGUIText.HTMLCodeReplacement r in NGUIText.htmlCodeReplacements)
		{
			text = text.Replace(r.html, r.replacementStr);
		}
		return text;
	}
}
