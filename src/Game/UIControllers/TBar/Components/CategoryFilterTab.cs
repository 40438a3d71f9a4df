/*
 * Drives one category filter tab on the TBar, shown either as a text label or as a slot icon.
 * Start hooks a single click delegate to the button, or to the event trigger when there is no
 * button, and OnDestroy removes that same delegate. A click raises the static onTabClicked event
 * with this tab. Select toggles the highlight image, Filter relabels or re-icons the tab, and
 * DefaultTabColour derives the button's hover and pressed tints.
 */
using System;
using UnityEngine;
using Lib.Core;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class CategoryFilterTab : MonoBehaviour
    {
        public delegate void TabClicked(CategoryFilterTab tab);
        public enum CategoryTabType
        {
            Label,
            Icon,
        }


        public CategoryTabType mTabType;
        public UIButton mButton;
        public UIEventTrigger mTrigger;
        public UILabel mLabel;
        public UISprite mSprite;
        public GameObject mSelectedImage;
        public Color mDisabled;
        private TBarHelper.CATEGORY_FILTERS mFilter;
        private EventDelegate mOnButtonClick;
        private Color mDefaultTabColour;
        private Color mHover;
        private Color mPressed;
        private bool mSelected = false;
        /// <summary>
        /// Static, so a single event is shared by every tab instance; handlers tell tabs apart by
        /// the tab passed in.
        /// </summary>
        public static event TabClicked onTabClicked;
        

        void Start()
        {
            // Kept in a field so OnDestroy removes the same delegate instance added here. The
            // button takes precedence, and the trigger is used only when mButton is null.
            mOnButtonClick = new EventDelegate(this, "OnTabSelect");

            if (mButton != null)
            {
                mButton.onClick.Add(mOnButtonClick);
            }
            else if (mTrigger != null)
            {
                mTrigger.onClick.Add(mOnButtonClick);
            }
        }

        void OnDestroy()
        {
            if (mButton != null)
            {
                mButton.onClick.Remove(mOnButtonClick);
            }
            else if (mTrigger != null)
            {
                mTrigger.onClick.Remove(mOnButtonClick);
            }
        }


        public bool Select
        {
            get { return mSelected; }
            set
            {
                mSelected = value;
                // mSelectedImage must be assigned in the inspector, because the setter uses it
                // directly.
                mSelectedImage.SetActive(mSelected);

            }
        }

        public TBarHelper.CATEGORY_FILTERS Filter
        { 
            get { return mFilter; }
            set
            {
                mFilter = value;
                if (mTabType == CategoryTabType.Label)
                {
                    // Underscores become spaces for display, so Base_Weapon shows as "Base
                    // Weapon".
                    mLabel.text = mFilter.ToString().Replace('_', ' ');
                }
                else //CategoryTabType.Icon
                {
                    SetIcon(mFilter);
                }
            }
        }

        public void SetIcon(TBarHelper.CATEGORY_FILTERS Filter)
        {
            // Ship and base variants share the icon of their general slot type. Any filter not
            // listed here leaves the current sprite unchanged.
            switch (Filter)
            {
                case TBarHelper.CATEGORY_FILTERS.Weapons:
                case TBarHelper.CATEGORY_FILTERS.Base_Weapon:
                case TBarHelper.CATEGORY_FILTERS.Ship_Weapon:
                    mSprite.spriteName = "ui_icons_slot_weapon";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Armor:
                case TBarHelper.CATEGORY_FILTERS.Ship_Armor:
                case TBarHelper.CATEGORY_FILTERS.Base_Armor:
                    mSprite.spriteName = "ui_icons_slot_armor";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Shields:
                case TBarHelper.CATEGORY_FILTERS.Ship_Shield:
                case TBarHelper.CATEGORY_FILTERS.Base_Shield:
                    mSprite.spriteName = "ui_icons_slot_shield";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Special:
                case TBarHelper.CATEGORY_FILTERS.Ship_Special:
                case TBarHelper.CATEGORY_FILTERS.Base_Special:
                    mSprite.spriteName = "ui_icons_slot_special";
                    break;
            }
        }

        public Color DefaultTabColour
        { 
            set
            {
                mDefaultTabColour = value;
                // Hover and pressed keep the default RGB and lower only alpha, to 0.78 and 0.25,
                // so a white default gives (1,1,1,0.78) on hover. The disabled colour comes from
                // the inspector field mDisabled, not from this value.
                mHover = new Color(value.r, value.g, value.b, 0.78f);
                mPressed = new Color(value.r, value.g, value.b, 0.25f);

                if (mButton != null)
                {
                    mButton.defaultColor = mDefaultTabColour;
                    mButton.hover = mHover;
                    mButton.pressed = mPressed;
                    mButton.disabledColor = mDisabled;
                    mButton.UpdateColor(true, true);
                }
            }
        }

        /// <summary>
        /// Invoked by name through the EventDelegate built in Start, so renaming it breaks the
        /// click wiring.
        /// </summary>
        public void OnTabSelect()
        {
            if (onTabClicked != null)
            {
                onTabClicked(this);
            }
        }
    }
}
