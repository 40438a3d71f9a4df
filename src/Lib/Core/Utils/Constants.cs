namespace Lib.Core.Utils
{
	/// <summary>
	/// Shared constant values, so that string building does not repeat literals.
	/// </summary>
	public static class Constants
	{
		public static class Strings
		{
			public const string HYPHEN = "-";
		}
	}
}
