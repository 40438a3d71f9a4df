// Stand-in for NGUI's UIRoot: the top of a UI hierarchy; scales it so that the screen is activeHeight UI units tall.
using System.Collections.Generic;
using UnityEngine;

public class UIRoot : MonoBehaviour
{
	public enum Scaling
	{
		PixelPerfect,
		FixedSize,
		FixedSizeOnMobiles,
	}

	public Scaling scalingStyle = Scaling.PixelPerfect;
	public int manualHeight = 720;
	public int minimumHeight = 320;
	public int maximumHeight = 1536;

	// Height of the screen in UI units: fixed, or the pixel height kept within the minimum and maximum.
	public int activeHeight
	{
		get
		{
			if (scalingStyle == Scaling.PixelPerfect)
			{
				return Mathf.Clamp(Mathf.Max(Screen.height, 1), minimumHeight, maximumHeight);
			}
			return manualHeight;
		}
	}

	// UI units per screen pixel for the given screen height.
	public float GetPixelSizeAdjustment(int height)
	{
		height = Mathf.Max(2, height);
		return (float)activeHeight / height;
	}

	// UI units per screen pixel for the root that go is under (1 when there is none).
	public static float GetPixelSizeAdjustment(GameObject go)
	{
		UIRoot root = NGUITools.FindInParents<UIRoot>(go);
		return root != null ? root.GetPixelSizeAdjustment(Screen.height) : 1f;
	}

	protected virtual void Start()
	{
		UpdateScale();
	}

	protected virtual void Update()
	{
		UpdateScale();
	}

	// An orthographic UI camera of size 1 shows two world units: the root scales the UI so that they hold activeHeight units.
	private void UpdateScale()
	{
		float s = 2f / activeHeight;
		Vector3 ls = transform.localScale;
		if (Mathf.Abs(ls.x - s) > float.Epsilon || Mathf.Abs(ls.y - s) > float.Epsilon || Mathf.Abs(ls.z - s) > float.Epsilon)
		{
			transform.localScale = new Vector3(s, s, s);
		}
	}
}
