/*
 * Drives one item in the research dialog's item list. On init it takes its id from the second
 * dot-separated segment of its context path and its category from that id minus the last three
 * characters. It then reads the buildable flag ("cb") and the researched flag ("cur"). Items that
 * are not buildable and not in a slot are either coloured as researched or disabled.
 */
using UnityEngine;
using System;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Profile;

using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.ResearchDialog.Components{
	public class ResearchItem : TBar.Components.Item{
		public Color mResearched;
		
		private string mId;
		
		public override void Init(string item, ItemScrollerManager manager, bool bItem){
			base.Init(item, manager, bItem);
			InitResearchItem(item);
		}
		
		public override void Init(string item, ItemScrollerManager manager, TBar.Components.ItemSlot fromSlot){
			base.Init(item, manager, fromSlot);
			InitResearchItem(item);
		}
		
		
		private void InitResearchItem(string itemContext)
		{	
			// The path needs at least two segments and an id of at least three characters, or
			// these lines throw. For example, "a.bcd123" gives the id "bcd123" and the category
			// "bcd".
			string[] split = itemContext.Split ('.');
			mId = split [1];
			CurrentCategory = mId.Substring(0, mId.Length - 3);
			
			Context item = Context.Root.Get(itemContext);
			int canBuild;
			int researched = 0;
			item.TryGetValue("cb", out canBuild);
			item.TryGetValue("cur", out researched);
				
			// Items sitting in a slot, or buildable ones (cb == 1), keep their base state.
			if(canBuild != 1 && mSlot == null)
			{
				if(researched == 1)
				{
					SetResearched();
				}
				else
				{
					SetEnabled(false);
				}
			}
		}
		
		public override void UpdateState(bool forceState)
		{
			Context item = Context.Root.Get(mContextPath.Path);
			int canBuild;
			int researched = 0;
			item.TryGetValue("cb", out canBuild);
			item.TryGetValue("cur", out researched);
				
			// forceState bypasses both checks and always marks the item researched.
			if((canBuild != 1 && mSlot == null) || forceState)
			{
				if(researched == 1 || forceState)
				{
					SetResearched();
				}
				else
				{
					SetEnabled(false);
				}
			}
		}
		
		public void SetResearching(bool res)
		{
			// A researching item is not enabled, and clearing the flag enables it again.
			mEnabled = !res;
		}
		
		private void SetResearched()
		{
			mEnabled = false;
			SetColour(mResearched);
			SetLabelColour(mResearched);
		}
	}
}
