/*
 * Wraps a collapsible group of hull entries and remembers its collapsed state for the session
 * under a key built from the category id. DataLoadComplete restores that state and Collapse saves
 * it after each change. Fleet filtering and the ship details panel are handed on to the group,
 * which must be a HullGroup.
 */
using System;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.ClientSettings;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.UIControllers.Common.ContextSwitch;


namespace Game.UIControllers.HullSelector.Components
{
	public class HullCategory : SwitchCategory
	{
		private string mConfigid;

		public override void Init(string id, string label, ContextPathComponent details)
		{
			base.Init(id, label, details);
			// The key is the id lowercased with spaces turned to underscores, e.g. "Battle Ships"
			// gives "battle_ships".
			mConfigid = id.ToLower().Replace(' ', '_');
		}

		public void SetConfigState(bool state)
		{
			Singleton<ClientSettingsManager>.Inst.SetSessionBool(mConfigid, state);
		}

		public void InitConfigState()
		{
			bool collapsed;
			// Only a stored true acts, and only on a category not yet collapsed, so a stored false
			// never expands one.
			if(Singleton<ClientSettingsManager>.Inst.TryGetSessionBool(mConfigid, out collapsed) && collapsed)
			{
				if(collapsed != mCollapsed)
				{
					Collapse();
				}
			}
		}


		public ShipDetailsPanel ShipDetails
		{
			set
			{
				(mSwitchGroup as HullGroup).mShipDetails = value;
			}
		}

		/// <summary>
		/// The background stretch is turned back on after the group changes so that it can resize
		/// to the hulls now shown.
		/// </summary>
		public bool ShowInFleet(bool show, bool refitScrapConfirm)
		{
			bool result =  (mSwitchGroup as HullGroup).ShowInFleet(show, refitScrapConfirm);

			if(mCollapseable && mSwitchGroup.BackgroundWidgetStretch != null)
			{
				mSwitchGroup.BackgroundWidgetStretch.enabled = true;
			}

			return result;
		}

		public void InitTweenHeight()
		{
			// Categories that cannot collapse need no tween height, so nothing happens for them.
			if(mCollapseable)
			{
				mSwitchGroup.AllSwitchesAdded();
				mSwitchGroup.BackgroundWidgetStretch.UpdateNow();
				SetTweenData();
			}
		}

		public override void Collapse()
		{
			// Saves mCollapsed as it stands after the base class has toggled it.
			base.Collapse();
			SetConfigState(mCollapsed);
		}

		public override void DataLoadComplete ()
		{
			base.DataLoadComplete ();
			InitConfigState();
		}
	}
}
