/*
 * Two toggle buttons flip the card-snapping and fixed-Y flags on a CombatCardManager, each with a
 * selected sprite that mirrors its flag. Start first syncs the sprites to the current flags and
 * then registers the click handlers; OnDestroy removes the same delegate instances.
 */
using UnityEngine;
using Game.UIControllers.CombatHUD.Components;

namespace Game.UIControllers.CombatHUD.Components
{
    public class TestButtons : MonoBehaviour
    {
        
        public UIButton mFixedY;
        public UIButton mSnapSlot;
        public UISprite mFixedYSelected;
        public UISprite mSnapSlotSelected;


        public CombatCardManager mCombatCardManager;

        /// <summary>
        /// Stored so that OnDestroy can remove the exact instances that Start added.
        /// </summary>
        private EventDelegate mSlotClicked;
        private EventDelegate mFixedYClicked;

        // Use this for initialization
        void Start()
        {
            NGUITools.SetActive(mSnapSlotSelected.gameObject, mCombatCardManager.mCardSlotSnap);
            NGUITools.SetActive(mFixedYSelected.gameObject, mCombatCardManager.mCardFixedY);

            // NGUI resolves these by method name, so renaming OnSnapClicked or OnFixedYClicked
            // breaks the binding.
            mSlotClicked = new EventDelegate(this, "OnSnapClicked");
            mFixedYClicked = new EventDelegate(this, "OnFixedYClicked");
            mFixedY.onClick.Add(mFixedYClicked);
            mSnapSlot.onClick.Add(mSlotClicked);


        }

        private void OnDestroy()
        {
            mFixedY.onClick.Remove(mFixedYClicked);
            mSnapSlot.onClick.Remove(mSlotClicked);
        }

        void OnSnapClicked()
        {
            // The flag is flipped first and the sprite is then set from the new value, so the two
            // stay in step.
            mCombatCardManager.mCardSlotSnap = !mCombatCardManager.mCardSlotSnap;
            NGUITools.SetActive(mSnapSlotSelected.gameObject, mCombatCardManager.mCardSlotSnap);
        }

        void OnFixedYClicked()
        {
            mCombatCardManager.mCardFixedY = !mCombatCardManager.mCardFixedY;
            NGUITools.SetActive(mFixedYSelected.gameObject, mCombatCardManager.mCardFixedY);
        }
    }

}
