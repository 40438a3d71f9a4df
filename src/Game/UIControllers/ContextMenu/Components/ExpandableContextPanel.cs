using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.ContextMenu.Components
{
    /// <summary>
    /// Opens by growing the widget height and then fading the panels in; closes by fading them out
    /// and then shrinking the height. The tween finish callbacks chain these steps.
    /// </summary>
    public class ExpandableContextPanel : MonoBehaviour
    {
        #region Fields

        public List<ContextMenuPanel> VisibleChildren = new List<ContextMenuPanel>();
        /// <summary>
        /// Mirrors VisibleChildren.Count and bounds every loop below, so every change to the list
        /// must adjust it too.
        /// </summary>
        private int numVisibleChildren;
        private TweenHeight mHeightTween;
        private TweenAlpha mAlphaTween;
        private UIWidget mWidget;
        private bool mIsOpen;

        #endregion


        #region Properties

        public bool IsOpen
        {
            get
            {
                return mIsOpen;
            }
        }

        public int CurrentHeight
        {
            get
            {
                return mWidget.height;
            }
        }

        #endregion

        
        #region Unity calls

        /// <summary>
        /// Set up private components
        /// </summary>
        private void Awake()
        {
            
            //
            // TweenAlpha
            //
            mAlphaTween = GetComponent<TweenAlpha>();
            // The alpha tween runs backwards: playing forward fades out and playing reverse fades
            // in.
            mAlphaTween.onFinished.Add(new EventDelegate(OnFadeFinished));

            //
            // TweenHeight
            //
            mHeightTween = GetComponent<TweenHeight>();
            mHeightTween.onFinished.Add(new EventDelegate(OnHeightTweenFinished));

            mWidget = GetComponent<UIWidget>();
            mIsOpen = false;

        }

        #endregion

        #region Public methods

        /// <summary>
        /// Checks if the passed in panel is in the list of the visible children panels.
        /// </summary>
        /// <returns>True if the panel is currently being shown on screen, otherwise returns false.</returns>
        public bool IsPanelVisible(ContextMenuPanel p)
        {
            return VisibleChildren.Contains(p);
        }

        /// <summary>
        /// Adds a panel to the list of visible children.
        /// </summary>
        public void AddPanel(ContextMenuPanel p)
        {
            // Skipping duplicates keeps numVisibleChildren equal to the list count.
            if (VisibleChildren.Contains(p))
            {
                return;
            }
            VisibleChildren.Add(p);
            numVisibleChildren++;
            Reposition();
        }

        /// <summary>
        /// Removes the panel from the visible children and calls p's <c>Clear()</c> function.
        /// </summary>
        public void RemovePanel(ContextMenuPanel p)
        {
            if (!VisibleChildren.Contains(p))
            {
                return;
            }
            VisibleChildren.Remove(p);
            numVisibleChildren--;
            p.Clear();
            Reposition();
        }

        /// <summary>
        /// Clears & removes all panels from the entire list.
        /// </summary>
        public void RemoveAllPanels()
        {
            // Removes from the front until empty, so the final Reposition computes a height of 0.
            while (VisibleChildren.Count > 0)
            {
                VisibleChildren[0].Clear();
                numVisibleChildren--;
                VisibleChildren.RemoveAt(0);
            }
            Reposition();
        }

        /// <summary>
        /// Determines if the object should open if it is forced or the user prefers it open, otherwise it'll just close itself.
        /// </summary>
        public void OnPanelsLoaded(bool forceOpen, bool userOpenPreference)
        {
            if (mIsOpen)
            {
                // When already open and no panels remain, this closes even if forceOpen is set.
                // When closed, the branch below opens even with zero panels.
                if (numVisibleChildren > 0 && (userOpenPreference || forceOpen))
                {
                    Reposition();
                    Display();
                }
                else
                {
                    Hide();
                }
            }
            else if (forceOpen || userOpenPreference)
            {
                Reposition();
                Display();
            }
        }

        /// <summary>
        /// Clears all the visible children and resets the list.
        /// </summary>
        public void ClearVisibleObjects()
        {
            // Runs before the list is cleared, while the count still matches the entries.
            for (int i = 0; i < numVisibleChildren; ++i)
            {
                VisibleChildren[i].Clear();
            }
            VisibleChildren.Clear();
            numVisibleChildren = 0;
        }


        #endregion


        #region Private methods

        /// <summary>
        /// Aligns the panel and resizes the height if necessary.
        /// </summary>
        /// <returns>True if the height was changed and needs to be tweened, otherwise false. </returns>
        private bool Reposition()
        {
            int height = AlignPanels();
            if (mHeightTween.to != height)
            {
                mHeightTween.to = height;
                // When open, the tween resumes from the present height. When closed, it must grow
                // from 0.
                if (mIsOpen)
                {
                    mHeightTween.SetStartToCurrentValue();
                }
                else
                {
                    mHeightTween.from = 0;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recalculates the visible children's height and aligns them accordingly.
        /// </summary>
        /// <returns>The total height of all visible children.</returns>
        private int AlignPanels()
        {
            Vector3 pos = Vector3.zero;
            // Stacks panels downward from the origin. For heights 40 and 60, the panels sit at y 0
            // and y -40, and the total is 100.
            for (int i = 0; i < numVisibleChildren; ++i)
            {
                VisibleChildren[i].transform.localPosition = pos;
                pos.y -= VisibleChildren[i].GetHeight();
            }
            return (int)Mathf.Abs(pos.y);
        }

        /// <summary>
        /// Shows or hides all visible children panels based on the boolean that is passed in.
        /// </summary>
        private void ShowAllPanels(bool show)
        {
            for (int i = 0; i < numVisibleChildren; ++i)
            {
                NGUITools.SetActive(VisibleChildren[i].gameObject, show);
                NGUITools.SetActiveChildren(VisibleChildren[i].gameObject, show);
            }
        }

        /// <summary>
        /// Plays the tweens that will open the context menu panel.
        /// </summary>
        private void Display()
        {
            if (mIsOpen)
            {
                // A running height tween will show the panels when it finishes, so it is left
                // alone.
                if (!mHeightTween.enabled)
                {
                    mHeightTween.from = CurrentHeight;
                    if (mHeightTween.from != mHeightTween.to)
                    {
                        mHeightTween.ResetToBeginning();
                        mHeightTween.PlayForward();
                    }
                    else
                    {
                        // The height is already correct, so the panels are shown without replaying
                        // the height tween.
                        ShowAllPanels(true);
                    }
                }
            }
            else
            {
                mHeightTween.PlayForward();
            }
            // Set after the branch, because the branch reads the previous state.
            mIsOpen = true;
        }

        /// <summary>
        /// Plays the tweens that will close the context menu panel.
        /// </summary>
        private void Hide()
        {
            // Makes the reverse height tween end at zero height.
            mHeightTween.from = 0;
            mIsOpen = false;
            FadeOut();
        }

        #endregion



        #region Public methods

        /// <summary>
        /// Toggles the state of the panel
        /// </summary>
        public void Toggle()
        {
            if (mIsOpen)
            {
                Hide();
            }
            else
            {
                Display();
            }
        }

        #endregion


        #region Tween Callbacks

        /// <summary>
        /// Called when the height tween finishes.
        /// </summary>
        private void OnHeightTweenFinished()
        {
            // Forward means the panel finished opening. Reverse means it finished collapsing, so
            // the next open starts from 0.
            if (mHeightTween.direction == AnimationOrTween.Direction.Forward)
            {
                ShowAllPanels(true);
                FadeIn();
            }
            else
            {
                mHeightTween.from = 0;
            }
        }

        private void FadeIn()
        {
            if (mAlphaTween)
            {
                mAlphaTween.PlayReverse();
            }
        }

        private void FadeOut()
        {
            if (mAlphaTween)
            {
                mAlphaTween.PlayForward();
            }
        }

        public void OnFadeFinished()
        {
            // Forward means the fade-out finished, so the panels are hidden before the height
            // collapses.
            if (mAlphaTween.direction == AnimationOrTween.Direction.Forward)
            {
                ShowAllPanels(false);
                mHeightTween.PlayReverse();
            }
        }

        #endregion
    }
}
