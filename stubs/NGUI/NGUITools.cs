// Stand-in for NGUI's NGUITools: hierarchy helpers (add child, activate, destroy, widget depths, parents, cameras).
using System.Collections.Generic;
using UnityEngine;

public static class NGUITools
{
	// Instantiates prefab under parent, on the parent's layer, with an identity local transform.
	public static GameObject AddChild(GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab) as GameObject;
		if (go != null)
		{
			Attach(parent, go);
		}
		return go;
	}

	private static void Attach(GameObject parent, GameObject go)
	{
		if (parent == null)
		{
			return;
		}
		Transform t = go.transform;
		t.SetParent(parent.transform, false);
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		go.layer = parent.layer;
	}

	// Activating also wakes up the children when none of them is active (old-style hierarchies); deactivating affects go only.
	public static void SetActive(GameObject go, bool state)
	{
		if (go == null)
		{
			return;
		}
		if (state)
		{
			Activate(go.transform);
		}
		else
		{
			go.SetActive(false);
		}
	}

	private static void Activate(Transform t)
	{
		t.gameObject.SetActive(true);
		for (int i = 0, imax = t.childCount; i < imax; ++i)
		{
			if (t.GetChild(i).gameObject.activeSelf)
			{
				return;
			}
		}
		for (int i = 0, imax = t.childCount; i < imax; ++i)
		{
			Activate(t.GetChild(i));
		}
	}

	public static void SetActiveChildren(GameObject go, bool state)
	{
		Transform t = go.transform;
		for (int i = 0, imax = t.childCount; i < imax; ++i)
		{
			SetActive(t.GetChild(i).gameObject, state);
		}
	}

	public static bool GetActive(Behaviour mb)
	{
		return mb != null && mb.enabled && mb.gameObject.activeInHierarchy;
	}

	public static bool GetActive(GameObject go)
	{
		return go != null && go.activeInHierarchy;
	}

	// A GameObject is unparented first, so that tables and grids stop counting it at once.
	public static void Destroy(Object obj)
	{
		if (obj == null)
		{
			return;
		}
		GameObject go = obj as GameObject;
		if (go != null)
		{
			go.transform.SetParent(null, false);
		}
		Object.Destroy(obj);
	}

	public static void DestroyImmediate(Object obj)
	{
		if (obj != null)
		{
			Object.DestroyImmediate(obj);
		}
	}

	// Shifts the depth of the panels (if go has any) or else of the widgets under go; 1 = panels moved, 2 = widgets moved, 0 = nothing.
	public static int AdjustDepth(GameObject go, int adjustment)
	{
		if (go == null)
		{
			return 0;
		}
		UIPanel panel = go.GetComponent<UIPanel>();
		if (panel != null)
		{
			foreach (UIPanel p in go.GetComponentsInChildren<UIPanel>(true))
			{
				p.depth = p.depth + adjustment;
			}
			return 1;
		}
		UIWidget[] widgets = go.GetComponentsInChildren<UIWidget>(true);
		if (widgets.Length == 0)
		{
			return 0;
		}
		foreach (UIWidget w in widgets)
		{
			w.depth = w.depth + adjustment;
		}
		return 2;
	}

	// One above the highest widget depth under go (0 if there is no widget).
	public static int CalculateNextDepth(GameObject go)
	{
		int depth = -1;
		foreach (UIWidget w in go.GetComponentsInChildren<UIWidget>())
		{
			depth = Mathf.Max(depth, w.depth);
		}
		return depth + 1;
	}

	// Moves go's widgets (or panels) in front of everything else, then renumbers the depths under the root without gaps.
	public static void BringForward(GameObject go)
	{
		int val = AdjustDepth(go, 1000);
		GameObject root = GetRoot(go);
		if (val == 1)
		{
			List<UIPanel> panels = new List<UIPanel>(root.GetComponentsInChildren<UIPanel>(true));
			panels.Sort(delegate(UIPanel a, UIPanel b) { return a.depth.CompareTo(b.depth); });
			for (int i = 0; i < panels.Count; ++i)
			{
				panels[i].depth = i;
			}
		}
		else if (val == 2)
		{
			List<UIWidget> widgets = new List<UIWidget>(root.GetComponentsInChildren<UIWidget>(true));
			widgets.Sort(delegate(UIWidget a, UIWidget b) { return a.depth.CompareTo(b.depth); });
			for (int i = 0; i < widgets.Count; ++i)
			{
				widgets[i].depth = i;
			}
		}
	}

	// Tells the widgets under go that their parent chain changed (their panel is found again).
	public static void MarkParentAsChanged(GameObject go)
	{
		foreach (UIRect rect in go.GetComponentsInChildren<UIRect>())
		{
			rect.ParentHasChanged();
		}
	}

	public static GameObject GetRoot(GameObject go)
	{
		Transform t = go.transform;
		while (t.parent != null)
		{
			t = t.parent;
		}
		return t.gameObject;
	}

	public static T FindInParents<T>(GameObject go) where T : Component
	{
		if (go == null)
		{
			return null;
		}
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			T comp = t.GetComponent<T>();
			if (comp != null)
			{
				return comp;
			}
		}
		return null;
	}

	// The camera that draws the given layer: UI cameras first, then any other camera.
	public static Camera FindCameraForLayer(int layer)
	{
		int mask = 1 << layer;
		foreach (UICamera uc in UICamera.list)
		{
			Camera cam = uc.cachedCamera;
			if (cam != null && (cam.cullingMask & mask) != 0)
			{
				return cam;
			}
		}
		if (Camera.main != null && (Camera.main.cullingMask & mask) != 0)
		{
			return Camera.main;
		}
		foreach (Camera cam in Object.FindObjectsOfType<Camera>())
		{
			if ((cam.cullingMask & mask) != 0)
			{
				return cam;
			}
		}
		return null;
	}

	// Middle points of the camera view's left, top, right and bottom edges, half-way into its depth range, in relativeTo's space.
	public static Vector3[] GetSides(Camera cam, Transform relativeTo)
	{
		float depth = Mathf.Lerp(cam.nearClipPlane, cam.farClipPlane, 0.5f);
		Vector3[] sides = new Vector3[]
		{
			cam.ViewportToWorldPoint(new Vector3(0f, 0.5f, depth)),
			cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth)),
			cam.ViewportToWorldPoint(new Vector3(1f, 0.5f, depth)),
			cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, depth)),
		};
		if (relativeTo != null)
		{
			for (int i = 0; i < 4; ++i)
			{
				sides[i] = relativeTo.InverseTransformPoint(sides[i]);
			}
		}
		return sides;
	}
}
