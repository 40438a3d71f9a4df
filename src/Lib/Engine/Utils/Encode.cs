using System;

namespace Lib.Engine.Utils
{
	/// <summary>
	/// Decoding of text values in the base protocol, which sends them as one token: UTF-8 bytes, percent-escaped.
	/// </summary>
	public static class Encode
	{
		public static string UTF8(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return string.Empty;
			}
			return Uri.UnescapeDataString(token.Replace('+', ' '));
		}
	}
}
