/*
 * Fleet manager dialog that adds fleets to the TBar as slot groups and available ships as items
 * grouped by category. Start collects fleets and ships from the base controller and leaves out the
 * hull being refitted when the ship factory is in "conship". It also subscribes to ship disposal,
 * factory state changes and the static occupied-slot click. Update later scrolls to a requested
 * start fleet, RefitComplete puts a refitted ship back, and OnShipDisposed and StartRefitting
 * remove items.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialog
{
	public class FleetManagerController:DialogController
	{
		[SerializeField] public TBarController mTBar;
		#region Private Fields

		private Controllers.BaseController mController;

		private List<BaseFleetController> mFleets;
		private bool mInitialised;


		#endregion
		
		#region Private Properties
		/// <summary>
		/// A non-empty StartFleetId sets mSetFleet, which makes Start skip the default selection
		/// and lets Update scroll to that fleet. An empty value leaves the flag unchanged.
		/// </summary>
		private string mStartFleetId = string.Empty;
		private bool mSetFleet;
		private bool mSet;
		private ModuleController mShipFactoryCont;
		private string mEditingHullIdOnOpen;
		public string StartFleetId
		{
			set
			{
				mStartFleetId = value;
				if(!string.IsNullOrEmpty(value))
				{
					mSetFleet = true;
				}
			}

		}
		public string EditingHullIdOnOpen
		{
			get{return mEditingHullIdOnOpen;}
		}
		#endregion
		
		public Controllers.BaseController Controller
		{
			get
			{
				return mController;
			}

		}

		/// <summary>
		/// Update counts frames here after initialisation. With mWait at 0 and 1 it only
		/// increments; on the third frame it selects the start fleet, or the default group if no
		/// slot group has that id. mSet keeps this to a single time.
		/// </summary>
		int mWait;
		void Update()
		{
			if (mSetFleet)
			{
				if (mInitialised && !mSet && mWait >= 2)
				{
					SlotGroup slot = mTBar.GetSlotGroupByControllerId(mStartFleetId);
					if (slot != null)
					{
						mTBar.ScrollToSlotGroup(slot.transform);
					}
					else
					{
						mTBar.SelectDefaultSlotGroup();
					}
					mSet = true;
				}
				else if (mInitialised && !mSet && mWait < 2)
				{
					mWait++;
				}
			}
		}

		#region MonoBehaviours
		
		private void Start()
		{
			mController = Singleton<RootView>.Inst.BaseControl;
		
			mFleets = new List<BaseFleetController>();
			if(mTBar != null)
			{
				mTBar.Init(this);
				mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
				mEditingHullIdOnOpen = string.Empty;
				//this controller is created when the shipfactory enters the conship state for refitting so only available in that state
				if(mShipFactoryCont.GetCurrentStateTag() == "conship")
				{
					//refitting, need the first id to show the fleet manager on a safe fleet
					foreach(EditHullController editController in Controller.FindAllObjectsOf<EditHullController>())
					{
						// The edited hull id is the last dot segment of "_inherits", so "a.b.c"
						// gives "c". When there are several edit controllers, the last one wins.
						string p = editController.CurrentContext.GetRawValue("_inherits").ToString();
						string[] split = p.Split('.');
						mEditingHullIdOnOpen = split[split.Length - 1];	
					}
				}
				
				foreach(BaseFleetController bodc in Controller.FindAllObjectsOf<BaseFleetController>())
				{
					mFleets.Add(bodc);	
				}
				
				mTBar.addSlotGroups(mFleets.ToArray(), true);
			
			
				#region shipfactorycontroller notif listeners
				
				RegisterShipFactory();
				
				#endregion
			
				#region SHIP CATEGORIES
				
				//uses the "type.name" to allocate the ships to categories
				foreach(BaseShipController bsc in Controller.FindAllObjectsOf<BaseShipController>())
				{
					if(bsc.IsAvailableShip)
					{
						// Every available ship is listed, except the hull being refitted when one
						// was found.
						if(string.IsNullOrEmpty(mEditingHullIdOnOpen) || !string.IsNullOrEmpty(mEditingHullIdOnOpen) && bsc.Id != mEditingHullIdOnOpen)
						{
							
							string cat;
							bsc.CurrentContext.TryGetValue("type.name", out cat);
							
							//resolve any IF:
							cat = bsc.CurrentContext.Process(cat);
							
							if(mTBar.HasCategory(cat))
							{
								mTBar.AddItemContextToCategory(cat, bsc);
							}
							else
							{
								GenericCategory gc = new GenericCategory();
								gc.Init(cat, bsc.FullContextStr);
								mTBar.AddCategory(cat, gc);
								mTBar.AddItemContextToCategory(cat, bsc);
							}
						}
					}
					// Disposal is watched for every ship, available or not, which matches the
					// unsubscribe loop in OnDestroy.
					bsc.OnDisposing += OnShipDisposed;
				}

				#endregion
	
				if (!mSetFleet)
				{
					mTBar.SelectDefaultSlotGroup();
				}
			}
			// by default dismissable
			mInitialised = true;
			IsDismissable = true;
			// The event is static on TBarController, so it must be removed in OnDestroy or it
			// would keep calling this dialog after it is gone.
			TBarController.OnOccupiedSlotClicked += OnOccupiedSlotClicked;
		}

		private void OnOccupiedSlotClicked (Item item, ItemSlot slot)
		{
			BaseShipController ship = item.Controller as BaseShipController;
			// The ship's hull category picks the tab, then the item's own category is selected,
			// and the item is selected last. The clicked item's controller must be a
			// BaseShipController.
			mTBar.SelectTab( DetermineTabGroup(ship.HullCategory.ToString()), false);
			mTBar.SelectCategory(item.CurrentCategory, false);
			mTBar.SelectItem(item, slot);
		}
		
		//legacy block tied to TBar
		private TBarHelper.CATEGORY_FILTERS DetermineTabGroup(string s)
		{
			switch (s)
			{
				case "Corvette":
					return TBarHelper.CATEGORY_FILTERS.Corvette;

				case "Frigate":
					return TBarHelper.CATEGORY_FILTERS.Frigate;
				case "Cruiser":
					return TBarHelper.CATEGORY_FILTERS.Cruiser;
				case "Destroyer":
					return TBarHelper.CATEGORY_FILTERS.Destroyer;

				case "Battleship":
					return TBarHelper.CATEGORY_FILTERS.Battleship;
				case "Carrier":
					// Carrier shares the Battleship tab; any unlisted category gets None.
					return TBarHelper.CATEGORY_FILTERS.Battleship;
				case "Artillery":
					return TBarHelper.CATEGORY_FILTERS.Artillery;
				default:
					return TBarHelper.CATEGORY_FILTERS.None;
			}
		}

		#region shipfactory listeners
		void RegisterShipFactory()
		{
			if (mShipFactoryCont == null)
			{
				mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
			}
			
			//update shpis if init refitting state
			mShipFactoryCont.OnContextMenuStateChange += OnShipFactoryStateChange;
		}
		
		/// <summary>
		/// Only the switch into "conship" is acted on; other state changes are ignored.
		/// </summary>
		void OnShipFactoryStateChange()
		{
			if (mShipFactoryCont.GetCurrentStateTag() == "conship")
			{
				StartRefitting();
			}
		}
		
		void StartRefitting()
		{	
			string edithullId = string.Empty;
			//need to know what ship to remove form the TBar
			foreach(EditHullController editController in Controller.FindAllObjectsOf<EditHullController>())
			{
				string p = editController.CurrentContext.GetRawValue("_inherits").ToString();
				string[] split = p.Split('.');
				edithullId = split[split.Length - 1];
			}
			// The edited hull's item is looked up by the context path "instances.base." plus its
			// id and disposed when present. With no edit controller, nothing is removed.
			if(!string.IsNullOrEmpty(edithullId))
			{
				//tbar code
				Item item = mTBar.GetItemByContext("instances.base." + edithullId);
				if(item != null)
				{
					item.Dispose();
				}
			}
		}
		#endregion
		protected override void OnDestroy()
		{
			
			#region Listeners
			foreach(BaseShipController bsc in Controller.FindAllObjectsOf<BaseShipController>())
			{
				bsc.OnDisposing -= OnShipDisposed;
			}
			if(mShipFactoryCont != null)
			{
				mShipFactoryCont.OnContextMenuStateChange -= OnShipFactoryStateChange;
			}
			TBarController.OnOccupiedSlotClicked -= OnOccupiedSlotClicked;
			#endregion
		}
		
		/// <summary>
		/// The ship (hull) is finished being refitted - adds it back into the TBar under its hull category
		/// </summary>
		/// <param name='Id'>
		/// Id of the BaseShipController
		/// </param>
		public void RefitComplete(string Id)
		{
			BaseShipController bsc = Controller.FindObj<BaseShipController>(Id);
			
			// A ship already listed under its hull category is not added again, and unknown ids
			// are ignored.
			if(bsc != null && (!mTBar.CheckItemContextExists(bsc.HullCategory.ToString(), bsc )))
			{
				if(mTBar.HasCategory(bsc.HullCategory.ToString()))
				{
					mTBar.AddItemContextToCategory(bsc.HullCategory.ToString(), bsc);
					
				}
				else
				{
					GenericCategory gc = new GenericCategory();
					// Unlike in Start, a new category here is named by HullCategory and
					// initialised without a context path.
					gc.Init(bsc.HullCategory.ToString());
					mTBar.AddCategory(bsc.HullCategory.ToString(), gc);
					mTBar.AddItemContextToCategory(bsc.HullCategory.ToString(), bsc);
				}
				// The visible list is refreshed only when the ship's category is the one on
				// screen. If no category is selected, this one is selected.
				if(mTBar.CurrectCategory() == bsc.HullCategory.ToString())
				{
					mTBar.RefreshSelectedCategoryItemList();
				}
				if(string.IsNullOrEmpty(mTBar.CurrectCategory()))
				{
					mTBar.SelectCategory(bsc.HullCategory.ToString(), true);
				}
			}
		}
		
		/// <summary>
		/// When ship are destroyed remove them from the TBar (they are still remained under IconScroller as it also extends UIGrid)
		/// </summary>
		/// <param name='obj'>
		/// Obj.
		/// </param>
		private void OnShipDisposed(ObjectController obj)
		{
			// The handler unsubscribes first so it runs at most once per ship, then drops the ship
			// from the TBar under its hull category.
			obj.OnDisposing -= OnShipDisposed;
			BaseShipController bsc = obj as BaseShipController;
			mTBar.OnControllerDisposed(bsc, bsc.HullCategory.ToString());

		}

		#endregion
	}
}
