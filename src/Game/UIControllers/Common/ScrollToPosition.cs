/*
 * Keeps a UIScrollView panel centred on a chosen child. The target is the world position of
 * CentreOnObjectTransform, and the child is either the one passed to CentreOnItem or the active
 * direct child nearest that target. Recenter runs on enable and, while RecentreOnDragFinished is
 * set, after every drag or scrollbar drag ends. It finds the parent scroll view on first use and
 * keeps it. It moves selection from the old SelectableMonoObject to the new one, springs the panel
 * so the child lands on the target, and raises the static onDragTweenFinished.
 */
using UnityEngine;
using Game.Entity;
using Game.Controllers;
using Game.UIControllers.TBar;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using System.Linq;

namespace Game.UIControllers.Common
{
	public class ScrollToPosition : MonoBehaviour
	{
		/// <summary>
		/// Handler type for onDragTweenFinished; its argument is the centred child's
		/// SelectableMonoObject and is null when that child has none.
		/// </summary>
		public delegate void dragTweenFinished(SelectableMonoObject g);
		/// <summary>
		/// Static, so every handler hears every instance; it is raised after each Recenter that
		/// finds a child.
		/// </summary>
		public static event dragTweenFinished onDragTweenFinished;

		/// <summary>
		/// World-space point that children are centred onto; while it is null, Recenter does
		/// nothing.
		/// </summary>
		Transform mCentreOnObject = null;

		UIScrollView mDrag;
		GameObject mCenteredObject = null;
		public float springStrength = 8f;
		public bool RecentreOnDragFinished = true;
		EventDelegate mMoveDelegate;
        /// <summary>
        /// One-shot override set by CentreOnItem; Recenter clears it after using it, so later
        /// recentres go back to the nearest-child search.
        /// </summary>
        GameObject mClosest;
        SelectableMonoObject mCentredObjectSelectableItem;

        public GameObject centeredObject { get { return mCenteredObject; } }

        public Transform CentreOnObjectTransform {
			get {
				return mCentreOnObject;
			}
			set {
				mCentreOnObject = value;
			}
		}

		/// <summary>
		/// Records and selects obj without moving the panel; unlike Recenter, it makes no
		/// Select(false) call on the item that was selected before.
		/// </summary>
		public void SetCenteredObject( GameObject obj )
		{
            mCenteredObject = obj;
            mCentredObjectSelectableItem = mCenteredObject.GetComponent<SelectableMonoObject>();

            if (mCentredObjectSelectableItem != null)
            {
                mCentredObjectSelectableItem.Select(true);
            }
        }

		void OnEnable ()
		{
			Recenter();
		}

		void OnDragFinished()
		{
			if ( enabled && RecentreOnDragFinished )
				Recenter();

		}

        /// <summary>
        /// If CentreOnObjectTransform is null, Recenter returns early and item stays stored until a
        /// later Recenter uses it.
        /// </summary>
        public void CentreOnItem(GameObject item)
        {
            mClosest = item;
            Recenter();
        }

        /// <summary>
        /// Lazily binds to the parent scroll view, picks the child to centre, and springs the panel
        /// by the panel-local distance between that child and the target.
        /// </summary>
        public void Recenter()
		{
			if ( mDrag == null )
			{
				mDrag = NGUITools.FindInParents<UIScrollView>( gameObject );

				if ( mDrag == null )
				{
					// Without a parent scroll view the component disables itself, so later
					// OnDragFinished calls are ignored.
					Debug.LogWarning( GetType() + " requires " + typeof(UIScrollView) + " on a parent object in order to work", this );
					enabled = false;
					return;
				}

				// Automatically move the scroll view
				mDrag.onDragFinished = OnDragFinished;

				if (mDrag.horizontalScrollBar != null)
					mDrag.horizontalScrollBar.onDragFinished = OnDragFinished;

				if (mDrag.verticalScrollBar != null)
					mDrag.verticalScrollBar.onDragFinished = OnDragFinished;
			}

			// It doesn't make sense to snap when there is no panel to work with
			if ( mDrag.panel == null )
				return;

			// Do nothing if we have no focus target
			if ( mCentreOnObject == null )
				return;

			// Figure out the difference between the chosen child and the panel's center in local coordinates
			Vector3 localPos;

			localPos = mCentreOnObject.position;

			// Moves the picking point back against the leftover drag momentum, so the chosen child
			// is the one the drag was heading toward. The momentum is then cleared so the scroll
			// view does not keep drifting while the spring runs.
			Vector3 pickingPosition = localPos - mDrag.currentMomentum * (mDrag.momentumAmount * 0.1f);
			mDrag.currentMomentum = Vector3.zero;

			float min = float.MaxValue;
			Transform closestChild = null;

			Transform mDraggableTrans = this.transform;

            if (mClosest == null)
            {
                for ( int i = 0, imax = mDraggableTrans.childCount; i < imax; ++i )
                {
                    Transform t = mDraggableTrans.GetChild( i );
                    // Squared distance is enough for comparing. Inactive children are skipped even
                    // when they are nearest.
                    float sqrDist = Vector3.SqrMagnitude( t.position - pickingPosition );

                    if ( t.gameObject.activeSelf && sqrDist < min )
                    {
                        min = sqrDist;
                        closestChild = t;
                    }
                }
            } else
            {
                closestChild = mClosest.transform;
            }

            // If a child was found, move the panel so that it's at the center
            if ( closestChild != null )
            {
                // Deselect the old item before selecting the new one, so only the centred child
                // shows as selected.
                if (mCentredObjectSelectableItem != null )
                {
                    mCentredObjectSelectableItem.Select( false );
                }

                mCenteredObject = closestChild.gameObject;
                mCentredObjectSelectableItem = mCenteredObject.GetComponent<SelectableMonoObject>();

                if (mCentredObjectSelectableItem != null)
                {
                    mCentredObjectSelectableItem.Select( true );
                }
                

                Transform panelTrans = mDrag.panel.cachedTransform;
				Vector3 worldTargetLocalPosition = panelTrans.InverseTransformPoint( closestChild.position );

				Vector3 worldTargetLocalPosition2 = panelTrans.InverseTransformPoint( localPos );

				// Both points are in panel-local space. Example: child at x=300 and target at
				// x=100 give an offset of 200, and the panel springs from local x to x-200, which
				// brings the child onto the target.
				Vector3 offset = worldTargetLocalPosition - worldTargetLocalPosition2;

				// Spring the panel to this calculated position
				if ( !mDrag.canMoveHorizontally )
					offset.x = 0;

				if ( !mDrag.canMoveVertically )
					offset.y = 0;

				// Ignoring z keeps the panel on its own plane.
				offset.z = 0f;

				

				SpringPanel.Begin( mDrag.gameObject, panelTrans.localPosition - offset, springStrength );
                
                if ( onDragTweenFinished != null )
                {
                    onDragTweenFinished( mCentredObjectSelectableItem );
                }

                mClosest = null;
			}
            else {
                // No active child was found, so nothing counts as centred.
                mCenteredObject = null;
            }
        }
    }
}
