// Stand-in for NGUI's UIWidget: a rectangle with size, pivot, depth and colour, anchored by UIRect; draws nothing.
using UnityEngine;

/// <summary>
/// Gives a widget a size, pivot, depth and colour, and places it between its anchor targets' sides
/// in the parent's space. Unlike NGUI, setting width, height, depth, colour or alpha here only
/// stores the value and marks nothing changed or for redraw.
/// </summary>
public class UIWidget : UIRect
{
	public enum Pivot
	{
		TopLeft,
		Top,
		TopRight,
		Left,
		Center,
		Right,
		BottomLeft,
		Bottom,
		BottomRight,
	}

	[SerializeField] protected Color mColor = Color.white;
	[SerializeField] protected Pivot mPivot = Pivot.Center;
	[SerializeField] protected int mWidth = 100;
	[SerializeField] protected int mHeight = 100;
	[SerializeField] protected int mDepth = 0;

	private UIPanel mPanel;

	public int width
	{
		get { return mWidth; }
		set
		{
			mWidth = Mathf.Max(value, minWidth);
		}
	}

	public int height
	{
		get { return mHeight; }
		set
		{
			mHeight = Mathf.Max(value, minHeight);
		}
	}

	public virtual int minWidth
	{
		get { return 2; }
	}

	public virtual int minHeight
	{
		get { return 2; }
	}

	public int depth
	{
		get { return mDepth; }
		set
		{
			mDepth = value;
		}
	}

	public Color color
	{
		get { return mColor; }
		set
		{
			mColor = value;
		}
	}

	public override float alpha
	{
		get { return mColor.a; }
		set
		{
			Color c = mColor;
			c.a = value;
			color = c;
		}
	}

	// Where the transform's origin sits within the rectangle (0,0 = bottom-left, 1,1 = top-right).
	public Vector2 pivotOffset
	{
		get { return NGUIMath.GetPivotOffset(mPivot); }
	}

	public Vector2 localSize
	{
		get { return new Vector2(mWidth, mHeight); }
	}

	// The panel that the widget belongs to: the nearest one among its parents.
	public UIPanel panel
	{
		get
		{
			if (mPanel == null)
			{
				mPanel = NGUITools.FindInParents<UIPanel>(gameObject);
			}
			return mPanel;
		}
	}

	// Corners in the widget's own space (relative to its pivot): bottom-left, top-left, top-right, bottom-right.
	public Vector3[] localCorners
	{
		get
		{
			Vector2 po = pivotOffset;
			float x0 = -po.x * mWidth;
			float y0 = -po.y * mHeight;
			float x1 = x0 + mWidth;
			float y1 = y0 + mHeight;
			return new Vector3[] { new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f) };
		}
	}

	public override Vector3[] worldCorners
	{
		get
		{
			Vector3[] c = localCorners;
			Transform t = cachedTransform;
			for (int i = 0; i < 4; ++i)
			{
				c[i] = t.TransformPoint(c[i]);
			}
			return c;
		}
	}

	public override void ParentHasChanged()
	{
		mPanel = null;
	}

	// Bounds of the widget in its own space.
	public Bounds CalculateBounds()
	{
		Vector3[] c = localCorners;
		Bounds b = new Bounds(c[0], Vector3.zero);
		for (int i = 1; i < 4; ++i)
		{
			b.Encapsulate(c[i]);
		}
		return b;
	}

	// Orders widgets by their panel's depth, then by their own depth.
	public static int FullCompareFunc(UIWidget left, UIWidget right)
	{
		int lp = left.panel != null ? left.panel.depth : 0;
		int rp = right.panel != null ? right.panel.depth : 0;
		if (lp != rp)
		{
			return lp < rp ? -1 : 1;
		}
		return left.mDepth.CompareTo(right.mDepth);
	}

	// Places the rectangle between the anchor targets' sides, in the parent's space.
	protected override void OnAnchor()
	{
		Transform t = cachedTransform;
		Transform parent = t.parent;
		Vector3 pos = t.localPosition;
		Vector2 po = pivotOffset;
		float left = pos.x - po.x * mWidth;
		float bottom = pos.y - po.y * mHeight;
		float right = left + mWidth;
		float top = bottom + mHeight;

		if (leftAnchor.target != null)
		{
			left = AnchorSide(leftAnchor, parent, true);
		}
		if (rightAnchor.target != null)
		{
			right = AnchorSide(rightAnchor, parent, true);
		}
		else if (leftAnchor.target != null)
		{
			right = left + mWidth;
		}
		if (leftAnchor.target == null && rightAnchor.target != null)
		{
			left = right - mWidth;
		}
		if (bottomAnchor.target != null)
		{
			bottom = AnchorSide(bottomAnchor, parent, false);
		}
		if (topAnchor.target != null)
		{
			top = AnchorSide(topAnchor, parent, false);
		}
		else if (bottomAnchor.target != null)
		{
			top = bottom + mHeight;
		}
		if (bottomAnchor.target == null && topAnchor.target != null)
		{
			bottom = top - mHeight;
		}

		int w = Mathf.Max(Mathf.RoundToInt(right - left), minWidth);
		int h = Mathf.Max(Mathf.RoundToInt(top - bottom), minHeight);
		Vector3 np = new Vector3(Mathf.Round(left + po.x * w), Mathf.Round(bottom + po.y * h), pos.z);
		if (np != pos)
		{
			t.localPosition = np;
		}
		width = w;
		height = h;
	}

	private static float AnchorSide(AnchorPoint ap, Transform parent, bool horizontal)
	{
		Vector3[] c = GetTargetCorners(ap);
		Vector3 min = parent != null ? parent.InverseTransformPoint(c[0]) : c[0];
		Vector3 max = parent != null ? parent.InverseTransformPoint(c[2]) : c[2];
		if (horizontal)
		{
			return Mathf.Lerp(min.x, max.x, ap.relative) + ap.absolute;
		}
		return Mathf.Lerp(min.y, max.y, ap.relative) + ap.absolute;
	}
}
