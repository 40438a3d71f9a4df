namespace Lib.Engine.Event
{
	/// <summary>
	/// The texts of a control scheme, written into the context tree (InputManager.WriteControlSchemeContext) for the controls UI.
	/// </summary>
	public class ControlSchemeContextData
	{
		public string strafeText;
		public string moveText;
		public string toStrafeText;
	}
}
