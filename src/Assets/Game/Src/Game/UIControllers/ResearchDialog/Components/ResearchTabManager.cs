/*
 * Turns a category filter tab into a sort name of the form "<group number>_<filter name>". The
 * number puts the tab in the order hull, armor, cargo, shield, special, weapon, from 100 to 600.
 */
using System.Text;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;

namespace Assets.Game.Src.Game.UIControllers.ResearchDialog.Components
{
    public class ResearchTabManager : TabManager
    {
	    int mHull = 100;
	    int mArmor = 200;
	    int mCargo = 300;
	    int mShield = 400;
	    int mSpecial = 500;
	    int mWeapons = 600;

        /// <summary>
        /// Checks run in order and the first keyword found wins. A name containing Base adds 50,
        /// but only for armor, shield, special and weapon, so a filter named Base_Armor gives
        /// "250_Base_Armor", which follows the 200 of a plain armor name. A name with none of the
        /// keywords gives just "_" plus the name.
        /// </summary>
        protected override string SetSlotSortingName( CategoryFilterTab tab )
        {
		    string name = tab.Filter.ToString();

            bool bBase = name.Contains("Base");
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            if (name.Contains("Hull"))
            {
                // Every group number has three digits, so comparing the names as text keeps the
                // numeric order.
                sb.Append(mHull);
            }
            else if( name.Contains( "Armor" ) )
            {
                if( bBase )
                {
                    sb.Append( mArmor + 50);
                }
                else
                {
                    sb.Append( mArmor );
                }
		    }
            else if( name.Contains( "Cargo" ) )
            {
                sb.Append( mCargo );
		    }
            else if( name.Contains( "Shield" ))
            { 
                if( bBase )
                {
                    sb.Append( mShield + 50);
                }
                else
                {
                    sb.Append( mShield );
                }
		    }
            else if( name.Contains( "Special" ) )
            {
                if( bBase )
                {
                    sb.Append( mSpecial + 50 );
                }
                else
                {
                    sb.Append( mSpecial );
                }
		    }
            else if( name.Contains( "Weapon" ) )
            {
                if( bBase )
                {
                    sb.Append( mWeapons + 50);
                }
                else
                {
                    sb.Append( mWeapons );
                }
            }

		    sb.Append('_');
		    sb.Append( name );

            return sb.ToString();
        }
    }
}
