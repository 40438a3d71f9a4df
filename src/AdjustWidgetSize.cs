/*
 * Positions and sizes a selection-rectangle widget from screen input. SetPos places this object at
 * the world point under a screen position and remembers that point. SetSize scales a size by the
 * UI root's active height and matching width, then sets the widget's pixel size. GetRect combines
 * the stored start point and size. On enable, a UIPlayTween on the same object is played forward.
 */
using UnityEngine;

public class AdjustWidgetSize : MonoBehaviour
{
	UIWidget mSelectionRectWidget;
	UIPlayTween mPlayTween;

	Vector2 mStartScreenPoint;
	Vector2 mSelectionRectSize;
	// Use this for initialization
	void Awake()
	{
		mSelectionRectWidget = gameObject.GetComponent<UIWidget>();
		mPlayTween = gameObject.GetComponent<UIPlayTween>();
	}

	void OnEnable()
	{
		if (mPlayTween != null)
		{
			mPlayTween.Play(true);
		}
	}

	public void SetPos( Vector2 screenPos )
	{
		mStartScreenPoint = screenPos;

		Vector3 newPos = UICamera.currentCamera.ScreenToWorldPoint(screenPos);
		newPos.z = 0;
		transform.position = newPos;
	}

	public void SetSize( Vector2 size )
	{
		if( mSelectionRectWidget != null )
		{
			Vector2 newSize = Vector2.zero;

			UIRoot mainCanvas = Game.Game.Inst.UIRoot.GetComponent<UIRoot>();
			float h = mainCanvas.activeHeight;
			// Width keeps the screen aspect ratio. For example, activeHeight 720 on a 1920x1080
			// screen gives 720 / 1080 * 1920 = 1280.
			float w = h / Screen.height * Screen.width;

			newSize.x += size.x * w;
			newSize.y += size.y * h;

			newSize = Camera.main.WorldToViewportPoint( newSize );

			mSelectionRectWidget.width = (int)Mathf.Abs( newSize.x );
			mSelectionRectWidget.height = (int)Mathf.Abs( newSize.y );

			mSelectionRectSize = size;
		}
	}

	/// <summary>
	/// The position is the start point converted through the main camera, and the size is the value
	/// last passed to SetSize, unscaled. Returns an empty Rect when there is no widget.
	/// </summary>
	public Rect GetRect()
	{
		if( mSelectionRectWidget != null )
		{
			Vector2 start = Camera.main.ScreenToWorldPoint( mStartScreenPoint );
			return new Rect( start.x, start.y, mSelectionRectSize.x, mSelectionRectSize.y );
		}
		return new Rect();
	}
	
}
