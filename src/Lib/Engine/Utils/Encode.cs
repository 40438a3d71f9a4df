using System;

namespace Lib.Engine.Utils
{
	/// <summary>
	/// Decoding of text values in the base protocol, which sends them as one token ("s64"): UTF-8 bytes in base64, as
	/// the client encodes the texts it sends (the alliance notices).
	/// </summary>
	public static class Encode
	{
		public static string UTF8(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return string.Empty;
			}
			return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
		}
	}
}
