// Stand-in for NGUI's UIAnchor (legacy): places its object at a side of a container widget (or of the screen) plus an offset.
using UnityEngine;

public class UIAnchor : MonoBehaviour
{
	public enum Side
	{
		BottomLeft,
		Left,
		TopLeft,
		Top,
		TopRight,
		Right,
		BottomRight,
		Bottom,
		Center,
	}

	public Camera uiCamera;
	public GameObject container;
	public Side side = Side.Center;
	public bool runOnlyOnce = true;
	public Vector2 relativeOffset = Vector2.zero;
	public Vector2 pixelOffset = Vector2.zero;

	protected virtual void Update()
	{
		UpdateNow();
		if (runOnlyOnce)
		{
			enabled = false;
		}
	}

	// Moves the object now: to the chosen side of the container's corners (or of the UI camera's view), offset by
	// relativeOffset (in container sizes) and pixelOffset.
	public void UpdateNow()
	{
		Vector3[] corners = null;
		UIRect rect = container != null ? container.GetComponent<UIRect>() : null;
		if (rect != null)
		{
			corners = rect.worldCorners;
		}
		else
		{
			Camera cam = uiCamera != null ? uiCamera : NGUITools.FindCameraForLayer(gameObject.layer);
			if (cam == null)
			{
				return;
			}
			Vector3[] sides = NGUITools.GetSides(cam, null);
			corners = new Vector3[]
			{
				new Vector3(sides[0].x, sides[3].y, sides[0].z),
				new Vector3(sides[0].x, sides[1].y, sides[0].z),
				new Vector3(sides[2].x, sides[1].y, sides[0].z),
				new Vector3(sides[2].x, sides[3].y, sides[0].z),
			};
		}
		Transform parent = transform.parent;
		Vector3 min = parent != null ? parent.InverseTransformPoint(corners[0]) : corners[0];
		Vector3 max = parent != null ? parent.InverseTransformPoint(corners[2]) : corners[2];
		float fx = side == Side.BottomLeft || side == Side.Left || side == Side.TopLeft ? 0f
			: side == Side.BottomRight || side == Side.Right || side == Side.TopRight ? 1f : 0.5f;
		float fy = side == Side.BottomLeft || side == Side.Bottom || side == Side.BottomRight ? 0f
			: side == Side.TopLeft || side == Side.Top || side == Side.TopRight ? 1f : 0.5f;
		float w = max.x - min.x;
		float h = max.y - min.y;
		Vector3 pos = transform.localPosition;
		pos.x = Mathf.Round(min.x + w * fx + relativeOffset.x * w + pixelOffset.x);
		pos.y = Mathf.Round(min.y + h * fy + relativeOffset.y * h + pixelOffset.y);
		transform.localPosition = pos;
	}
}
