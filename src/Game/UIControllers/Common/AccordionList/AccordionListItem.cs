/*
 * Runs the open and close animation of one accordion list row by chaining NGUI tween callbacks.
 * Opening activates the background, grows its height to the content height plus padding, and once
 * that finishes, enables the content and fades it in. Closing fades the content out, then shrinks
 * the background and disables the content, and finally deactivates the background. The open state
 * decides which callbacks are registered on the tweens, so each phase removes the other's before
 * adding its own. If something subscribes to the static click event, it takes over clicks, and the
 * row reports its name instead of opening.
 */
using Lib.Engine.Components;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.Common.AccordionList
{
    public class AccordionListItem : MonoBehaviour
    {
        /// <summary>
        /// Extra height below the content when the background opens; for example, content 200 high
        /// gives a tween target of 228.
        /// </summary>
        public int mBottomPadding = 28;

        public ContextPathComponent mContextPath;
        public MultiStateButton.MultiStateButton mMenuItemButton;
        public UIDragScrollView mDragScrollView;
        public TweenHeight mBGTweener;
        public AccordionListItemContent mContent;
        public string mFilterType;
        /// <summary>
        /// When false, Start builds no delegates and every handler returns at once, so the row only
        /// displays.
        /// </summary>
        public bool mInteractable = true;

        private bool mOpen = false;
        /// <summary>
        /// Built once in Start and swapped in and out of the tweens' onFinished lists as the row
        /// opens and closes.
        /// </summary>
        private EventDelegate mContentFadeIn;
        private EventDelegate mContentFadeOut;
        private EventDelegate mContentEnable;
        private EventDelegate mToggleTweenEnable;
        private string mRawName;

        public delegate void AccordionItemClicked(string name);
        public static event AccordionItemClicked OnAccordionItemClicked;
        public bool IsOpen { get { return mOpen;  } }
        public string RawName { get { return mRawName; } set { mRawName = value; } }

        public virtual void SetScrollViewTarget(UIScrollView view)
        {
            if (mDragScrollView != null)
            {
                mDragScrollView.scrollView = view;
            }
        }
        
        protected virtual void Start()
        {
            if (!mInteractable)
                return;
            mContentFadeOut = new EventDelegate(mBGTweener, "PlayReverse");
            mContentEnable = new EventDelegate(this, "ToggleEnableContent");
            mContentFadeIn = new EventDelegate(mContent, "Fade");
            mToggleTweenEnable = new EventDelegate(this, "ToggleEnableTweener");

            // Height tween should be self-sized to content
            mBGTweener.to = mContent.gameObject.GetComponent<UIWidget>().height + mBottomPadding;
        }

        protected virtual void OnDestroy()
        {
            if (!mInteractable)
                return;
            if (mOpen)
            {
                mBGTweener.onFinished.Remove(mContentFadeIn);
            }
            else
            {
                mContent.mAlphaTween.onFinished.Remove(mContentFadeOut);
                mContent.mAlphaTween.onFinished.Remove(mContentEnable);
                mBGTweener.onFinished.Remove(mToggleTweenEnable);
            }
        }

        /// <summary>
        /// Toggles open and closed despite its name. Because onFinished lists keep their callbacks
        /// between plays, each branch first removes the other branch's callbacks.
        /// </summary>
        public void OpenDetails()
        {
            if (!mInteractable)
                return;
            if (mOpen)
            {
                // Closing: the content alpha fades out quickly. Its finish reverses the height
                // tween and disables the content, and the height tween's finish then deactivates
                // the background.
                mBGTweener.onFinished.Remove(mContentEnable);
                mContent.mAlphaTween.onFinished.Add(mContentFadeOut);
                mContent.mAlphaTween.onFinished.Add(mContentEnable);
                mBGTweener.onFinished.Add(mToggleTweenEnable);
                mOpen = false;
                mContent.Fade();
            }
            else
            {
                // Opening: ToggleEnableTweener flips the background, so this expects it to be
                // inactive after a close. The height then expands, and its finish enables the
                // content.
                mBGTweener.onFinished.Remove(mToggleTweenEnable);
                ToggleEnableTweener();
                mContent.mAlphaTween.onFinished.Remove(mContentFadeOut);
                mContent.mAlphaTween.onFinished.Remove(mContentEnable);
                mBGTweener.onFinished.Add(mContentEnable);
                mOpen = true;
                mBGTweener.PlayForward();
            }
        }

        private void ToggleEnableTweener()
        {
            if (!mInteractable)
                return;
            if (mBGTweener.gameObject.activeSelf)
            {
                mBGTweener.gameObject.SetActive(false);
            }
            else
            {
                mBGTweener.gameObject.SetActive(true);
            }
        }

        private void ToggleEnableContent()
        {
            if (!mInteractable)
                return;
            if (mContent.gameObject.activeSelf)
            {
                mContent.gameObject.SetActive(false);
            }
            else
            {
                mContent.gameObject.SetActive(true);
                // The content was faded to zero when closing, so Fade plays forward here.
                mContent.Fade();
            }
        }

        /// <summary>
        /// While any listener is subscribed to the static event, clicks are only reported, by
        /// RawName or by the GameObject name when RawName is empty, and the row does not open
        /// itself.
        /// </summary>
        public void OnListItemClicked()
        {
            if (!mInteractable)
                return;
            if (OnAccordionItemClicked != null)
            {
                if (string.IsNullOrEmpty(mRawName))
                {
                    OnAccordionItemClicked(name);
                }
                else
                {
                    OnAccordionItemClicked(mRawName);
                }
            }
            else
            {
                OpenDetails();
            }
        }
    }
}
