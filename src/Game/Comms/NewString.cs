using System.Text;

namespace Game.Comms
{
	/// <summary>
	/// Starts a new StringBuilder for building one command string. Unlike StringUtil's shared builders, each call
	/// gets its own, so commands can be built on any thread.
	/// </summary>
	public static class NewString
	{
		public static StringBuilder Append(string text)
		{
			return new StringBuilder(text);
		}
	}
}
