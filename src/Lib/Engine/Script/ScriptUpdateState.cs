namespace Lib.Engine.Script
{
	/// <summary>
	/// What a script library asks for while the script is suspended: keep waiting, resume the server script, or resume it returning data.
	/// </summary>
	public enum ScriptUpdateState
	{
		None,
		Resume,
		ResumeWithData,
	}
}
