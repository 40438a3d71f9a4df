// Stand-in for NGUI's UIDragScrollView: passes presses and drags on its object on to a scroll view.
using UnityEngine;

public class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView;

	protected virtual void Start()
	{
		if (scrollView == null)
		{
			scrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
		}
	}

	public void OnPress(bool pressed)
	{
		if (scrollView != null && enabled && NGUITools.GetActive(scrollView.gameObject))
		{
			scrollView.Press(pressed);
		}
	}

	public void OnDrag(Vector2 delta)
	{
		if (scrollView != null && enabled && NGUITools.GetActive(scrollView.gameObject))
		{
			scrollView.Drag(delta);
		}
	}
}
