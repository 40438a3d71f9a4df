/*
 * Gives each category filter tab a sort key made of a numeric rank picked from its filter name,
 * then an underscore, then the name itself.
 */
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using System.Text;
namespace Assets.Game.Src.Game.UIControllers.ShipFactory.Components
{
    public class EquipItemsTabManager : TabManager
    {
        /// <summary>
        /// These ranks run from 100 to 500 in the order Weapons, Armor, Shield, Special, Cargo.
        /// </summary>
        private int mArmor = 200;
        private int mCargo = 500;
        private int mShield = 300;
        private int mSpecial = 400;
        private int mWeapons = 100;
        
        protected override string SetSlotSortingName(CategoryFilterTab tab)
        {
            string type = tab.Filter.ToString();
            StringBuilder sb = StringUtil.EmptyStringBuilder;

            // The checks run in this order and the first substring match wins. A name that matches
            // none gets no number, so the key for a filter named X is "_X".
            if (type.Contains("Armor"))
                sb.Append(mArmor);
            else if (type.Contains("Cargo"))
                sb.Append(mCargo);
            else if (type.Contains("Shield"))
                sb.Append(mShield);
            else if (type.Contains("Special"))
                sb.Append(mSpecial);
            else if (type.Contains("Weapon"))
                sb.Append(mWeapons);
            sb.Append('_');
            // Appending the full name keeps keys distinct when two filters share a rank, since
            // both would start with the same number.
            sb.Append(type);

            return sb.ToString();
        }
    }
}
