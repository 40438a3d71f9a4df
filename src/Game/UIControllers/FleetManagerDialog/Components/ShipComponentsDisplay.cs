/*
 * Lists a ship's installed components as a grid of context-bound entries. A fixed pool of entries,
 * gathered from the children when none are assigned, is hidden and then filled in order, one entry
 * per non-empty equipment item.
 */
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;
using Game.Controllers.Interfaces;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class ShipComponentsDisplay:MonoBehaviour
	{
		#region public fields
		public ContextPathComponent[] mContextPaths;
		[SerializeField] public UIGrid mGrid;
		#endregion
		
		#region private fields
		int mCounter = 0;
		private bool mInitialised;
		#endregion
		
		#region mono behaviours
		void Awake()
		{
			Init();
		}
		#endregion
		
		private void Init()
		{
			if(!mInitialised)
			{
				// Inactive children are included because unused entries stay hidden.
				if(mContextPaths == null || mContextPaths.Length == 0)
				{
					mContextPaths = GetComponentsInChildren<ContextPathComponent>(true);
				}
				
				mInitialised = true;
			}
		}
		#region public methods
		public void InitComponents(BaseShipController ship)
		{
			if (!mInitialised)
			{
				Init();
			}
			DisableAll();
			Dictionary<string, IComponentController> components = ship.GetShipEquipment();
			foreach(KeyValuePair<string, IComponentController> kv in components)
			{
				Context context = kv.Value.CurrentContext.Get("type");
				string type;
				if(context.TryGetValue("type", out type))
				{
					if(!string.IsNullOrEmpty(type) && type != "EmptyHullComponent")
					{
						// The path is the raw "type" value without its first character, so "abc"
						// gives "bc". The pool must hold at least as many entries as there are
						// displayed components.
						string statType = ((string)kv.Value.CurrentContext.GetRawValue("type")).Substring(1);
						mContextPaths[mCounter].Path = statType;
						mContextPaths[mCounter].gameObject.SetActive(true);
						mCounter++;
					}
				}
			}
			mGrid.repositionNow = true;
		}
		
		public void DisableAll()
		{
			// Resetting the counter makes the next InitComponents fill the pool from the first
			// entry.
			mCounter = 0;
			for(int i = 0; i < mContextPaths.Length; i++)
			{
				mContextPaths[i].gameObject.SetActive(false);
			}
		}
		#endregion
	}
			
	#region private methods
	#endregion
}
