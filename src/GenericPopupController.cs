/*
 * Turns a click on any UIButton under this popup, inactive ones included, into OnButtonPress
 * carrying the clicked GameObject's name. Listeners therefore tell buttons apart by object name.
 */
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;

public class GenericPopupController : DialogController
{
	public event System.Action<string> OnButtonPress;

	protected override void Awake()
	{
		UIButton[] buttons = GetComponentsInChildren<UIButton>(true);

		for (int i = 0; i < buttons.Length; i++)
		{
			UIEventListener.Get(buttons[i].gameObject).onClick += OnButtonClick;
		}
	}
	
	protected override void OnDestroy()
	{
		UIButton[] buttons = GetComponentsInChildren<UIButton>(true);

		for (int i = 0; i < buttons.Length; i++)
		{
			UIEventListener.Get(buttons[i].gameObject).onClick -= OnButtonClick;
		}

		base.OnDestroy();
	}

	void OnButtonClick(GameObject obj)
	{
		// A click with no subscribers is ignored.
		if (OnButtonPress != null)
		{
			OnButtonPress(obj.name);
		}
	}
}
