/*
 * Holds named Color32 constants, all opaque except BlackTransparent, and converts between colour
 * forms. ToColor scales each byte channel to the 0..1 range of Color. ToColor32 picks its parser
 * from the text: a comma means decimal channels, otherwise hex, where the prefix decides where
 * alpha sits in eight digits.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Lib.Core.Math
{
	// Named 32-bit colours and conversions between Color32, Color and the colour strings of
	// descriptors and scripts.
	public static class Color32Utils
	{
		public static readonly Color32 White = new Color32(255, 255, 255, 255);
		public static readonly Color32 Black = new Color32(0, 0, 0, 255);
		public static readonly Color32 BlackTransparent = new Color32(0, 0, 0, 0);
		public static readonly Color32 Grey = new Color32(128, 128, 128, 255);
		public static readonly Color32 Red = new Color32(255, 0, 0, 255);
		public static readonly Color32 DarkRed = new Color32(139, 0, 0, 255);
		public static readonly Color32 Green = new Color32(0, 255, 0, 255);
		public static readonly Color32 SpringGreen = new Color32(0, 255, 127, 255);
		public static readonly Color32 Blue = new Color32(0, 0, 255, 255);
		public static readonly Color32 Yellow = new Color32(255, 255, 0, 255);
		public static readonly Color32 Orange = new Color32(255, 165, 0, 255);
		public static readonly Color32 Magenta = new Color32(255, 0, 255, 255);
		public static readonly Color32 Pink = new Color32(255, 192, 203, 255);
		public static readonly Color32 DeepPink = new Color32(255, 20, 147, 255);

		public static Color ToColor(this Color32 c)
		{
			// Each channel is divided by 255, so 255 gives 1 and 128 gives about 0.502.
			return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
		}

		// Accepted forms: "0xRRGGBB" / "#RRGGBB" (opaque), "0xAARRGGBB", "#RRGGBBAA",
		// bare hex as "RRGGBB" or "RRGGBBAA", and decimal "r,g,b" or "r,g,b,a" (0-255).
		public static Color32 ToColor32(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				throw new FormatException("empty colour");
			}
			text = text.Trim();
			// Any comma selects the decimal form; byte.Parse throws on a non-number or a value
			// outside 0-255, such as "300,0,0".
			if (text.IndexOf(',') >= 0)
			{
				string[] parts = text.Split(',');
				if (parts.Length < 3 || parts.Length > 4)
				{
					throw new FormatException("colour must be r,g,b[,a]: " + text);
				}
				// With only three parts, alpha is 255 (opaque).
				byte a = parts.Length == 4 ? byte.Parse(parts[3].Trim(), CultureInfo.InvariantCulture) : (byte)255;
				return new Color32(
					byte.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
					byte.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
					byte.Parse(parts[2].Trim(), CultureInfo.InvariantCulture),
					a);
			}

			bool alphaFirst = false;
			// Only the 0x prefix puts alpha in the top byte; '#' and bare hex put it last.
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				text = text.Substring(2);
				alphaFirst = true;
			}
			else if (text.StartsWith("#"))
			{
				text = text.Substring(1);
			}
			// Parsing comes before the length check, so bad hex digits throw here rather than at
			// the length message.
			uint value = uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (text.Length == 6)
			{
				// Casting to byte keeps the low eight bits: "#FF8000" gives r=255, g=128, b=0,
				// a=255.
				return new Color32((byte)(value >> 16), (byte)(value >> 8), (byte)value, 255);
			}
			if (text.Length == 8)
			{
				if (alphaFirst)
				{
					// "0x80FF0000" gives a=128, r=255, g=0, b=0.
					return new Color32((byte)(value >> 16), (byte)(value >> 8), (byte)value, (byte)(value >> 24));
				}
				// "#FF000080" gives r=255, g=0, b=0, a=128.
				return new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
			}
			// A three-digit form such as "#F00" ends here.
			throw new FormatException("colour must have 6 or 8 hex digits: " + text);
		}
	}
}
