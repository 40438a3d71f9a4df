/*
 * Drives the research dialog. InitResearch seeds a zero-cost context and requests a lab prefab for
 * every research module of the base. It then fills TBar categories from every research item type
 * and applies the tab set of the lab to open at. OnLabLoaded hands each loaded lab to the TBar as
 * a slot group. Update waits two frames and then, once, scrolls to the requested lab or selects
 * the default one. Clicks on empty or filled slots become TBar tab, category and item selections.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ResearchDialog
{
    public class ResearchController : DialogController
    {
        #region Public Fields
        public TBarController mTBar;
        public UICenterOnChild mLabScroller;

        /// <summary>
        /// These are the tab sets for each lab type, picked by SetLabTabs: WEL and NAL have their
        /// own, and any other value uses mTALTabs.
        /// </summary>
        public TBarHelper.CATEGORY_FILTERS[] mNALTabs;
        public TBarHelper.CATEGORY_FILTERS[] mWELTabs;
        public TBarHelper.CATEGORY_FILTERS[] mTALTabs;
        #endregion

        private BaseController mController;
        private string[] mResearchTechnology;
        /// <summary>
        /// Set at the end of InitResearch; Update does nothing until then.
        /// </summary>
        private bool mInitalised;
        private bool mSelected;
        /// <summary>
        /// Controller id of the lab to show first; an empty value means the TBar default is used.
        /// </summary>
        private string mOpenAtLabId;

        #region Private Fields
        /// <summary>
        /// Lab type whose tabs were last applied by SetLabTabs.
        /// </summary>
        private string currentLab;
        /// <summary>
        /// Counts the frames waited after initialisation before a lab is selected.
        /// </summary>
        private int mWait;
        #endregion

        #region Unity Callbacks
        private void Update()
        {
            // Trace: the first two frames after init raise mWait from 0 to 2, and the third frame
            // selects. mSelected then stops any later selection. An id with no matching group
            // falls back to the default.
            if (mInitalised && !mSelected && mWait >= 2)
            {
                if (!string.IsNullOrEmpty(mOpenAtLabId)) {
                    SlotGroup slotGroup = mTBar.GetSlotGroupByControllerId(mOpenAtLabId);    
                    if (slotGroup != null) {
                        mTBar.ScrollToSlotGroup(slotGroup.transform);
                    }
                    else {
                        mTBar.SelectDefaultSlotGroup();
                    }
                }
                else {
                    mTBar.SelectDefaultSlotGroup();
                }

                mSelected = true; 
            }
            else if (mInitalised && !mSelected && mWait < 2)
            {
				// Wait a couple of frames so the grid can reposition a large amount of lab objects.
                mWait++;
            }
        }
        #endregion

        public BaseController Controller
        {
            get { return mController; }
        }

        public void InitResearch( string labId )
        {
            // The zero-cost context is created only once and then reused; the slot group manager
            // shows it whenever no item sits in the lab.
            if( Lib.Engine.GameData.Context.Root[ "objects.EmptyCost" ] == null )
            {
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Rads" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Ore" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Zyn" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Void" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Amber" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Time" ] = 0;
                Lib.Engine.GameData.Context.Root[ "objects.EmptyCost.cost.Coins" ] = 0;
            }

            mController = Singleton<RootView>.Inst.BaseControl;

	        mOpenAtLabId = labId;
	        // This local, not the currentLab field, holds the techType of the lab to open at and
	        // is passed to SetLabTabs below.
	        string currentLab = string.Empty;

	        if (null != mTBar)
	        {
		        mTBar.Init(this);

		        // every lab for the controller..
		        ModuleController[] controls = Controller.FindAllObjectsOf<ModuleController>().ToArray();
		        for (int i = 0; i < controls.Length; ++i )
		        {
			        ModuleController cont = controls[ i ];
                    Context ctx = Context.Root.Get( cont.FullContextStr );

                    string type;
                    // Only modules whose type.category is research get a lab prefab.
                    if( ctx.TryGetValue("type.category", out type) && 
                        !string.IsNullOrEmpty(type) && type == "research" )
			        {     
                        string typeName;
                        ctx.TryGetValue("type.type", out typeName);

				        // set the current lab at the start.
				        if( cont.Id == mOpenAtLabId )
				        {
                            // If no module matches mOpenAtLabId, the local stays empty and
                            // SetLabTabs applies the TAL tab set.
                            ctx.TryGetValue("type.techType", out currentLab);
				        }

                        if(typeName != null)
                        {
                            // typeName must end in two digits, or int.Parse throws. Any value
                            // other than 1, 4, 7 or 10 rounds down to the nearest of them, and
                            // anything below 4 becomes 1. So a suffix of 05 becomes 04, 12 becomes
                            // 10, and 00 becomes 01.
                            string version = typeName.Substring(typeName.Length - 2);
                            int regex = int.Parse(version);

					        if( regex != 1 && regex != 4 && regex != 7 && regex != 10 )
					        {
						        if( regex < 4 ) regex = 1;
						        else if( regex < 7 ) regex = 4;
						        else if( regex < 10 ) regex = 7;
						        else regex = 10;
                                typeName = typeName.Substring(0, typeName.Length - 2) + regex.ToString("00");
					        }

                            // The module controller is passed along and comes back to OnLabLoaded
                            // together with the loaded object.
                            Singleton<DataManager>.Inst.Load<ModuleController>("UIAssets/Prefabs/Research/Labs/" + typeName + ".prefab", OnLabLoaded, cont);
				        }
			        }
		        }

		        mResearchTechnology = Singleton<RootView>.Inst.ResearchItemTypesList();
		        for (int re = 0; re < mResearchTechnology.Length; ++re)
		        {
			        AddToTab( mResearchTechnology[ re ] );
		        }

		        // Runs once, after every research item type has been added to its category.
		        mTBar.updateAllCategoryContextPaths();
		        SetLabTabs( currentLab );

                // Handlers are added only when a TBar exists. Removing them in OnDestroy is
                // harmless either way, since removing a handler that was never added does nothing
                // in C#.
                ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
                TBarController.OnOccupiedSlotClicked += OnOccupiedSlotClicked;
            }

            mInitalised = true;
        }

        protected override void OnDestroy()
        {
            ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
            TBarController.OnOccupiedSlotClicked -= OnOccupiedSlotClicked;
        }

        private void AddToTab(string name)
        {
            // The category is the name without its last three characters, and the fallback level
            // is its last two characters parsed. So "Abc_12" gives category "Abc" and level 12
            // when researchItem.level is 0 or absent. An unparsable suffix leaves the level at 0.
            string catName = name.Substring(0, name.Length - 3);

	        Context t = Context.Root.Get("objects." + name + ".researchItem");

            int level;
            t.TryGetValue("level", out level);
	        if( level == 0 ) 
            {
                int.TryParse(name.Substring(name.Length - 2), out level);
            }

            // Only the first item of a category decides its tab group, and a tab is added for that
            // group only if none exists yet.
            if( mTBar.HasCategory( catName ) )  // if category already created..
	        {
		        mTBar.AddItemContextToCategory( catName, "objects." + name, level );
	        }
	        else
	        {
		        GenericCategory c = new GenericCategory();
		        c.Init( catName ); 
                TBarHelper.CATEGORY_FILTERS t_group = DetermineTabGroup(Context.Root.Get("objects." + name));
		        c.TabGroup = t_group;  
		        mTBar.AddCategory( catName, c );  
		        mTBar.AddItemContextToCategory( catName, "objects." + name, level );

		        if( !mTBar.TabExists( t_group ) ) 
		        {
			        mTBar.AddTab( t_group, 0 ); 
		        }
	        }
        }

       

        /// <summary>
        /// Used to look for the corresponding the item in the TBar to select based on the clicked
        /// 'empty' item slot.
        /// </summary>
        /// <param name="it">clicked 'empty' slot.</param>
        private void OnItemSlotClicked(ItemSlot it)
        {
            mTBar.SelectTab(TabGroupFromSlotType(it.mType), true);
        }

        private void OnOccupiedSlotClicked(TBar.Components.Item item, ItemSlot slot)
        {
            // A filled slot also selects the item's category and the item itself, with the slot
            // passed along.
            mTBar.SelectTab(TabGroupFromSlotType(slot.mType), false);
            mTBar.SelectCategory(item.CurrentCategory, false);
            mTBar.SelectItem(item, slot);
        }

        /// <summary>
        /// Checks run in order: Hull first, then Equipment gives ship groups and Component gives
        /// base groups. Within each, Special, Defense and Weapon are tested in turn, and Defense
        /// becomes shield when techType contains TAL, otherwise armor. An Equipment filter matching
        /// none of these gives Cargo, while a Component filter matching none gives None. A missing
        /// or empty filter also gives None. So "Component Defense" with a TAL techType gives
        /// Base_Shield.
        /// </summary>
        private TBarHelper.CATEGORY_FILTERS DetermineTabGroup(Context c)
        {
            string filter;
            c.TryGetValue("filter", out filter);
            if( !string.IsNullOrEmpty(filter) ) 
            {
                if( filter.Contains("Hull") )
                {
                    return TBarHelper.CATEGORY_FILTERS.Hull;
                }
                else
                {
                    string techType;
                    if( filter.Contains("Equipment") )
                    {
                        if( filter.Contains("Special") )
                        {
                            return TBarHelper.CATEGORY_FILTERS.Ship_Special;
                        }
                        else if( filter.Contains("Defense") )
                        {
                            c.TryGetValue("techType", out techType);
                            if( techType.Contains("TAL") )
                            {
                                return TBarHelper.CATEGORY_FILTERS.Ship_Shield;
                            }
                            else 
                            {
                                return TBarHelper.CATEGORY_FILTERS.Ship_Armor;
                            }
                        }
                        else if( filter.Contains("Weapon") )
                        {
                            return TBarHelper.CATEGORY_FILTERS.Ship_Weapon;
                        }
                        else 
                        {
                            return TBarHelper.CATEGORY_FILTERS.Cargo; 
                        }
                    }
                    else if( filter.Contains("Component") )
                    {
                        if( filter.Contains("Special") )
                        {
                            return TBarHelper.CATEGORY_FILTERS.Base_Special;
                        }
                        else if( filter.Contains("Defense") )
                        {
                            c.TryGetValue("techType", out techType);
                            if( techType.Contains( "TAL" ) )
                            {
                                return TBarHelper.CATEGORY_FILTERS.Base_Shield;
                            }
                            else
                            {
                                return TBarHelper.CATEGORY_FILTERS.Base_Armor;
                            }
                        }
                        else if( filter.Contains( "Weapon" ) )
                        {
                            return TBarHelper.CATEGORY_FILTERS.Base_Weapon;
                        }
                    }
                }
            }

            return TBarHelper.CATEGORY_FILTERS.None;
        }

        /// <summary>
        /// Converts the a given Slot Type from the Lab to its coressponding 
        /// Category filter.
        /// </summary>
        /// <param name="type">Lab slot type</param>
        /// <returns>corresponding TBar filter</returns>
        private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
        {
            // Any slot type other than AM, HI and SP, including WE, maps to Weapons.
            switch( type )
            {
            case TBarHelper.SLOT_TYPE.AM:
                return TBarHelper.CATEGORY_FILTERS.Armor;
            case TBarHelper.SLOT_TYPE.HI:
                return TBarHelper.CATEGORY_FILTERS.Shields;
            case TBarHelper.SLOT_TYPE.SP:
                return TBarHelper.CATEGORY_FILTERS.Special;
            case TBarHelper.SLOT_TYPE.WE:
                return TBarHelper.CATEGORY_FILTERS.Weapons;
            default:
                return TBarHelper.CATEGORY_FILTERS.Weapons;
            }
        }

        /// <summary>
        /// The slot group manager calls this on every selection, and a repeat of the last non-empty
        /// lab type returns early without refiltering. An empty or unknown type uses the TAL tab
        /// set.
        /// </summary>
        public void SetLabTabs( string lab )
        {
            if (!string.IsNullOrEmpty(currentLab) && currentLab == lab)
            {
                return;
            }

            if( lab == "WEL" )
            {
                mTBar.FilterTabs( mWELTabs, true );
            }
            else if( lab == "NAL" )
            {
                mTBar.FilterTabs( mNALTabs, true );
            }
            else 
            {
                mTBar.FilterTabs( mTALTabs, true );
            }

            currentLab = lab;
        }

        /// <summary>
        /// Callback for each lab prefab requested in InitResearch: the loaded object and its module
        /// controller are added to the TBar as a slot group.
        /// </summary>
        private void OnLabLoaded( object obj, ModuleController modCont )
        {
            GameObject go = obj as GameObject;
            DebugUtils.Assert( obj != null );
            mTBar.AddSlotGroup( modCont, go, true );
        }
    }
}
