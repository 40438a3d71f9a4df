/*
 * Sets up the ship-factory dialog's TBar for either building or refitting a ship. In build mode it
 * queues a layout prefab load for every eligible hull. In refit mode it queues one only for the
 * chosen ship, and only if that ship passes health and fleet-state checks; either way the bar is
 * then filled with equipment categories and tabs. Prefab loads complete through OnHullLoaded,
 * which adds each layout as a slot group. Once initialisation is done, Update lets two more calls
 * pass and then selects one slot group: the last hull stored in the ShipFactory base object's
 * context, or the refit ship, falling back to the default group. Slot clicks arrive through static
 * events that CreateItems subscribes to and OnDestroy removes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.GetResourcesComponent;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ShipFactoryDialog.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.ShipFactory
{
    public class ShipFactoryController : DialogController
    {
        /// <summary>
        /// Receives hull slot groups, equipment categories and tabs; both init paths skip all
        /// population when it is null, though Update still uses it.
        /// </summary>
        public TBarController mTBar;
        /// <summary>
        /// Only used by InitRefit, which calls it without a null check, so it must be assigned
        /// before a refit starts.
        /// </summary>
        public HullSlotGroupScrollerManager mHullScroller = null;
        private BaseController mController = null;
        /// <summary>
        /// Equipment object names from RootView; CreateItems strips the last three characters of
        /// each to get its category name.
        /// </summary>
        string[] mShipEquipmentList;
        /// <summary>
        /// Set at the end of either init path; Update does nothing until it is true.
        /// </summary>
        private bool mInitalised = false;
        /// <summary>
        /// Becomes true once the initial slot group has been chosen, so that choice happens only
        /// once per dialog instance.
        /// </summary>
        private bool mSelected = false;

        private bool mRefit = false;
        public bool Refit
        { get { return mRefit; } }


        /// <summary>
        /// Counts Update calls after initialisation, stopping at 2; selection runs on the first
        /// Update that finds it at 2.
        /// </summary>
        private int mWait = 0;
        
        /// <summary>
        /// The ship being refitted; Update selects its slot group in refit mode.
        /// </summary>
        string mRefitShipId = null;
        public string RefitShipId
        { get { return mRefitShipId; } }

        /// <summary>
        /// When set, closing the dialog spawns the repair yard at this fleet instead of just
        /// closing.
        /// </summary>
        string mReturnFleetId = null;
        public string ReturnFleetId
        { get { return mReturnFleetId; } }

        /// <summary>
        /// Both branches are the same except for where the id comes from: the ShipFactory context's
        /// "lastHullId" in build mode, or mRefitShipId in refit mode.
        /// </summary>
        private void Update()
        {
            if (mRefit == false)
            {
                if (mInitalised == true && mSelected == false && mWait >= 2)
                {
                    string hullId;
                    // A missing or empty "lastHullId" leads to the default slot group.
                    Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory").CurrentContext.TryGetValue<string>("lastHullId", out hullId);

                    if (string.IsNullOrEmpty(hullId) == false)
                    {
                        // If no slot group matches the stored id, the default group is selected
                        // instead.
                        SlotGroup toSelect = mTBar.GetSlotGroupByControllerId(hullId);

                        if (toSelect != null)
                        {
                            mTBar.ScrollToSlotGroup(toSelect.transform);
                        }
                        else
                        {
                            mTBar.SelectDefaultSlotGroup();
                        }
                    }
                    else
                    {
                        mTBar.SelectDefaultSlotGroup();
                    }
                    // Stops further selection, so later Update calls do nothing.
                    mSelected = true;
                }
                else if (mInitalised == true && mSelected == false && mWait < 2)
                {
                    // Example: the first two Update calls after init raise mWait from 0 to 1 and
                    // then to 2, and the third call makes the selection.
                    mWait++;
                }
            }
            else
            {
                if (mInitalised == true && mSelected == false && mWait >= 2)
                {
                    // In refit mode the target is the refit ship id rather than a stored hull id.
                    if (string.IsNullOrEmpty(mRefitShipId) == false)
                    {
                        SlotGroup toSelect = mTBar.GetSlotGroupByControllerId(mRefitShipId);

                        if (toSelect != null)
                        {
                            mTBar.ScrollToSlotGroup(toSelect.transform);
                        }
                        else
                        {
                            mTBar.SelectDefaultSlotGroup();
                        }
                    }
                    else
                    {
                        mTBar.SelectDefaultSlotGroup();
                    }
                    mSelected = true;
                }
                else if (mInitalised == true && mSelected == false && mWait < 2)
                {
                    mWait++;
                }
            }
        }

        public BaseController Controller { get { return mController; } }

        /// <summary>
        /// Dialog entry point, which opens in build mode with no return fleet.
        /// </summary>
        public override void InitScriptDialog()
        {
            InitConstructShip();
        }

        /// <summary>
        /// Stores the fleet first, so closing later returns to the repair yard at that fleet.
        /// </summary>
        public void InitConstructShip(string fleetId)
        {
            mReturnFleetId = fleetId;
            InitConstructShip();
        }

        public void InitConstructShip()
        {
            mController = Singleton<RootView>.Inst.BaseControl;
            if (mTBar != null)
            {
                mTBar.Init(this);

                //get all hulls and add valid ones
                foreach (BaseShipController hull in Controller.FindAllObjectsOf<BaseShipController>())
                {
                    // Only hulls that are not available ships, not EmptyHull and not
                    // EditHullController instances are considered; this is the opposite
                    // availability test to the refit path.
                    if (hull.IsAvailableShip == false && hull.HullCategory != BaseShipController.HULL_CATEGORIES.EmptyHull && (hull is EditHullController) == false)
                    {
                        Context value = Context.Root.Get(hull.FullContextStr);
                        // Starts at 0, so a hull whose context lacks "type.cb" is skipped; only a
                        // value of exactly 1 is accepted.
                        int oneShipB = 0;
                        value.TryGetValue<int>("type.cb", out oneShipB);
                        if (oneShipB == 1)
                        {
                            string type;
                            // SHIPFACTORY_STYLE 0 uses the Flipped layout folder and any other
                            // value uses the plain folder; the hull is passed to OnHullLoaded with
                            // the loaded prefab.
                            value.TryGetValue<string>("type.type", out type);

                            //add to mTbar
                            if(UIManager.SHIPFACTORY_STYLE == 0)
                                Singleton<DataManager>.Inst.Load<BaseShipController>("UIAssets/Prefabs/HullLayouts/Flipped/" + type + ".prefab",
                                new Delegate<object, BaseShipController>(OnHullLoaded), hull);
                            else
                                Singleton<DataManager>.Inst.Load<BaseShipController>("UIAssets/Prefabs/HullLayouts/" + type + ".prefab",
                                new Delegate<object, BaseShipController>(OnHullLoaded), hull);
                        }
                    }
                }

                //get all objs and add to mTbar
                CreateItems();
            }

            // Set only after hull loads are queued and items are created, so Update starts
            // counting from this point.
            mInitalised = true;
        }
        /// <summary>
        /// Sets the refit fields before populating, because Update and CickCloseButton read them
        /// later; only the single refit ship is offered as a hull.
        /// </summary>
        public void InitRefit(string shipId, string fleetId)
        {
            mRefit = true;
            mRefitShipId = shipId;
            mReturnFleetId = fleetId;
            mHullScroller.SetRefit(true, fleetId, shipId);

            mController = Singleton<RootView>.Inst.BaseControl;
            if (mTBar != null)
            {
                mTBar.Init(this);

                GetSingleRefitHull(shipId);

                //get all objs and add to mTbar
                CreateItems();
            }

            mInitalised = true;
        }

        /// <summary>
        /// The object is ignored if it is not a BaseShipController or not an available ship.
        /// </summary>
        private void GetSingleRefitHull(string id)
        {
            BaseObjectController shipobj = Controller.FindObj<BaseObjectController>(id);

            BaseShipController shipcont = shipobj as BaseShipController;
            if (shipcont != null && shipcont.IsAvailableShip == true)
            {
                AddIfValidShipForRefit(shipcont);
            }
        }
        /// <summary>
        /// Offers every available ship that passes the refit checks, instead of just one.
        /// </summary>
        private void GetAllAvailiableRefitHulls()
        {
            foreach (BaseShipController ship in Controller.FindAllObjectsOf<BaseShipController>())
            {
                if (ship.IsAvailableShip == true)
                {
                    AddIfValidShipForRefit(ship);
                }
            }
        }

        /// <summary>
        /// A ship is loaded into the bar only if both checks below leave valid true.
        /// </summary>
        private void AddIfValidShipForRefit(BaseShipController shipcont)
        {
            bool valid = true;
            Context value = Context.Root.Get(shipcont.FullContextStr);

            //hull must be repaired
            float hullPercent;
            // A missing health value passes; for example, health 0.95 rejects the ship, while 1.0
            // accepts it.
            if(value.TryGetValue("health", out hullPercent) && hullPercent < 1.0f)
            {
                valid = false;
            }

            //hull must not be moving or on comment
            Context fleet = value.Exists("Fleet") as Context;
            // A ship with no Fleet context, or a fleet with no state, passes; any state other than
            // "ready" or "damaged" rejects it.
            if (fleet != null)
            {
                string fleetState;
                if (fleet.TryGetValue("state", out fleetState) && fleetState != "ready" && fleetState != "damaged")
                {
                    valid = false;
                }
            }

            if (valid)
            {
                //add to mTbar
                string type;
                // Refit always uses the plain layout folder, whatever SHIPFACTORY_STYLE is.
                value.TryGetValue("type.type", out type);
                Singleton<DataManager>.Inst.Load<BaseShipController>("UIAssets/Prefabs/HullLayouts/" + type + ".prefab",
                    new Delegate<object, BaseShipController>(OnHullLoaded), shipcont);
            }
        }

        /// <summary>
        /// Groups each equipment object into a category named after its object name, creates a
        /// category and its tab on the first item seen, and then subscribes to the slot-click
        /// events.
        /// </summary>
        private void CreateItems()
        {
            //add all equip
            mShipEquipmentList = Singleton<RootView>.Inst.ShipEquipmentTypeList();

            for (int i = 0; i < mShipEquipmentList.Length; i++)
            {
                Context itmContext = Context.Root.Get("objects." + mShipEquipmentList[i]);

                //BRUTE FORCE
                //Test for blueprint type next to weapons if they have all the blueprints
                string type;
                // Items whose type contains "BLU" are skipped unless the root context's
                // "objects.BLU_<type>.cur" is at least 1; a missing value counts as 0.
                if (itmContext.TryGetValue<string>("type", out type))
                {
                    if (type != null && type != string.Empty && type.Contains("BLU"))
                    {
                        int blueprintcnt = 0;
                        Context.Root.TryGetValue<int>("objects.BLU_" + type + ".cur", out blueprintcnt);
                        if (blueprintcnt < 1)
                            continue;
                    }
                }

                // For example, an 8-character name keeps its first 5 characters; a name shorter
                // than 3 characters makes Substring throw.
                string catName = mShipEquipmentList[i].Substring(0, mShipEquipmentList[i].Length - 3);
                int lvl;
                itmContext.TryGetValue<int>("level", out lvl);

                // Only the first item of a category decides its tab group; later items are just
                // appended.
                if (mTBar.HasCategory(catName))
                {
                    mTBar.AddItemContextToCategory(catName, "objects." + mShipEquipmentList[i], lvl);
                }
                else
                {
                    //Create cat make sure not to add an item into the category
                    GenericCategory cat = new GenericCategory();
                    cat.Init(catName);

                    TBarHelper.CATEGORY_FILTERS tab = determineTabGroup(itmContext);

                    cat.TabGroup = tab;
                    mTBar.AddCategory(catName, cat);

                    mTBar.AddItemContextToCategory(catName, "objects." + mShipEquipmentList[i], lvl);

                    //new rule filters must always exist so force 'other' if none matched, and its not an obj
                    if (!mTBar.TabExists(tab))
                        mTBar.AddTab(tab, 0);
                }
            }
            // Run once after all items are added, then the Weapons tab is opened by default.
            mTBar.updateAllCategoryContextPaths();
            mTBar.SelectTab(TBarHelper.CATEGORY_FILTERS.Weapons, true);

            // Each call adds one subscription to these static events and OnDestroy removes one, so
            // CreateItems must run only once per instance.
            ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
            TBarController.OnOccupiedSlotClicked += OnOccupiedSlotClicked;

        }

        override protected void OnDestroy()
        {
            ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
            TBarController.OnOccupiedSlotClicked -= OnOccupiedSlotClicked;
        }

        /// <summary>
        /// Remembers the clicked slot and switches to the tab that matches its slot type.
        /// </summary>
        private void OnItemSlotClicked(ItemSlot it)
        {
            mTBar.CurrentSelectedItemSlot = it;
            mTBar.SelectTab(TabGroupFromSlotType(it.mType), true);
        }

        /// <summary>
        /// Switches to the slot's tab, then to the item's category, then selects the item; the tab
        /// comes first so the category is in view.
        /// </summary>
        private void OnOccupiedSlotClicked(Item item, ItemSlot slot)
        {
            mTBar.SelectTab(TabGroupFromSlotType(slot.mType));
            mTBar.SelectCategory(item.CurrentCategory);
            mTBar.SelectItem(item, slot);
        }

        /// <summary>
        /// Maps each hull slot type to a tab, one entry per slot with duplicates kept; for example,
        /// [WE, AM, WE] becomes [Weapons, Armor, Weapons].
        /// </summary>
        public void SetTabs(BaseShipController shipController)
        {
            List<TBarHelper.SLOT_TYPE> ls = shipController.GetSlotTypes();

            TBarHelper.CATEGORY_FILTERS[] tabsToSet = new TBarHelper.CATEGORY_FILTERS[ls.Count];
            for (int i = 0; i < ls.Count; ++i)
                tabsToSet[i] = TabGroupFromSlotType(ls[i]);

            mTBar.FilterTabs(tabsToSet);
        }

        /// <summary>
        /// The checks run in the order AM, SP, HI, so a restriction containing both "AM" and "SP"
        /// gives Armor; any other non-empty text gives Weapons, and null or empty gives None.
        /// </summary>
        private TBarHelper.CATEGORY_FILTERS determineTabGroup(Context c)
        {
            string equipSlotRestriction;
            c.TryGetValue("equipSlotRestriction", out equipSlotRestriction);

            if (equipSlotRestriction != string.Empty && equipSlotRestriction != null)
            {
                if (equipSlotRestriction.Contains("AM"))
                    return TBarHelper.CATEGORY_FILTERS.Armor;
                else if (equipSlotRestriction.Contains("SP"))
                    return TBarHelper.CATEGORY_FILTERS.Special;
                else if (equipSlotRestriction.Contains("HI"))
                    return TBarHelper.CATEGORY_FILTERS.Shields;
                else
                    return TBarHelper.CATEGORY_FILTERS.Weapons;
            }

            return TBarHelper.CATEGORY_FILTERS.None;
        }

        /// <summary>
        /// WE and any unlisted slot type both map to Weapons.
        /// </summary>
        private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
        {
            switch (type)
            {
                case TBarHelper.SLOT_TYPE.AM:
                    return TBarHelper.CATEGORY_FILTERS.Armor;
                case TBarHelper.SLOT_TYPE.HI:
                    return TBarHelper.CATEGORY_FILTERS.Shields;
                case TBarHelper.SLOT_TYPE.SP:
                    return TBarHelper.CATEGORY_FILTERS.Special;
                case TBarHelper.SLOT_TYPE.WE:
                default:
                    return TBarHelper.CATEGORY_FILTERS.Weapons;
            }
        }


        /// <summary>
        /// obj is the loaded asset and ship is the hull passed to Load; the assert checks obj, not
        /// the GameObject cast.
        /// </summary>
        private void OnHullLoaded(object obj, BaseShipController ship)
        {
            GameObject prefab = obj as GameObject;
            DebugUtils.Assert(obj != null);
            mTBar.AddSlotGroup(ship, prefab, false);
        }

        /// <summary>
        /// In refit mode, or whenever a return fleet is set, the dialog hands over to the repair
        /// yard at that fleet instead of calling Close.
        /// </summary>
        public void CickCloseButton()
        {
            if (mRefit == true || string.IsNullOrEmpty(mReturnFleetId) == false)
            {
                ((BaseView)Singleton<RootView>.Inst.CurrentView).SpawnRepairYardAtFleet(mReturnFleetId, this);
            }
            else
            {
                Close();
            }
        }
    }
}
