/*
 * Static hooks for context menu clicks and clearing notifications. Each starts as an empty lambda,
 * so raising it with no subscribers does nothing instead of invoking a null delegate.
 */
namespace Game.UIControllers
{
	using global::Game.Controllers;
	using global::Game.UIControllers.ContextMenu;

	public static class UIEventController
	{
		#region Delegates

		public delegate void OnContextMenuClick(ObjectController controller, ContextMenuController.ContextButton type);

		public delegate void OnClearNotifications();

		#endregion

		#region Static Fields

		public static OnContextMenuClick onContextMenuClick = (controller, type) => { };

		public static OnClearNotifications onClearNotifications = () => { };

		#endregion
	}
}
