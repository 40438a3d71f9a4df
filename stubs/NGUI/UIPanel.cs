// Stand-in for NGUI's UIPanel: a group of widgets with an alpha, a depth and an optional clip region that scroll views move.
using UnityEngine;

public class UIPanel : UIRect
{
	public enum Clipping
	{
		None,
		TextureMask,
		SoftClip,
		ConstrainButDontClip,
	}

	[SerializeField] private float mAlpha = 1f;
	[SerializeField] private int mDepth = 0;
	[SerializeField] private Clipping mClipping = Clipping.None;
	[SerializeField] private Vector4 mClipRange = new Vector4(0f, 0f, 300f, 200f);
	[SerializeField] private Vector2 mClipOffset = Vector2.zero;

	public override float alpha
	{
		get { return mAlpha; }
		set { mAlpha = Mathf.Clamp01(value); }
	}

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	public Clipping clipping
	{
		get { return mClipping; }
		set { mClipping = value; }
	}

	// Centre (x, y) and size (z, w) of the clip region, before the clip offset.
	public Vector4 baseClipRegion
	{
		get { return mClipRange; }
		set { mClipRange = value; }
	}

	public Vector2 clipOffset
	{
		get { return mClipOffset; }
		set { mClipOffset = value; }
	}

	// The visible area: the clip region's size, or the screen in UI units when the panel does not clip.
	public Vector2 GetViewSize()
	{
		if (mClipping != Clipping.None)
		{
			return new Vector2(mClipRange.z, mClipRange.w);
		}
		float adj = UIRoot.GetPixelSizeAdjustment(gameObject);
		return new Vector2(Screen.width * adj, Screen.height * adj);
	}

	public float width
	{
		get { return GetViewSize().x; }
	}

	public float height
	{
		get { return GetViewSize().y; }
	}

	public override Vector3[] worldCorners
	{
		get
		{
			Vector2 size = GetViewSize();
			float cx = (mClipping != Clipping.None ? mClipRange.x : 0f) + mClipOffset.x;
			float cy = (mClipping != Clipping.None ? mClipRange.y : 0f) + mClipOffset.y;
			float x0 = cx - size.x * 0.5f;
			float y0 = cy - size.y * 0.5f;
			float x1 = x0 + size.x;
			float y1 = y0 + size.y;
			Transform t = cachedTransform;
			return new Vector3[] { t.TransformPoint(x0, y0, 0f), t.TransformPoint(x0, y1, 0f), t.TransformPoint(x1, y1, 0f), t.TransformPoint(x1, y0, 0f) };
		}
	}

	// A clipping panel that is anchored fits its clip region between the targets' sides.
	protected override void OnAnchor()
	{
		if (mClipping == Clipping.None)
		{
			return;
		}
		Transform t = cachedTransform;
		Transform parent = t.parent;
		Vector3 pos = t.localPosition;
		float cx = mClipRange.x + mClipOffset.x + pos.x;
		float cy = mClipRange.y + mClipOffset.y + pos.y;
		float left = cx - mClipRange.z * 0.5f;
		float right = cx + mClipRange.z * 0.5f;
		float bottom = cy - mClipRange.w * 0.5f;
		float top = cy + mClipRange.w * 0.5f;
		if (leftAnchor.target != null)
		{
			left = Side(leftAnchor, parent, true);
		}
		if (rightAnchor.target != null)
		{
			right = Side(rightAnchor, parent, true);
		}
		if (bottomAnchor.target != null)
		{
			bottom = Side(bottomAnchor, parent, false);
		}
		if (topAnchor.target != null)
		{
			top = Side(topAnchor, parent, false);
		}
		mClipRange = new Vector4((left + right) * 0.5f - pos.x - mClipOffset.x, (bottom + top) * 0.5f - pos.y - mClipOffset.y, right - left, top - bottom);
	}

	private static float Side(AnchorPoint ap, Transform parent, bool horizontal)
	{
		Vector3[] c = GetTargetCorners(ap);
		Vector3 min = parent != null ? parent.InverseTransformPoint(c[0]) : c[0];
		Vector3 max = parent != null ? parent.InverseTransformPoint(c[2]) : c[2];
		return horizontal ? Mathf.Lerp(min.x, max.x, ap.relative) + ap.absolute : Mathf.Lerp(min.y, max.y, ap.relative) + ap.absolute;
	}
}
