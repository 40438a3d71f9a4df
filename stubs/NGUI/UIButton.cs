// Stand-in for NGUI's UIButton: runs its onClick delegates when clicked; plus the game's static OnAnyButtonClick event.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIButton : UIButtonColor
{
	private static UIButton mCurrent;

	// The game's addition: raised with the button's object on every click of any button (analytics).
	public static event Action<GameObject> OnAnyButtonClick;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	private bool mEnabled = true;

	// A disabled button ignores clicks and shows its disabled colour; its collider follows the flag.
	public override bool isEnabled
	{
		get
		{
			if (!mEnabled || !enabled)
			{
				return false;
			}
			Collider col = GetComponent<Collider>();
			return col == null || col.enabled;
		}
		set
		{
			mEnabled = value;
			Collider col = GetComponent<Collider>();
			if (col != null)
			{
				col.enabled = value;
			}
			UpdateColor(value, false);
		}
	}

	public void UpdateColor(bool shouldBeEnabled, bool immediate)
	{
		SetState(shouldBeEnabled ? State.Normal : State.Disabled);
	}

	// The click entry point (UICamera.Notify sends "OnClick"; tests call it directly).
	public virtual void OnClick()
	{
		if (mCurrent != null || !isEnabled)
		{
			return;
		}
		mCurrent = this;
		try
		{
			EventDelegate.Execute(onClick);
		}
		finally
		{
			mCurrent = null;
		}
		if (OnAnyButtonClick != null)
		{
			OnAnyButtonClick(gameObject);
		}
	}
}
