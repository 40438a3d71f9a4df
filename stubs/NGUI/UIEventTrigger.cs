// Stand-in for NGUI's UIEventTrigger: runs its onClick EventDelegates when clicked; plus the game's static OnAnyTriggerClick event.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIEventTrigger : MonoBehaviour
{
	// The trigger whose delegates are running.
	public static UIEventTrigger current;

	// The game's addition: raised with the trigger's object on every click of any trigger (analytics).
	public static event Action<GameObject> OnAnyTriggerClick;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	// The click entry point (UICamera.Notify sends "OnClick"; tests call it directly).
	public void OnClick()
	{
		if (current != null)
		{
			return;
		}
		current = this;
		try
		{
			EventDelegate.Execute(onClick);
		}
		finally
		{
			current = null;
		}
		if (OnAnyTriggerClick != null)
		{
			OnAnyTriggerClick(gameObject);
		}
	}
}
