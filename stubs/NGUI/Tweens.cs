// Stand-in for NGUI's Tween* components (TweenAlpha, TweenPosition, TweenScale, TweenColor, TweenHeight, TweenWidth):
// each tweens one value of its object from 'from' to 'to'.
using UnityEngine;

public class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	private UIRect mRect;

	// The alpha of the widget or panel on the same object.
	public float value
	{
		// Only a UIRect is tweened here, and the value reads 1 when there is none; NGUI's
		// TweenAlpha also falls back to a SpriteRenderer or a renderer's material.
		get { return Rect != null ? Rect.alpha : 1f; }
		set
		{
			if (Rect != null)
			{
				Rect.alpha = value;
			}
		}
	}

	private UIRect Rect
	{
		get
		{
			if (mRect == null)
			{
				mRect = GetComponent<UIRect>();
			}
			return mRect;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = Mathf.Lerp(from, to, factor);
	}

	public static TweenAlpha Begin(GameObject go, float duration, float alpha)
	{
		TweenAlpha comp = Begin<TweenAlpha>(go, duration);
		comp.from = comp.value;
		comp.to = alpha;
		if (duration <= 0f)
		{
			comp.Sample(1f, true);
			comp.enabled = false;
		}
		return comp;
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}

public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;
	public bool worldSpace = false;

	public Vector3 value
	{
		get { return worldSpace ? transform.position : transform.localPosition; }
		set
		{
			if (worldSpace)
			{
				transform.position = value;
			}
			else
			{
				transform.localPosition = value;
			}
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = from * (1f - factor) + to * factor;
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}

public class TweenScale : UITweener
{
	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	public Vector3 value
	{
		get { return transform.localScale; }
		set { transform.localScale = value; }
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = from * (1f - factor) + to * factor;
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}

public class TweenColor : UITweener
{
	public Color from = Color.white;
	public Color to = Color.white;

	private UIWidget mWidget;

	// The colour of the widget on the same object.
	public Color value
	{
		// Only a UIWidget is read or set here, with white when there is none; NGUI's TweenColor
		// also tweens a Light, a SpriteRenderer or a renderer's material.
		get
		{
			UIWidget w = Widget;
			return w != null ? w.color : Color.white;
		}
		set
		{
			UIWidget w = Widget;
			if (w != null)
			{
				w.color = value;
			}
		}
	}

	private UIWidget Widget
	{
		get
		{
			if (mWidget == null)
			{
				mWidget = GetComponent<UIWidget>();
			}
			return mWidget;
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = Color.Lerp(from, to, factor);
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}

public class TweenHeight : UITweener
{
	public int from = 100;
	public int to = 100;

	private UIWidget mWidget;

	public UIWidget cachedWidget
	{
		get
		{
			if (mWidget == null)
			{
				mWidget = GetComponent<UIWidget>();
			}
			return mWidget;
		}
	}

	public int value
	{
		get { return cachedWidget != null ? cachedWidget.height : 0; }
		set
		{
			if (cachedWidget != null)
			{
				cachedWidget.height = value;
			}
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = Mathf.RoundToInt(from * (1f - factor) + to * factor);
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}

public class TweenWidth : UITweener
{
	public int from = 100;
	public int to = 100;

	private UIWidget mWidget;

	public UIWidget cachedWidget
	{
		get
		{
			if (mWidget == null)
			{
				mWidget = GetComponent<UIWidget>();
			}
			return mWidget;
		}
	}

	public int value
	{
		get { return cachedWidget != null ? cachedWidget.width : 0; }
		set
		{
			if (cachedWidget != null)
			{
				cachedWidget.width = value;
			}
		}
	}

	protected override void OnUpdate(float factor, bool isFinished)
	{
		value = Mathf.RoundToInt(from * (1f - factor) + to * factor);
	}

	public override void SetStartToCurrentValue()
	{
		from = value;
	}

	public override void SetCurrentValueToEnd()
	{
		value = to;
	}
}
