using System;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Item = Game.UIControllers.TBar.Components.Item;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class ShipItem:Item
	{
		#region public fields
		//Fleet Health
		[SerializeField] public GameObject mHealthBar;
		[SerializeField] public GameObject mFleetLabel;
		[SerializeField] public ContextConditionalStringComponent mFleetBind;

		#endregion
		
		#region private fields
		private BaseShipController mShipController;
		#endregion
		
		#region mono behaviours
			
			protected override void OnDestroy()
			{
				
				if(mShipController != null)
				{
					#region notif listeners
					// A newly built Action still unsubscribes, because delegate equality compares
					// target and method. Without this, the controller would keep calling into a
					// destroyed item.
					mShipController.OnSetInFleet -= new Action<bool>(SetEnabled);
					#endregion
					#region disposing listeners
					mShipController.OnDisposing -= HandleOnDisposing;
					#endregion
				}
				base.OnDestroy();
			}
		#endregion
		
		#region public methods
		
		/// <summary>
		/// Inits the Item
		/// </summary>
		/// <param name='item'>
		/// Item to init Context info from
		/// </param>			
		public override void Init (BaseObjectController item, ItemScrollerManager manager, bool bItem)
		{
			
			base.Init(item, manager, bItem);
			InitShipController(item);
			
		}
		
		/// <summary>
		/// A second init method for when the ship is equipped already from the HullSelector
		/// </summary>
		/// <param name='item'>
		/// Item.
		/// </param>
		/// <param name='fromSlot'>
		/// From slot.
		/// </param>
		public override void Init (BaseObjectController item, ItemScrollerManager manager, ItemSlot fromSlot)
		{
			base.Init(item, manager, fromSlot);
			InitShipController(item);
		}
		
		/// <summary>
		/// This just sets the controllers and listeners because if this item is a item that we can double click to equip in the shipbuilders
		/// it won't show the Fleet Health bar or update any listeners
		/// </summary>
		/// <param name='item'>
		/// Item.
		/// </param>
		private void InitShipController(BaseObjectController item)
		{
			// Base items hide the health bar and all other items show it.
			if(mBaseItem && mHealthBar != null)
			{
				mHealthBar.SetActive(false);
			}
			else if(mHealthBar != null)
			{
				mHealthBar.SetActive(true);
			}
				// Items created from a slot also hide the fleet label.
				if(mSlot != null && mFleetLabel != null)
				{
					mFleetLabel.SetActive(false);
				}
				// If the item is not a ship, mShipController stays null, so no listeners are added
				// and CurrentCategory keeps the value from base.Init.
				mShipController = item as BaseShipController;
	
				
				if(mShipController != null)
				{
					//Track Categories
					string generic;
					mShipController.CurrentContext.TryGetValue("type.name", out generic);
					#region Notif Listeners
					//get Events when the ship is/isn't in a fleet (ship is auto slotted)
					mShipController.OnSetInFleet += new Action<bool>(SetEnabled);
					#endregion
					#region Disposing listeners
					mShipController.OnDisposing += HandleOnDisposing;
					#endregion
					
					#region category names
					//When we init, np the _CurrentCategory should be set to type.type (is the same for most - maybe not all the ships)
					//set it to type.name as that is what is used when we do GetItem()
					CurrentCategory = mShipController.CurrentContext.Process(generic);
					#endregion
					// The initial state is the inverse of fleet membership, so a ship already in a
					// fleet starts greyed out.
					SetEnabled(!mShipController.IsInFleet);
				}
		}
		
		private void ReloadFleetId()
		{
			mFleetBind.RefreshContext();
		}
		
		
		void HandleOnDisposing (ObjectController obj)
		{
			
			// Disposing the ship controller takes this list item down with it.
			Dispose();
		}
		
		public override void SetEnabled(bool enabled)
		{
			ReloadFleetId();
			// The fleet label refreshes for every item, but only base items change colour and
			// enabled state.
			if(mBaseItem)
			{
				mEnabled = enabled;
				
				if(mEnabled)
				{
					SetColour(mDefaultColor);
					SetLabelColour(mDefaultLabelColor);
				}
				else
				{
					SetColour(mDisabledItemColor);
					SetLabelColour(mDisabledLabelColor);
				}
			}
		}
		
		
		
		/// <summary>
		/// Unlike SetEnabled, this applies the colours whether or not mBaseItem is set. With forced
		/// false it does nothing.
		/// </summary>
		public void setEnabled(bool enabled, bool forced)
		{
			if(forced)
			{
				mEnabled = enabled;
				
				if(mEnabled)
				{
					SetColour(mDefaultColor);
					SetLabelColour(mDefaultLabelColor);
				}
				else
				{
					SetColour(mDisabledItemColor);
					SetLabelColour(mDisabledLabelColor);
				}
			}
		}
		#endregion
	}
			
	#region private methods
	#endregion
}
