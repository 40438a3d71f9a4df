/*
 * A switch group for one blueprint category that filters which blueprints are visible by loot
 * version, discovery and completion, and reports whether any remain visible.
 */
using Game.UIControllers.Common.ContextSwitch;
using Game.Entity;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
	public class BlueprintGroup : SwitchGroup
	{
		protected override void Start()
		{
			base.Start();
			// Asks the NGUI table to lay itself out on its next update.
			mLayoutTable.repositionNow = true;
		}
		
		public bool ShowAllBlueprints( bool show )
		{
			int availableBPs = 0;
		    int version =  Singleton<RootView>.Inst.BaseControl.GameFeatures.GetVersion("loot") ;
			if(mSwitches != null && mSwitches.Length > 0)
			{
				for( int i = 0; i < mSwitches.Length; i++)
				{
					Blueprint bp = mSwitches[i] as Blueprint;
					// A blueprint is shown when its LootVersion is at most the active "loot"
					// feature version or it is already discovered; when show is false, it must
					// also be discovered and unfinished. For example, with version 3 and show
					// false, a discovered, unfinished blueprint with LootVersion 2 is shown and
					// counted, while an undiscovered one with LootVersion 5 is hidden.
					if(bp.LootVersion <= version || bp.BlueprintDiscovered)
					{
						if(!show && (!bp.BlueprintDiscovered || bp.BlueprintFinished))
						{
							if(bp.gameObject.activeSelf)
								bp.gameObject.SetActive( false );
							continue;
						}
						bp.gameObject.SetActive( true );
						availableBPs ++;
					}
					else
					{
						if(bp.gameObject.activeSelf)
							bp.gameObject.SetActive( false );				
					}
				}
				
			}
			mLayoutTable.repositionNow = true;
			mScrollView.ResetPosition();
			
			// Returns true when at least one blueprint ended up visible; a null or empty switch
			// array gives false.
			if(availableBPs == 0)
			{
				return false;
			}
			return true;
		}
	}
}
