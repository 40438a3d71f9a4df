using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System.Linq;
using Lib.Core;
using Lib.Engine.Entity;
using Game.Controllers.Fleet;

#if UNITY_EDITOR || UNITY_STANDALONE_WIN
using UnityEngine;
#endif

namespace Game.UIControllers.TBar.Components
{
	public class TBarHelper
	{
        public const string FILTER_SHIP_EQUIPMENT = "Equipment";
        public const string FILTER_BASE_COMPONENT = "Component";

		/// <summary>
		/// These are your categories for filtering things like ships in yard
		/// </summary>
		public enum CATEGORY_FILTERS
		{
			None = 0,
			Weapons,    
			Armor,        
			Shields,      
			Special,
            Base_Weapon,
            Ship_Weapon,
            Ship_Shield,
            Ship_Special,
            Ship_Armor,
            Base_Shield,
            Base_Special,
            Base_Armor,
		    Hull,
		    Cargo,
            Corvette,
            Frigate,
            Cruiser,
            Destroyer,
            Battleship,
		    Artillery,
			_LastDoNotUse
		}
        public static CATEGORY_FILTERS TabGroupFromSlotType( SLOT_TYPE type )
        {
            switch( type )
            {
                case SLOT_TYPE.AM: return CATEGORY_FILTERS.Armor;
                case SLOT_TYPE.HI: return CATEGORY_FILTERS.Shields;
                case SLOT_TYPE.SP: return CATEGORY_FILTERS.Special;
                default: return CATEGORY_FILTERS.Weapons;
            }
        }

        public static CATEGORY_FILTERS DetermineTabGroup( Context c )
        {
            String slotType = String.Empty;
            c.TryGetValue(VarNames.X_EQUIP_SLOT_RESTRICTION, out slotType);

            //check the context for the use (it might have one or it might not)
            if (slotType != String.Empty && slotType != null)
            {
                if (slotType.Contains("AM"))
                {
                    return CATEGORY_FILTERS.Armor;
                }
                else if (slotType.Contains("SP"))
                {
                    return CATEGORY_FILTERS.Special;
                }
                else if (slotType.Contains("HI"))
                {
                    return CATEGORY_FILTERS.Shields;
                }
                else
                {
                    return CATEGORY_FILTERS.Weapons;
                }
            }
            return CATEGORY_FILTERS.None;

        }

		public enum TECH_TYPE
		{
			None = 0,
			Explosive,    // _B1
			Projectile,   // _B2
			Energy,       // _B3
			_LastDoNotUse
		}

		public enum RESEARCH_LAB{None = 0, Arms, Tech, Ship, _LastDoNotUse}

		/// <summary>
		/// In a queue this is what we will use to reference what type of weapon we want to build
		/// Regular Weapon (this is the type of item to build in the shipyard)
		/// </summary>
		public enum SLOT_TYPE
		{
			None = 0,// invalid

			AM,      // am1-x
			SP,      // sp1-x
			HI,      // hi1-x
			BW,      // _bw1 - this is for _b1 or _b2 or _b3
			FL,      // _fl1 - this is for _fl1 or _fl2
			AR,      // _ar1 - this is for _ar1 or _ar2
			LB,      // _lb1 - lab
			DP,      // _dp1 - warpdrives
			Research,// ru1  - refer to slot key defines
            Hull,
            WE,      // weapons

			_LastDoNotUse,

            DC, // deuterium capacitor
            SC, // solar collector
            RU  // research unit
		}

        public enum FLEET_SLOTS{First = 0, Second, Third, Forth, Fifth, Sixth, None, _LastDoNotUse}
	}
}
