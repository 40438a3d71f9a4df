/*
 * Configures one research category tab. InitTab sets the icon and category and copies the level,
 * dialog and manager from its caller. It fills the label through Context.Root.Process with a key
 * built from the lowercase category name. It also names the GameObject so that tabs are ordered by
 * a number per category. SelectTab recolours the labels and always updates the selected state. The
 * breadcrumb counter is exposed so that ResearchItemGroup can change each tab's count.
 */
using System.Linq;
using System.Text;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    public class ResearchTab : Tab
    {
        [SerializeField]
        private UISprite mIcon;
        [SerializeField]
        private global::UIControllers.Breadcrumb.BreadcrumbCounterController mResearchBreadcrumb;
        private TBarHelper.CATEGORY_FILTERS mTab;

        /// <summary>
        /// Each category gets its own hundred, and the Base_ variants add mBase (50). This places
        /// each Base_ tab directly after its Ship_ counterpart, for example Ship_Armor at 200 and
        /// Base_Armor at 250.
        /// </summary>
        int mHull = 100;
        int mArmor = 200;
        int mCargo = 300;
        int mShield = 400;
        int mSpecial = 500;
        int mWeapons = 600;
        int mBase = 50;

        public TBarHelper.CATEGORY_FILTERS Tab
        {
            get { return mTab; }
        }

        public global::UIControllers.Breadcrumb.BreadcrumbCounterController ResearchBreadcrumb
        {
            get { return mResearchBreadcrumb; }
        }

        public void InitTab(TBarHelper.CATEGORY_FILTERS tab, string icon, TabGroupManager manager, Lib.Engine.Entity.UI.UIManagement.DialogController d)
        {
            if (mIcon != null)
            {
                mIcon.spriteName = icon;
            }
            mTab = tab;
            name = SetSlotSortingName(tab);
            mLevel = manager.mLevel;
            mDialogController = d;
            mTabGroupManager = manager;
            // For example, Cargo looks up the text key s.unity_research_tab_cargo.
            mLabel[0].text = Lib.Engine.GameData.Context.Root.Process("[/s.unity_research_tab_" + tab.ToString().ToLower() + "]");
            // The tab id is the category's enum name, which is the same string
            // ResearchItemV2.TabName gives for that category.
            mTabId = tab.ToString();
        }

        /// <summary>
        /// Example: Base_Shield gives "450_Base_Shield" and Hull gives "100_Hull". Categories not
        /// listed in the switch get just "_" and their name, with no number in front.
        /// </summary>
        private string SetSlotSortingName(TBarHelper.CATEGORY_FILTERS tab)
        {
            string a  = tab.ToString();
            StringBuilder s = StringUtil.EmptyStringBuilder;
            switch (tab)
            {
                case TBarHelper.CATEGORY_FILTERS.Hull:
                    s.Append(mHull);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Ship_Armor:
                    s.Append(mArmor);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Base_Armor:
                    s.Append(mArmor + mBase );
                    break;
                case TBarHelper.CATEGORY_FILTERS.Cargo:
                    s.Append(mCargo);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Ship_Shield:
                    s.Append(mShield);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Base_Shield:
                    s.Append(mShield + mBase);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Ship_Special:
                    s.Append(mSpecial);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Base_Special:
                    s.Append(mSpecial + mBase);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Ship_Weapon:
                    s.Append(mWeapons);
                    break;
                case TBarHelper.CATEGORY_FILTERS.Base_Weapon:
                    s.Append(mWeapons + mBase);
                    break;
                default:
                    break;
            }
            s.Append('_');
            s.Append(a);
            return s.ToString();
        }

        public override void SelectTab(bool selected)
        {
            if (mLabel.Length > 0)
            {
                // A selected colour of all zeros is treated as unset, and the label colours are
                // then left alone. mLabelDefaultColour needs one entry for each label.
                if (mLabelSelectedColour.r != 0 ||
                    mLabelSelectedColour.g != 0 ||
                    mLabelSelectedColour.b != 0 ||
                    mLabelSelectedColour.a != 0)
                {
                    if (selected)
                    {
                        for (int i = 0; i < mLabel.Length; ++i)
                        {
                            mLabel[i].color = mLabelSelectedColour;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < mLabel.Length; ++i)
                        {
                            mLabel[i].color = mLabelDefaultColour[i];
                        }
                    }

                }
            }

            mSelected.Selected = selected;
        }

    }
}
