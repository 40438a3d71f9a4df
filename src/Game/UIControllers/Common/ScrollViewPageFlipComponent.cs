/*
 * Watches a vertical scroll view for overscroll past a header area (TopArea) or a footer area
 * (BottomArea). When a drag ends, it measures how much of that area shows inside Panel and asks
 * the IScrollViewPageFlipController whether to flip a page. The controller's
 * ScrollViewFlipPageResponse then decides whether the view springs back, snaps back, or animates
 * onto PageFlipArea. During that animation the scroll view is disabled and later drag ends are
 * ignored. OnPageFlipComplete re-enables the scroll view, resets its position without any visible
 * jump, and tells the controller. SetController has to be called for any of this to happen,
 * because without a controller every drag end is ignored.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class ScrollViewPageFlipComponent : MonoBehaviour
	{
		private static Logger log = Log.GetLoggerForClass( typeof(ScrollViewPageFlipComponent) );

		[SerializeField]
		private float PercOnScreenBeforeFlip = 1f;

		[SerializeField]
		private UIPanel Panel;
		[SerializeField]
		private UIScrollView ScrollView;
		[SerializeField]
		private UIWidget TopArea;
		[SerializeField]
		private UIWidget BottomArea;

		public Transform MainArea;
		public Transform PageFlipArea;

		private IScrollViewPageFlipController mController;
		private UIPanel mScrollPanel;
		/// <summary>
		/// True from the start of a flip animation until OnPageFlipComplete. It blocks re-entry
		/// from drag-finished events.
		/// </summary>
		private bool mFlippingPage;

		public void SetController( IScrollViewPageFlipController controller )
		{
			mController = controller;
		}

		/// <summary>
		/// Hooks drag end, caches the scroll view's own UIPanel for clip-offset changes, and
		/// evaluates once so the starting position is handled too.
		/// </summary>
		void Start()
		{
			ScrollView.onDragFinished += OnScrollBarFinished;
			mScrollPanel = ScrollView.GetComponent<UIPanel>();
			OnScrollBarFinished();
		}

		void OnScrollBarFinished()
		{
			if ( mFlippingPage )
				return;

			if ( mController == null )
				return;

			// NGUI worldCorners are ordered bottom-left, top-left, top-right, bottom-right, so
			// [0].y is the bottom edge and [1].y the top edge.
			var panelBounds = Panel.worldCorners;
			var topBounds = TopArea.worldCorners;
			var bottomBounds = BottomArea.worldCorners;

			// Example: TopArea spans y=10..20 and the panel top is at y=18, which gives 0.8
			// visible. The top check runs first, so it wins when both areas qualify.
			var visiblePercTop = ( panelBounds[1].y - topBounds[0].y ) / ( topBounds[1].y - topBounds[0].y );
			// Example: BottomArea spans y=0..10 and the panel bottom is at y=3, which gives 1 -
			// 0.3 = 0.7 visible.
			var visiblePercBottom = 1f - ( panelBounds[0].y - bottomBounds[0].y ) / ( bottomBounds[1].y - bottomBounds[0].y );

			var response = ScrollViewFlipPageResponse.ReturnToNormal;

			// Top of panel is too low, flip page down
			if ( visiblePercTop >= PercOnScreenBeforeFlip )
			{
				if ( PageFlipArea != null )
				{
					// Places the flip area one panel height plus one TopArea height above
					// TopArea's bottom edge.
					var distance = Mathf.Abs( panelBounds[1].y - panelBounds[0].y );
					distance += Mathf.Abs( topBounds[1].y - topBounds[0].y );

					var flipAreaPosition = PageFlipArea.transform.position;
					flipAreaPosition.y = topBounds[0].y + distance;
					PageFlipArea.transform.position = flipAreaPosition;
					PageFlipArea.gameObject.SetActive( true );
				}
				response = mController.OnFlipPage( false );
			}
			// Bottom of panel is too high, flip page up
			else if ( visiblePercBottom >= PercOnScreenBeforeFlip )
			{
				if ( PageFlipArea != null )
				{
					var flipAreaPosition = PageFlipArea.transform.position;
					flipAreaPosition.y = bottomBounds[0].y;
					PageFlipArea.transform.position = flipAreaPosition;
					PageFlipArea.gameObject.SetActive( true );
				}
				response = mController.OnFlipPage( true );
			}

			switch ( response )
			{
				case ScrollViewFlipPageResponse.ReturnToNormal:
					if ( PageFlipArea != null )
					{
						PageFlipArea.gameObject.SetActive( false );
					}
					// Springs at strength 13, using TopArea's world position as the scroll view's
					// local target.
					SpringPanel.Begin( ScrollView.gameObject, TopArea.transform.position, 13f );
					break;
				case ScrollViewFlipPageResponse.ReturnToNormalImmediate:
					if ( PageFlipArea != null )
					{
						PageFlipArea.gameObject.SetActive( false );
					}
					ScrollView.gameObject.transform.localPosition = TopArea.transform.position;
					break;
				// When PageFlipArea is null this response does nothing, and the view stays where
				// it was dragged.
				case ScrollViewFlipPageResponse.DoFlipAnimation:
					if ( PageFlipArea != null )
					{
						mFlippingPage = true;
						// Disabling the scroll view stops user dragging from fighting the spring.
						ScrollView.enabled = false;
						var targetPos = MainArea.transform.position;
						// Shifts MainArea's y by its distance from the flip area, relative to the
						// panel top. The result is then turned into the scroll view parent's local
						// space for SpringPanel.
						targetPos.y = ( targetPos.y - PageFlipArea.transform.position.y ) + panelBounds[1].y;
						var spring = SpringPanel.Begin( ScrollView.gameObject, ScrollView.transform.parent.InverseTransformPoint( targetPos ), 13f );
						spring.onFinished = OnPageFlipComplete;
					}
					break;
				default:
					DebugUtils.Break( "Unknown response type: ", response );
					break;
			}
		}

		/// <summary>
		/// Ends a flip animation. It moves the scroll view back to the TopArea position and shifts
		/// the panel clip offset by the opposite amount, so the content stays where it is on screen
		/// while the transform resets. Example: if the view moves up by 50, clipOffset.y drops by
		/// 50.
		/// </summary>
		void OnPageFlipComplete()
		{
			mFlippingPage = false;

			if ( mController != null )
			{
				mController.OnFlipComplete();
			}

			if ( PageFlipArea != null )
			{
				PageFlipArea.gameObject.SetActive( false );
			}
			ScrollView.enabled = true;

			var origPos = ScrollView.transform.localPosition;
			var topPos = TopArea.transform.position;

			var offset = topPos - origPos;

			ScrollView.transform.localPosition = topPos;
			var clipOffset = mScrollPanel.clipOffset;
			clipOffset.x -= offset.x;
			clipOffset.y -= offset.y;
			mScrollPanel.clipOffset = clipOffset;

			// Refreshes the scrollbars after the position and clip change.
			ScrollView.UpdateScrollbars( false );
		}
	}
}
