/*
 * Cost panel for building the ship from the hull being edited in the ship factory.
 * SetContext(controller) moves event registration to the new controller and then calls
 * SetContext(string). On first use, that method reads the refit flag and return fleet from the
 * parent ShipFactoryController and reveals the stats, cost and construct objects once. The
 * construct buttons call BuildShip on the edited hull. Afterwards they either spawn the repair
 * yard at the return fleet or close the dialog.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Data;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.ShipFactory.Components;

namespace Game.UIControllers.ShipFactory.Components
{
	public class ShipFactoryCostPanel : CostsPanel
	{
		public GameObject mConstructing;

		public GameObject mConstruct;

		public GameObject mCost;

		public GameObject mStats;

		public ContextConditionalEnabledComponent mConditional;

		/// <summary>
		/// Set only by SetContext(BaseObjectController). The construct and purchase handlers use
		/// it, so that overload must run before any of them.
		/// </summary>
		private EditHullController mEditHullController;

		private bool mRefit;

		private string mReturnFleetId;

		private bool mRefitSet;

		private bool mInitalised;

		private void Awake()
		{
		}

		private void Start()
		{
		}

		private void SetRefit()
		{
			// mRefitSet becomes true only when the parent is a ShipFactoryController. With any
			// other parent, SetRefit is tried again on every SetContext call.
			if (mParentDialog != null && mParentDialog is ShipFactoryController)
			{
				ShipFactoryController shipFactoryController = (ShipFactoryController)mParentDialog;
				if (shipFactoryController != null)
				{
					mRefit = shipFactoryController.Refit;
					mReturnFleetId = shipFactoryController.ReturnFleetId;
				}
				mRefitSet = true;
			}
		}

		public override void SetContext(string context)
		{
			mContextPath.Path = context;
			if (!mRefitSet)
			{
				SetRefit();
			}
			UpdateContents();
		}

		public override void SetContext(BaseObjectController controller)
		{
			// This is a direct cast: a non-null controller that is not an EditHullController
			// throws here, before the events are re-registered.
			mEditHullController = (EditHullController)controller;
			DeregisterControllerEvent();
			mCurrentController = controller;
			RegisterControllerEvents();
			if (mCurrentController != null)
			{
				SetContext(mCurrentController.FullContextStr);
			}
		}

		private void UpdateContents()
		{
			// Reveals the panel contents and enables the conditional component only the first time
			// this runs.
			if (!mInitalised)
			{
				mStats.SetActive(value: true);
				mCost.SetActive(value: true);
				mConstruct.SetActive(value: true);
				mInitalised = true;
				mConditional.enabled = true;
			}
		}

		public void OnConstructClick()
		{
			mEditHullController.BuildShip(mEditHullController.Id, instant: false);
			ConstructClose();
		}

		private void ConstructClose()
		{
			// A refit, or any non-empty return fleet, sends the player to the repair yard at that
			// fleet instead of closing the dialog.
			if (mRefit || !string.IsNullOrEmpty(mReturnFleetId))
			{
				((BaseView)Singleton<RootView>.Inst.CurrentView).SpawnRepairYardAtFleet(mReturnFleetId, mParentDialog);
			}
			else
			{
				mParentDialog.Close();
			}
		}

		public void OnConstructInstantClick()
		{
			mEditHullController.BuildShip(mEditHullController.Id, instant: true);
			ConstructClose();
		}

		protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			baseControl.BaseComms.PurchaseResources(mEditHullController.Id);
			return true;
		}
	}
}
