namespace Lib.Engine.Script
{
	/// <summary>Sends a server script's replies: resume after a wait, return a value, announce the client's script version.</summary>
	public interface IScriptComms
	{
		void ResumeScript(string id, string responseId);
		void ReturnScriptVariable(string id, string responseId, string data);
		void SendClientScriptVersion(string id, int version);
	}
}
