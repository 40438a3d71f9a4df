/*
 * Fades the content widget in or out based on its current alpha. At exactly 0 it plays the 0-to-1
 * alpha tween forward over 0.3 seconds; otherwise it plays the tween in reverse over 0.01 seconds.
 * AccordionListItem calls Fade and listens on mAlphaTween to sequence its open and close.
 */
using UnityEngine;

namespace Game.UIControllers.Common.AccordionList
{
        public class AccordionListItemContent : MonoBehaviour
        {
            public TweenAlpha mAlphaTween;

            private UIWidget mWidget;

            private void Start()
            {
                // Fade can run before Start, so both methods fetch the widget lazily.
                if (mWidget == null)
                {
                    mWidget = GetComponent<UIWidget>();
                }

                mAlphaTween.from = 0.0f;
                mAlphaTween.to = 1.0f;
            }

            public void Fade()
            {
                if(mWidget == null)
                {
                    mWidget = GetComponent<UIWidget>();
                }

                if (mWidget.alpha == 0.0f)
                {
                    mAlphaTween.duration = 0.3f;
                    mAlphaTween.from = 0.0f;
                    mAlphaTween.to = 1.0f;
                    mAlphaTween.PlayForward();
                }
                else
                {
                    mAlphaTween.duration = 0.01f;
                    mAlphaTween.PlayReverse();
                }
            }
        }

}
