// Stand-in for the game's Unity scene: the few objects that the game's start finds, built in code.
using UnityEngine;

namespace Stubs.Player
{
	public static class Scene
	{
		public static readonly string[] UI_LAYERS = new string[]
		{
			"DebugTools", "UnclosableSystemDialogs", "SystemDialogs", "PriorityWarningDialogs", "WarningDialogs",
			"PrimarySubDialogs", "PrimaryDialogs", "Scene", "ContextMenus", "Tooltips", "HUDFleetTabs", "HUDChat",
			"HUD", "TutorialSkip", "Tutorial"
		};

		public static void Build()
		{
			GameObject mainCamera = new GameObject("Main Camera", typeof(Camera));
			mainCamera.tag = "MainCamera";

			GameObject uiRoot = new GameObject("UIRoot", typeof(UIRoot));
			GameObject uiCamera = new GameObject("Camera", typeof(Camera), typeof(UICamera));
			uiCamera.transform.parent = uiRoot.transform;
			foreach (string layer in UI_LAYERS)
			{
				GameObject panel = new GameObject(layer, typeof(UIPanel));
				panel.transform.parent = uiRoot.transform;
			}

			GameObject services = new GameObject("Services");
			GameObject webService = new GameObject("WebService", typeof(WebService));
			webService.transform.parent = services.transform;
			GameObject debugText = new GameObject("DebugText", typeof(Lib.Core.Utils.DebugText));
			debugText.transform.parent = services.transform;

			new GameObject("RenderActions");
		}
	}
}
