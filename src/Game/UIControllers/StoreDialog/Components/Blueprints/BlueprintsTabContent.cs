/*
 * Builds an accordion-list view of blueprints grouped by loot table, plus an "event" group, and
 * keeps the list items in step with BlueprintController events. Start collects the existing
 * controllers before building categories, because AddBlueprint binds each item to a controller
 * found in that list. NewBlueprint attaches controllers that appear later. BlueprintDataChanged
 * refreshes an item's bound context when its piece count changes. OnDestroy removes the
 * subscriptions made here.
 */
using System.Collections.Generic;
using UnityEngine;

using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.AccordionList;
using Game.Controllers.Base;
using Game.Entity;

using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
	public class BlueprintsTabContent : TabContent
	{
		public GameObject mCategoryPrefab;
		public UITable mCategoryTable;
		public BlueprintAccordionListManager mListManager;

		/// <summary>
		/// The next category id, which steps by 10 per added group: loot tables get 10, 20, 30 and
		/// so on, and an event group takes the next multiple.
		/// </summary>
		private int mCategoryCounter = 10;
		private List<BlueprintController> mBlueprintControllers;
		
		void Start()
		{
			// This handler is subscribed to a static event, so OnDestroy must unsubscribe or the
			// destroyed component would keep receiving calls.
			BlueprintController.OnNewBlueprint += NewBlueprint;
			
			mBlueprintControllers = new List<BlueprintController>();
            List<BlueprintController> allControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>();
            foreach (var controller in allControllers)
            {
            	controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
		    	mBlueprintControllers.Add( controller );
            }       
            // Places the list above the existing NGUI widget depths under this object.
            mListManager.NetDepth = NGUITools.CalculateNextDepth(gameObject);
            
            Context loot = Context.Root.Get("lootTables");
            foreach (var lootCat in loot.Keys)
            {
                AddNewCategory(mCategoryCounter, (string)lootCat);
                Context temp = loot.Get(lootCat);
                foreach (var lootitem in temp.Keys)
                {
                	// Each item key is bound to the context path "objects.<item>" and is also the
                	// name used to find its controller. A missing controller is passed on as null.
                	AddBlueprint(mCategoryCounter, StringUtil.EmptyStringBuilder.Append("objects.").Append((string)lootitem).ToString(), (string)lootitem );
                }
                // The table is flagged for repositioning after each group so the NGUI layout picks
                // up the new items.
                mCategoryTable.repositionNow = true;
                mCategoryCounter += 10;
            }
            
            //Find event blueprints now
            bool newEvent = false;
			string[] bps = Singleton<RootView>.Inst.EventBlueprints();
			if(bps != null)
			{
				foreach(var bp in bps)
				{
					Context objects = Context.Root.Get("objects." + bp);
					int temp;
					// Event blueprints are listed only when the object's "cur" count is above
					// zero.
					objects.TryGetValue("cur", out temp );
					if(temp >0)
					{

						// The event group is created on the first qualifying blueprint, so no
						// empty group is added when none qualify.
						if(!newEvent)
						{
							AddNewCategory(mCategoryCounter, "event");
							newEvent = true;
						}
						AddBlueprint(mCategoryCounter, "objects." + bp, (string)bp);
					}
				}

				// The counter advances only when an event group was actually created.
				if(newEvent)
				{
					mCategoryTable.repositionNow = true;
	                mCategoryCounter += 10;
				}
			}

			StoreDialogController dialog = mDialogController as StoreDialogController;
			// OpenBlueprintId may name a controller object or a blueprint key. If a
			// BlueprintController is found under it, its TypeId becomes the default key; otherwise
			// the id is used as given. Either way the list selects that default.
			if(!string.IsNullOrEmpty(dialog.OpenBlueprintId))
			{
				var controller = Singleton<RootView>.Inst.BaseControl.FindObj(dialog.OpenBlueprintId) as BlueprintController;
				if(controller != null)
				{
					mListManager.DefaultKey = controller.TypeId;
					mListManager.SelectDefault = true;
				}
				else
				{
					mListManager.DefaultKey = dialog.OpenBlueprintId;
					mListManager.SelectDefault = true;
				}
			}
			
		
		}
		
		void OnDestroy()
		{
			BlueprintController.OnNewBlueprint -= NewBlueprint;
			if(mBlueprintControllers != null)
			{
				foreach(var controller in mBlueprintControllers)
				{
			    	controller.OnNumberOfPiecesChanged -= BlueprintDataChanged;
				}
			}   
		}
		
		private void NewBlueprint(string blueprint)
		{
			AccordionListItem item = mListManager.GetItemByName( blueprint );
			if(item != null)
			{
            	List<BlueprintController> allControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>();
            	foreach (var controller in allControllers)
            	{
            		// The Contains check skips controllers already tracked, so handlers are not
            		// attached twice. A match enables the item's button and binds the new
            		// controller to it.
            		if(!mBlueprintControllers.Contains( controller ) && blueprint == controller.TypeId )
            		{
            			item.mMenuItemButton.ButtonEnabled = true;
            			(item as BlueprintAccordionListItem).Controller = controller;
            			controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
            			mBlueprintControllers.Add( controller );
            		}
            	}       
			}
		}
		
		private void BlueprintDataChanged(string blueprint, int curCount)
		{			
			AccordionListItem item = mListManager.GetItemByName( blueprint );
			// Items without a bound context path are ignored.
			if(item != null && item.mContextPath != null)
			{
				item.mContextPath.RefreshContext();
			}
		}
		
		/// <summary>
		/// Returns the first tracked controller with that TypeId, or null. Only controllers
		/// captured in Start or added by NewBlueprint are searched.
		/// </summary>
		private BlueprintController FindBlueprintController(string id)
        {

            for (int i = 0; i < mBlueprintControllers.Count ; i++)
            {
                var blueprintController = mBlueprintControllers[i];
                if (blueprintController.TypeId == id)
                {
                    return blueprintController;
                }
            }
            return null;
        }
		private void AddNewCategory(int category, string name)
		{
			mListManager.AddCategory(category, string.Empty, name);
		}
		
		private void AddBlueprint(int category, string context, string name)
		{
			BlueprintController controller = FindBlueprintController(name);
			mListManager.AddBlueprint(category, context, name, controller);
		}
	}
}
