// Stand-in for NGUI's UIProgressBar family (UIProgressBar, UIScrollBar, UISlider): a 0..1 value that runs onChange when it changes.
using System.Collections.Generic;
using UnityEngine;

public class UIProgressBar : MonoBehaviour
{
	public delegate void OnDragFinished();

	public enum FillDirection
	{
		LeftToRight,
		RightToLeft,
		BottomToTop,
		TopToBottom,
	}

	// The bar whose onChange delegates are running.
	public static UIProgressBar current;

	// The widget that shows the value: a filled sprite is filled to it, any other widget is stretched to it.
	public UIWidget foregroundWidget;
	public List<EventDelegate> onChange = new List<EventDelegate>();
	public OnDragFinished onDragFinished;
	public FillDirection fillDirection = FillDirection.LeftToRight;

	[SerializeField] protected float mValue = 1f;

	private int mFullSize = -1;

	public float value
	{
		get { return mValue; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (mValue != v)
			{
				mValue = v;
				ForceUpdate();
				if (current == null)
				{
					current = this;
					try
					{
						EventDelegate.Execute(onChange);
					}
					finally
					{
						current = null;
					}
				}
			}
		}
	}

	// Brings the foreground widget in line with the value.
	public virtual void ForceUpdate()
	{
		if (foregroundWidget == null)
		{
			return;
		}
		UISprite sprite = foregroundWidget as UISprite;
		if (sprite != null && sprite.type == UISprite.Type.Filled)
		{
			sprite.fillAmount = mValue;
			return;
		}
		SetForegroundLength(mValue);
	}

	// Sizes the foreground along the fill direction to the given part of its full length.
	protected void SetForegroundLength(float part)
	{
		bool vertical = fillDirection == FillDirection.BottomToTop || fillDirection == FillDirection.TopToBottom;
		if (mFullSize < 0)
		{
			mFullSize = vertical ? foregroundWidget.height : foregroundWidget.width;
		}
		int size = Mathf.RoundToInt(mFullSize * part);
		if (vertical)
		{
			foregroundWidget.height = size;
		}
		else
		{
			foregroundWidget.width = size;
		}
	}

	protected virtual void Start()
	{
		ForceUpdate();
	}
}

public class UIScrollBar : UIProgressBar
{
	[SerializeField] private float mSize = 1f;

	// The visible part of the content, 0..1.
	public float barSize
	{
		get { return mSize; }
		set
		{
			mSize = Mathf.Clamp01(value);
			ForceUpdate();
		}
	}

	// The thumb (foreground) is as long as the visible part of the content.
	public override void ForceUpdate()
	{
		if (foregroundWidget == null)
		{
			return;
		}
		SetForegroundLength(mSize);
	}
}

public class UISlider : UIProgressBar
{
}
