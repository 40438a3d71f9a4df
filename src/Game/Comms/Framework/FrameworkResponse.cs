namespace Game.Comms.Framework
{
	/// <summary>The answer to a framework API request: whether it succeeded, and its JSON data.</summary>
	public class FrameworkResponse
	{
		public bool Successful { get; set; }

		public string Data { get; set; }
	}
}
