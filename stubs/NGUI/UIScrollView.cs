// Stand-in for NGUI's UIScrollView: moves its panel's content (transform against clip offset) by drag amount, drags and scroll bars.
using UnityEngine;

public class UIScrollView : MonoBehaviour
{
	public delegate void OnDragNotification();

	public enum Movement
	{
		Horizontal,
		Vertical,
		Unrestricted,
	}

	public Movement movement = Movement.Horizontal;
	public bool restrictWithinPanel = true;
	public float momentumAmount = 35f;
	public UIProgressBar horizontalScrollBar;
	public UIProgressBar verticalScrollBar;

	// Drag amount that ResetPosition goes back to (0,0 = content's top-left at the view's top-left).
	public Vector2 relativePositionOnReset = Vector2.zero;

	public Vector3 currentMomentum = Vector3.zero;
	public OnDragNotification onDragStarted;
	public OnDragNotification onDragFinished;

	private UIPanel mPanel;
	private bool mPressed;
	private bool mDragStarted;
	private bool mIgnoreCallbacks;

	public UIPanel panel
	{
		get
		{
			if (mPanel == null)
			{
				mPanel = GetComponent<UIPanel>();
			}
			return mPanel;
		}
	}

	public bool canMoveHorizontally
	{
		get { return movement == Movement.Horizontal || movement == Movement.Unrestricted; }
	}

	public bool canMoveVertically
	{
		get { return movement == Movement.Vertical || movement == Movement.Unrestricted; }
	}

	// The content's bounds in the panel's space.
	public Bounds bounds
	{
		get { return NGUIMath.CalculateRelativeWidgetBounds(transform, false); }
	}

	// The visible region in the panel's space: x/y its bottom-left corner, z/w its size.
	private Vector4 ViewRect()
	{
		UIPanel p = panel;
		Vector2 size = p.GetViewSize();
		Vector4 clip = p.baseClipRegion;
		Vector2 off = p.clipOffset;
		float cx = (p.clipping != UIPanel.Clipping.None ? clip.x : 0f) + off.x;
		float cy = (p.clipping != UIPanel.Clipping.None ? clip.y : 0f) + off.y;
		return new Vector4(cx - size.x * 0.5f, cy - size.y * 0.5f, size.x, size.y);
	}

	// Moves the content: the transform by relative, the clip offset back by the same amount (the view stays where it is).
	public void MoveRelative(Vector3 relative)
	{
		transform.localPosition += relative;
		Vector2 co = panel.clipOffset;
		co.x -= relative.x;
		co.y -= relative.y;
		panel.clipOffset = co;
		UpdateScrollbars(false);
	}

	// 0 = content's left/top edge at the view's left/top edge; 1 = its right/bottom edge at the view's right/bottom edge.
	public void SetDragAmount(float x, float y, bool updateScrollbars)
	{
		if (panel == null)
		{
			return;
		}
		DisableSpring();
		Bounds b = bounds;
		if (b.min.x == b.max.x || b.min.y == b.max.y)
		{
			return;
		}
		Vector4 view = ViewRect();
		Vector3 delta = Vector3.zero;
		if (canMoveHorizontally)
		{
			float slack = b.size.x - view.z;
			float left = slack > 0f ? view.x - Mathf.Clamp01(x) * slack : view.x;
			delta.x = left - b.min.x;
		}
		if (canMoveVertically)
		{
			float slack = b.size.y - view.w;
			float top = slack > 0f ? view.y + view.w + Mathf.Clamp01(y) * slack : view.y + view.w;
			delta.y = top - b.max.y;
		}
		mIgnoreCallbacks = true;
		MoveRelative(delta);
		mIgnoreCallbacks = false;
		if (updateScrollbars)
		{
			UpdateScrollbars(false);
		}
	}

	public void ResetPosition()
	{
		currentMomentum = Vector3.zero;
		SetDragAmount(relativePositionOnReset.x, relativePositionOnReset.y, true);
	}

	// Sets the scroll bars from the content's position in the view, and their size from the visible part.
	public void UpdateScrollbars(bool recalculateBounds)
	{
		if (panel == null || (horizontalScrollBar == null && verticalScrollBar == null))
		{
			return;
		}
		Bounds b = bounds;
		Vector4 view = ViewRect();
		bool old = mIgnoreCallbacks;
		mIgnoreCallbacks = true;
		if (horizontalScrollBar != null)
		{
			float slack = b.size.x - view.z;
			SetBar(horizontalScrollBar, slack > 0f ? (view.x - b.min.x) / slack : 0f, b.size.x > 0f ? view.z / b.size.x : 1f);
		}
		if (verticalScrollBar != null)
		{
			float slack = b.size.y - view.w;
			SetBar(verticalScrollBar, slack > 0f ? (b.max.y - (view.y + view.w)) / slack : 0f, b.size.y > 0f ? view.w / b.size.y : 1f);
		}
		mIgnoreCallbacks = old;
	}

	private static void SetBar(UIProgressBar bar, float value, float size)
	{
		bar.value = value;
		UIScrollBar sb = bar as UIScrollBar;
		if (sb != null)
		{
			sb.barSize = size;
		}
	}

	// A scroll bar moved by hand (or by code): follow it.
	private void OnScrollBar()
	{
		if (mIgnoreCallbacks)
		{
			return;
		}
		float x = horizontalScrollBar != null ? horizontalScrollBar.value : 0f;
		float y = verticalScrollBar != null ? verticalScrollBar.value : 0f;
		SetDragAmount(x, y, false);
	}

	public void DisableSpring()
	{
		SpringPanel sp = GetComponent<SpringPanel>();
		if (sp != null)
		{
			sp.enabled = false;
		}
	}

	// Pulls the content back inside the view when it was dragged past an edge.
	public bool RestrictWithinBounds(bool instant)
	{
		if (panel == null)
		{
			return false;
		}
		Bounds b = bounds;
		Vector4 view = ViewRect();
		Vector3 constraint = Vector3.zero;
		if (canMoveHorizontally)
		{
			constraint.x = Offset(b.min.x, b.max.x, view.x, view.x + view.z, true);
		}
		if (canMoveVertically)
		{
			constraint.y = Offset(b.min.y, b.max.y, view.y, view.y + view.w, false);
		}
		if (constraint.sqrMagnitude < 0.1f)
		{
			return false;
		}
		if (instant)
		{
			MoveRelative(constraint);
		}
		else
		{
			SpringPanel.Begin(gameObject, transform.localPosition + constraint, 13f);
		}
		return true;
	}

	// How far content [min,max] must move to sit against the view [vmin,vmax]: start edge first when it is smaller than the view.
	private static float Offset(float min, float max, float vmin, float vmax, bool startIsMin)
	{
		if (max - min <= vmax - vmin)
		{
			return startIsMin ? vmin - min : vmax - max;
		}
		if (min > vmin)
		{
			return vmin - min;
		}
		if (max < vmax)
		{
			return vmax - max;
		}
		return 0f;
	}

	// Touch pressed on the content (sent on by UIDragScrollView); on release the content is kept in the view.
	public void Press(bool pressed)
	{
		mPressed = pressed;
		if (pressed)
		{
			DisableSpring();
			currentMomentum = Vector3.zero;
			return;
		}
		if (restrictWithinPanel)
		{
			RestrictWithinBounds(false);
		}
		if (mDragStarted)
		{
			mDragStarted = false;
			if (onDragFinished != null)
			{
				onDragFinished();
			}
		}
	}

	// Drag by delta (UI units) while pressed, along the allowed axes.
	public void Drag(Vector2 delta)
	{
		if (!mPressed || !enabled)
		{
			return;
		}
		if (!mDragStarted)
		{
			mDragStarted = true;
			if (onDragStarted != null)
			{
				onDragStarted();
			}
		}
		Vector3 move = new Vector3(canMoveHorizontally ? delta.x : 0f, canMoveVertically ? delta.y : 0f, 0f);
		currentMomentum = Vector3.Lerp(currentMomentum, move * (momentumAmount * 0.01f), 0.67f);
		MoveRelative(move);
	}

	protected virtual void Start()
	{
		if (horizontalScrollBar != null)
		{
			EventDelegate.Add(horizontalScrollBar.onChange, OnScrollBar);
		}
		if (verticalScrollBar != null)
		{
			EventDelegate.Add(verticalScrollBar.onChange, OnScrollBar);
		}
		UpdateScrollbars(true);
	}
}
