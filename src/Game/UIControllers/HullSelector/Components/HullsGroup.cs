/*
 * Holds the Hull switches of one category: it gives each switch the shared details panel and the
 * category id, relayouts the table on every add, and tags each hull's selection object with its
 * sorted position. ShowInFleet sets each hull's visibility from its availability, fleet and refit
 * state, and reports whether the group has anything to show.
 */
using UnityEngine;
using System;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.Common.ContextSwitch;
using Game.Controllers.Base;
using Game.UIControllers.FleetManagerDialogV2.Components;

namespace Game.UIControllers.HullSelector.Components
{
	/// <summary>
	/// Hulls group.
	/// </summary>
	public class HullGroup : SwitchGroup
	{
		#region Inspector
		public ShipDetailsPanel mShipDetails;
		
		#endregion
		
		/// <summary>
		/// A group without a category initialises its switches with an empty category id.
		/// </summary>
		protected override global::Game.UIControllers.Common.ContextSwitch.ContextSwitch SetUpSwitch(global::Game.UIControllers.Common.ContextSwitch.ContextSwitch s, BaseObjectController controller)
		{
			(s as Hull).mShipDetails = mShipDetails;
			if(mCategory != null)
			{
				s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
			}
			else
			{
				s.Init(controller, mDetailsPanelPath, string.Empty);
			}
			s.Scroller.scrollView = mScrollView;
			return s;
		}

		public override global::Game.UIControllers.Common.ContextSwitch.ContextSwitch AddSwitch (BaseObjectController controllers)
		{
			global::Game.UIControllers.Common.ContextSwitch.ContextSwitch s = base.AddSwitch (controllers);
			if(mLayoutTable != null)
			{
				mLayoutTable.repositionNow = true;
			}
			return s;
		}
		
		public override void AllSwitchesAdded()
		{
			base.AllSwitchesAdded();
		}

		/// <summary>
		/// After sorting, each hull's selection object gets its index among the table's children as
		/// a script id.
		/// </summary>
		protected override void OnSortComplete()
		{
			base.OnSortComplete();
			if(mSwitches != null && mSwitches.Length > 0)
			{
				var list = mLayoutTable.children;
				foreach(var s in mSwitches)
				{
					var hull = s as Hull;
					if(hull != null && hull.Selected != null)
					{
						int idx = list.IndexOf(hull.transform);
						if(idx >= 0)
						{
							hull.Selected.gameObject.SetScriptId(idx.ToString());
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Unavailable hulls are hidden. Hulls in a fleet and not refitting follow show, and every
		/// other available hull is shown. With three available in-fleet hulls, show false gives
		/// renderedInFleet 3, which equals the length, so the result is false. Show true makes
		/// renderedNotInFleet 3, so the result is true.
		/// </summary>
		public bool ShowInFleet(bool show, bool refitScrapConfirm)
		{
			int renderedInFleet = 0;
			int renderedNotInFleet = 0;
			if(mSwitches != null && mSwitches.Length > 0)
			{
				for(int i = 0; i < mSwitches.Length; i++)
				{
					Hull hull = mSwitches[i] as Hull;
					if(!hull.HullAvailiable(refitScrapConfirm))
					{
						if(hull.gameObject.activeSelf == true)
						{
							hull.gameObject.SetActive(false);
						}
					}
					else
					{
						if(hull.Infleet() && (!hull.Refitting))
						{
							hull.gameObject.SetActive(show);
							renderedInFleet++;
							if(show)
								renderedNotInFleet++;
						}
						else
						{
							// Turning the object off and then on makes Unity run its disable and
							// enable callbacks even if it was already active.
							hull.gameObject.SetActive(false);
							hull.gameObject.SetActive(true);
							renderedNotInFleet++;
						}
					}
				}
			}
			mLayoutTable.repositionNow = true;
			mScrollView.ResetPosition();
			// Unavailable hulls add to neither counter, so this test only holds when every hull is
			// available and in a fleet; the zero check covers the other empty cases.
			if(!show && mSwitches != null && mSwitches.Length == renderedInFleet)
			{
				return false;
			}
			if(renderedNotInFleet == 0)
			{
				return false;
			}
			return true;
		}
	}
}
