// Stand-in for NGUI's UIButtonColor: tints a target widget by the button state (normal, hover, pressed, disabled).
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public enum State
	{
		Normal,
		Hover,
		Pressed,
		Disabled,
	}

	public GameObject tweenTarget;
	public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
	public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
	public Color disabledColor = Color.grey;

	private Color mDefaultColor = Color.white;
	private bool mInitDone;

	public Color defaultColor
	{
		get
		{
			Init();
			return mDefaultColor;
		}
		set
		{
			Init();
			mDefaultColor = value;
		}
	}

	public virtual bool isEnabled
	{
		get { return enabled; }
		set { enabled = value; }
	}

	// The widget whose colour the button drives (the normal colour is taken from it the first time).
	private UIWidget TargetWidget
	{
		get
		{
			GameObject go = tweenTarget != null ? tweenTarget : gameObject;
			return go.GetComponent<UIWidget>();
		}
	}

	private void Init()
	{
		if (mInitDone)
		{
			return;
		}
		mInitDone = true;
		// Only a widget is read here; NGUI also reads a renderer's material or a light.
		UIWidget w = TargetWidget;
		if (w != null)
		{
			mDefaultColor = w.color;
		}
	}

	/// <summary>
	/// Colour changes here are instant; NGUI tweens them.
	/// </summary>
	protected void SetState(State s)
	{
		Init();
		UIWidget w = TargetWidget;
		if (w == null)
		{
			return;
		}
		switch (s)
		{
			case State.Hover:
				w.color = hover;
				break;
			case State.Pressed:
				w.color = pressed;
				break;
			case State.Disabled:
				w.color = disabledColor;
				break;
			default:
				w.color = mDefaultColor;
				break;
		}
	}

	protected virtual void Awake()
	{
		Init();
	}

	protected virtual void OnHover(bool isOver)
	{
		if (isEnabled)
		{
			SetState(isOver ? State.Hover : State.Normal);
		}
	}

	protected virtual void OnPress(bool isPressed)
	{
		if (isEnabled)
		{
			SetState(isPressed ? State.Pressed : State.Normal);
		}
	}
}
