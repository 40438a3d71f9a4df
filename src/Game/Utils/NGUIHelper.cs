using UnityEngine;

namespace Game.Utils
{
	// Places NGUI widgets over the game world, and adds loaded dialog prefabs under the UI root.
	public static class NGUIHelper
	{
		// moves the widget so that it sits over the given point of the game world (where the current view
		// displays it, seen by the main camera); its depth in the UI is kept. Also called as
		// gameObject.AttachToWorldPosition(pos).
		public static void AttachToWorldPosition(this GameObject widget, Vector3 worldPos)
		{
			Camera gameCamera = Camera.main;
			Camera uiCamera = UICamera.mainCamera;
			if (widget == null || gameCamera == null || uiCamera == null)
			{
				return;
			}
			float x = worldPos.x;
			float y = worldPos.y;
			if (global::Game.Entity.RootView.Inst.CurrentView != null)
			{
				global::Game.Entity.RootView.Inst.CurrentView.ToDisplayPos(worldPos.x, worldPos.y, out x, out y);
			}
			Vector3 screenPos = gameCamera.WorldToScreenPoint(new Vector3(x, y, 0f));
			Vector3 uiPos = uiCamera.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, 0f));
			Transform t = widget.transform;
			t.position = new Vector3(uiPos.x, uiPos.y, t.position.z);
		}

		// instantiates a loaded prefab (the object handed to a load callback) under the UI root
		public static GameObject AddDialog(object prefab)
		{
			return NGUITools.AddChild(global::Game.Game.Inst.UIRoot, prefab as GameObject);
		}
	}
}
