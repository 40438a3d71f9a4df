/*
 * Holds a card slot's place in the row order and moves the slot between home positions by
 * replaying its TweenPosition from the current spot; TweenIsRunning reports the tween's enabled
 * flag.
 */
using UnityEngine;


namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardSlot : MonoBehaviour 
    {
        public TweenPosition mTween;
        private CombatCardManager.CARD_ORDER mOrder;
        public CombatCardManager.CARD_ORDER Order
        {
            get
            {
                return mOrder;
            }
            set
            {
                mOrder = value;
            }
        }

        public void TweenToNewPositionFrom(Vector3 oldPos, Vector3 newPos)
        {
            mTween.ResetToBeginning();
            mTween.from = oldPos;
            mTween.to = newPos;
            mTween.PlayForward();
        }

        public bool TweenIsRunning()
        {
            return mTween.enabled;
        }
    } 
}
