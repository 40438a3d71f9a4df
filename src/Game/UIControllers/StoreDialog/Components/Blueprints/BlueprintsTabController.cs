/*
 * Fills the store's blueprint tab through a BlueprintCategoryManager and keeps it current. Start
 * gathers all BlueprintControllers and adds one switch per loot-table entry, or only one table's
 * entries when the dialog was opened on a table. It then adds event blueprints and selects any
 * requested blueprint. Switches that have a controller are shown as discovered; the rest have
 * their select button disabled. Controller events mark switches discovered, refresh their data or
 * flag them finished. Filtering and the repositioning it needs are deferred to Update, which waits
 * one extra frame before repositioning.
 */
using System.Collections.Generic;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;

using Lib.Engine.GameData;
using Lib.Core.Utils;
using System;
using System.Text;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintsTabController : TabContent
    {
        /// <summary>
        /// Its Selected state decides the show flag passed to the filter in
        /// ToggleShowAllBlueprints.
        /// </summary>
        public MultiStateButton mCompletableBlueprintsSwitch;
        public BlueprintCategoryManager mListManager;
        public UIAnchor mContentAnchor;


        private BaseController mBaseController;
        private List<BlueprintController> mBlueprintControllers;
        private StoreDialogController mStoreDialogController;
        private bool mInitialised;
        /// <summary>
        /// Set by RepositionTable. Update then repositions once mWait has counted one frame.
        /// </summary>
        private bool mReposition = false ;
        private int mWait = 0;
        /// <summary>
        /// The loot table the tab is restricted to, taken from OpenBlueprintId. When empty, every
        /// table plus the event blueprints is listed.
        /// </summary>
        private string mSpecificLootTable;
        /// <summary>
        /// Makes the first Update after Start apply the visibility filter once.
        /// </summary>
        private bool mInitToggle = false;

        protected virtual void Start()
        {
            // The manager is given the dialog before any switch is added.
            mListManager.mDialog = mDialogController;
            mBaseController = Singleton<RootView>.Inst.BaseControl;
            BlueprintController.OnNewBlueprint += NewBlueprint;
            mBlueprintControllers = new List<BlueprintController>();
            List<BlueprintController> allControllers = mBaseController.FindAllObjectsOf<BlueprintController>();
            foreach (var controller in allControllers)
            {
                controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
                controller.OnBlueprintComplete += BlueprintComplete;
                mBlueprintControllers.Add(controller);
            }
            mStoreDialogController = mDialogController as StoreDialogController;
            if (!string.IsNullOrEmpty(mStoreDialogController.OpenBlueprintId))
            {
                // An open id containing "vegaTable" is treated as a loot table name rather than a
                // blueprint. It later restricts the tab to the entries of the table whose key
                // equals it.
                if(mStoreDialogController.OpenBlueprintId.Contains("vegaTable"))
                {
                    mSpecificLootTable = mStoreDialogController.OpenBlueprintId;    
                }
            }
            
            // This subscription is paired with the removal in OnDestroy, which reads the
            // mStoreDialogController assigned just above.
            mStoreDialogController.OnRefreshBlueprints += RefreshBlueprints;
            
			//Build the loot group baesd of the loot tables in the context
            Context loot = Context.Root.Get("lootTables");
            foreach (var lootCat in loot.Keys)
            {
                Context temp = loot.Get(lootCat);
                // The localized table description from
                // "[/s.blueprints_loot_table_description_<table>]" is used both as the category
                // key and as its label.
                string catDesc = loot.Process(StringUtil.EmptyStringBuilder.Append("[/s.blueprints_loot_table_description_").Append((string)lootCat).Append("]").ToString());
                foreach (var lootItem in temp.Keys)
                {
                    //Only add the bp if specific loot table isn't set, or if the current table is the specific one
                    if (string.IsNullOrEmpty(mSpecificLootTable) || (!string.IsNullOrEmpty(mSpecificLootTable) && mSpecificLootTable == (string)lootCat))
                    {
                    	// The controller is looked up before the switch is added. A null result
                    	// leaves the switch undiscovered with its select button disabled until
                    	// NewBlueprint supplies a controller.
                    	BlueprintController bpc = FindBlueprintController((string)lootItem);
                        string loc = StringUtil.EmptyStringBuilder.Append("objects.").Append((string)lootItem).ToString();
                        mListManager.AddSwitch(catDesc, loc, catDesc);
                        Blueprint bp = mListManager.GetSwitch(catDesc, loc) as Blueprint;
                        if(bp != null)
                        {
                            int tempMinVersion;
                            // An optional "<item>.minVersion" value in the loot table sets the
                            // loot version the blueprint needs; without it, LootVersion keeps
                            // whatever the switch already holds.
                            if (temp.TryGetValue((string)lootItem + ".minVersion", out tempMinVersion))
                            {
                                bp.LootVersion = tempMinVersion;
                            }
                            
                            Context item = Context.Root.Get(loc);
                            int itemCount;
                            // A positive "cur" count on the object marks the blueprint finished,
                            // and BlueprintGroup's filter reads that flag.
                            if (item.TryGetValue("cur", out itemCount) && itemCount > 0 )
                            {
                                bp.BlueprintFinished = true;                                
                            }

                            if(bpc != null)
                            {
                                bp.Controller = bpc as global::Game.Controllers.Base.BaseObjectController;
                                bp.SwitchButton.SetActive(true);
                                bp.Undiscovered.SetActive(false);
                                bp.BlueprintDiscovered = true;
                            }
                            else
                                bp.Selected.ButtonEnabled = false;
						}
                    }
                }
            }
            
            //Add event based blueprints if it's not a specific loot table 
            if (string.IsNullOrEmpty(mSpecificLootTable))
            {
            	bool newEvent = false;
                //Find event blueprints now
                string[] bps = Singleton<RootView>.Inst.EventBlueprints();
                if (bps != null)
                {
                    foreach (var bp in bps)
                    {
                    	string loc = StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString();
                        Context objects = Context.Root.Get(loc);
                        int temp;
                        objects.TryGetValue("cur", out temp);
                        // Only event blueprints with a positive "cur" count are listed, and they
                        // are always marked finished. They go into the "Event" category with the
                        // label "[/s.event]".
                        if (temp > 0)
                        {
                            if (!newEvent)
                            {
                                newEvent = true;
                            }
                        	BlueprintController bpc = FindBlueprintController(bp);
                        	mListManager.AddSwitch("Event", loc, "[/s.event]");
                        	Blueprint newbp = mListManager.GetSwitch("Event", loc) as Blueprint;
                        	newbp.BlueprintFinished = true;
                        	if(bpc != null)
                        	{
                        	    newbp.Controller = bpc as global::Game.Controllers.Base.BaseObjectController;
                        	    newbp.SwitchButton.SetActive(true);
                        	    newbp.Undiscovered.SetActive(false);
                        	    newbp.BlueprintDiscovered = true;
                        	}
                        	else
                        	{
                        		newbp.Selected.ButtonEnabled = false;
                        	}
                        }
                    }
                }
                
                // The Event category exists only if some event blueprint qualified. Its layout
                // table is set to sort ascending.
                if(mListManager.GetCategory("Event") != null)
				{
					mListManager.GetCategory("Event").mSwitchGroup.LayoutTable.sortAscending = true;
				}
            }
            
            // Finalises every category's switch group; this runs after all switches are added and
            // before selection.
            mListManager.InitSwitches();
            if (!string.IsNullOrEmpty(mStoreDialogController.OpenBlueprintId))
            {
				// The shared builder is cleared and "objects." is stripped so the id can be
				// matched against controller TypeIds; for example, "objects.bpX" becomes "bpX".
				// The selection itself still uses the full id.
				StringBuilder sb= StringUtil.EmptyStringBuilder;
                sb.Length = 0;
                sb.Append(mStoreDialogController.OpenBlueprintId);
                sb.Replace("objects.",string.Empty);
                var controller = FindBlueprintController(sb.ToString());
                // A blueprint is selected only when it has a known controller.
                if (controller != null)
                {
                	mListManager.SelectSwitch(mStoreDialogController.OpenBlueprintId);
                }
			}
			
            // Update acts only once mInitialised is set, and its first pass then applies the
            // filter.
            mInitialised = true;
            mInitToggle = true;
			mListManager.ExecuteReposition();
			mListManager.DataLoadComplete();
			
        }
        
        /// <summary>
        /// Frame timeline: RepositionTable sets mWait to 0, the next Update bumps it to 1, and the
        /// one after applies tween heights, repositions and resets the scroll view. When the
        /// initial toggle calls RepositionTable inside Update, that same call already counts as the
        /// waiting frame.
        /// </summary>
        protected virtual void Update()
        {
        	if(mInitialised)
			{                
				if(mInitToggle)
				{
					ToggleShowAllBlueprints();
					mInitToggle = false;
				}
			    if(mReposition)
			    {
			    	if(mWait >= 1)
			    	{
			    		mListManager.SetTweenData();
				    	mListManager.ExecuteReposition();
				    	mListManager.mScrollView.ResetPosition();
				    	mReposition = false;
			    	}
			    	else
			    		mWait++;
			    	
			    }
			}
		}

        protected virtual void OnDestroy()
        {
            BlueprintController.OnNewBlueprint -= NewBlueprint;
            // Relies on Start having run, since mStoreDialogController and mBlueprintControllers
            // are assigned there.
            mStoreDialogController.OnRefreshBlueprints -= RefreshBlueprints;
            foreach (var controller in mBlueprintControllers)
            {
                controller.OnNumberOfPiecesChanged -= BlueprintDataChanged;
                controller.OnBlueprintComplete -= BlueprintComplete;
            }
        }

		/// <summary>
		/// Restarts the wait even if a reposition is already pending, so rapid toggles lead to a
		/// single reposition.
		/// </summary>
		private void RepositionTable()
		{
			mReposition = true;
			mWait = 0;
		}

        private void RefreshBlueprints()
        {
            ToggleShowAllBlueprints();
        }

        public void ToggleShowAllBlueprints()
        {
        	// The switch state is inverted, so a selected switch passes show as false to the
        	// manager's filter. The content anchor is re-enabled and the reposition is deferred to
        	// Update.
        	mListManager.ToggleShowAllBlueprints( !mCompletableBlueprintsSwitch.Selected );
        	mContentAnchor.enabled = true;
        	RepositionTable();
        }

        private void NewBlueprint(string blueprint)
        {
            // Runs on the static new-blueprint event, and only a switch already listed for that
            // type is updated.
            Blueprint switchObject = mListManager.GetItemByName(blueprint);
            if (switchObject != null )
            {
                List<BlueprintController> allControllers = mBaseController.FindAllObjectsOf<BlueprintController>();
                foreach (var controller in allControllers)
                {
                    // An untracked controller with a matching TypeId unlocks the switch the same
                    // way Start does and is then tracked, so repeated events do not subscribe it
                    // twice.
                    if (!mBlueprintControllers.Contains(controller) && blueprint == controller.TypeId)
                    {
                        switchObject.Selected.ButtonEnabled = true;
                        switchObject.SwitchButton.SetActive(true);
                        switchObject.Undiscovered.SetActive(false);
                        switchObject.BlueprintDiscovered = true;
                        switchObject.Controller = controller as global::Game.Controllers.Base.BaseObjectController;
                        controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
                        controller.OnBlueprintComplete += BlueprintComplete;
                        mBlueprintControllers.Add(controller);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the switch's bound context so its displayed data reflects the new piece count.
        /// </summary>
        private void BlueprintDataChanged(string blueprint, int curCount)
        {
            Blueprint switchObject = mListManager.GetItemByName(blueprint);
            if (switchObject != null)
            {
            	if(switchObject.ContextPath != null)
                	switchObject.SwitchContextPath.RefreshContext();
            }
        }

        /// <summary>
        /// Only sets the flag, which the visibility filter reads on its next pass.
        /// </summary>
        private void BlueprintComplete(string blueprint)
        {
            Blueprint switchObject = mListManager.GetItemByName(blueprint);
            if (switchObject != null)
            {
                switchObject.BlueprintFinished = true;
            }
        }

        /// <summary>
        /// Searches only tracked controllers: those from Start and those added later by
        /// NewBlueprint.
        /// </summary>
        private BlueprintController FindBlueprintController(string id)
        {

            for (int i = 0; i < mBlueprintControllers.Count; i++)
            {
                var blueprintController = mBlueprintControllers[i];
                if (blueprintController.TypeId == id)
                {
                    return blueprintController;
                }
            }
            return null;
        }
    }
}
