namespace Lib.Engine.Entity.UI.UIManagement
{
	/// <summary>
	/// UIManager.OnDialogTagLoaded: a queued dialog with this tag has been loaded and shown.
	/// </summary>
	public delegate void UIManagerOnDialogTagLoadedDelegate(string tag);
}
