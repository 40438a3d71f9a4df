namespace Game.Comms.Base
{
	/// <summary>Receives the base service's messages, split into tokens.</summary>
	public interface IBaseMessenger
	{
		/// <summary>
		/// Each call carries one complete message as its token array.
		/// </summary>
		void DispatchBase(string[] tokens);
	}
}
