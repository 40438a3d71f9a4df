/*
 * Shows an accumulated weight against a maximum as a bar. Each updateBar call adds a delta and
 * tints every segment red while the total exceeds the maximum. When there is exactly one segment,
 * it also animates or fills that segment to the new ratio, capped at 1.
 */
using UnityEngine;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.Common
{
    public class WeightBar : MonoBehaviour
    {
        public WeightBarSegment[] mBars;

        private float mCurrentWeight;
        private float mMaxWeight;

        /// <summary>
        /// Must be set before updateBar, because the ratio divides by it.
        /// </summary>
        public float MaxWeight
        {
            set { mMaxWeight = value; }

        }

        void Start()
        {
        }



        void OnDestroy()
        {
        }


        /// <summary>
        /// weightChange is a delta, not an absolute value. Example: with max 100, current 80 and a
        /// change of +30, the total is 110 and the ratio 1.1, so the bars turn red, the bar
        /// animates to 1.0 and the segment stores 1.1.
        /// </summary>
        public void updateBar(float weightChange)
        {
            mCurrentWeight += weightChange;
            float percentageWeight = mCurrentWeight / mMaxWeight;

            // 2. Calculate the % of weight change compared to the maximum.
            Overweight(percentageWeight > 1f ? true : false);

            // 3. Bars cut off at 100%, set TBar percentages.
            if (mBars.Length == 1)
            {
                // The tween starts from the segment's last stored ratio, which is kept uncapped.
                TweenBar(mBars[0], mBars[0].CurrentPercentage, percentageWeight > 1f ? 1f : percentageWeight);
                // 4. Update currently TBar with the right percentages.
                mBars[0].CurrentPercentage = percentageWeight;
            }

        }

        private void TweenBar(WeightBarSegment tween, float fromV, float toV)
        {
            // A TweenScale takes priority; a filled sprite is set directly without animation, and
            // a segment with neither is left unchanged.
            if (tween.mTween != null)
            {
                tween.mTween.from = new Vector3(fromV, 1f, 1f);
                tween.mTween.to = new Vector3(toV, 1f, 1f);
                tween.mTween.PlayForward();
            }
            else if (tween.mSprite.type == UISprite.Type.Filled)
            {
                tween.mSprite.fillAmount = toV;
            }
        }

        // 1. If it is overweight then change color of the TBar to reds.
        private void Overweight(bool overweight)
        {
            for (int i = 0; i < mBars.Length; ++i)
            {
                WeightBarSegment bar = mBars[i];
                // Empty slots in mBars are skipped.
                if (bar != null)
                {
                    if (overweight)
                    {
                        bar.mBarWidget.color = new Color(1, 0, 0);
                    }
                    else
                    {
                        bar.mBarWidget.color = bar.mDefaultColor;
                    }
                }
            }
        }

    }
}
