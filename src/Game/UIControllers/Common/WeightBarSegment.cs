/*
 * Holds the parts of one WeightBar segment: the widget recolored when overweight, the color
 * restored otherwise, an optional scale tween or filled sprite, and the last ratio shown.
 */
using UnityEngine;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.Common
{
    public class WeightBarSegment : MonoBehaviour
    {
        public TBarHelper.SLOT_TYPE mSlotType;
        public UIWidget mBarWidget;
        public UISprite mSprite;
        public TweenScale mTween;
        public Color mDefaultColor;

        private float mCurrentPercentage;

        public float CurrentPercentage
        {
            get
            {
                return mCurrentPercentage;
            }
            set
            {
                mCurrentPercentage = value;
            }
        }
    }
}
