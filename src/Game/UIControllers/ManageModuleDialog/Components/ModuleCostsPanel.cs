/*
 * Keeps the module refit costs panel invisible until the edited module is ready, then shows it.
 * SetContext cancels the previously stored EditModuleController and moves the event subscription
 * to the new controller. It then passes the controller's context string to the string overload of
 * SetContext. When the controller raises OnEdit, the stats list is bound, the context is
 * refreshed, the cost table is repositioned and the panel is made visible. The button handlers
 * either close the dialog and start a refit, or act on the module currently processing under the
 * "edit" key.
 */
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
namespace Game.UIControllers.ManageModuleDialog.Components
{
	public class ModuleCostsPanel : CostsPanel
	{
		private void Start()
		{
			// Alpha 0 hides the panel. Only OnTypeReady sets it back to 1.
			base.gameObject.GetComponent<UIWidget>().alpha = 0f;
			this.Init();
		}

		private void Init()
		{
		}

		public override void SetContext(BaseObjectController controller)
		{
			base.gameObject.GetComponent<UIWidget>().alpha = 0f;
			// The old edit controller is cancelled before it is replaced. If the new controller is
			// not an EditModuleController, the field keeps the old one.
			if (this.mEditModuleController != null)
			{
				this.mEditModuleController.Cancel();
			}
			if (controller is EditModuleController)
			{
				this.mEditModuleController = (controller as EditModuleController);
			}
			// This must run while mCurrentController still holds the old controller, so that
			// OnTypeReady is removed from the old OnEdit. Swapping the order would leave the old
			// subscription in place.
			this.DeregisterControllerEvent();
			this.mCurrentController = controller;
			this.RegisterControllerEvents();
			if (this.mCurrentController != null)
			{
				this.SetContext(this.mCurrentController.FullContextStr);
			}
		}

		protected override void RegisterControllerEvents()
		{
			base.RegisterControllerEvents();
			if (this.mCurrentController is EditModuleController)
			{
				(this.mCurrentController as EditModuleController).OnEdit += this.OnTypeReady;
			}
		}

		protected override void DeregisterControllerEvent()
		{
			base.DeregisterControllerEvent();
			if (this.mCurrentController is EditModuleController)
			{
				(this.mCurrentController as EditModuleController).OnEdit -= this.OnTypeReady;
			}
		}

		/// <summary>
		/// Raised by the controller's OnEdit event, which is subscribed in
		/// RegisterControllerEvents.
		/// </summary>
		private void OnTypeReady()
		{
			this.mStatsList.SetController(this.mCurrentController);
			this.UpdateBinds();
			base.gameObject.GetComponent<UIWidget>().alpha = 1f;
		}

		private void UpdateBinds()
		{
			this.gameObject.ForceUpdateContext();
			this.CostTable.repositionNow = true;
		}

		private void CacheStatsList()
		{
		}

		private void UpdateStatsListVariation()
		{
		}

		public void OnInstantClick()
		{
			this.mParentDialog.Close();
			// Identical to OnStartClick except for the true flag passed to RefitModule.
			this.mEditModuleController.RefitModule(true);
		}

		public void OnStartClick()
		{
			this.mParentDialog.Close();
			this.mEditModuleController.RefitModule(false);
		}

		public void OnInstantCurrentRefitClick()
		{
			// Looks up the module currently processing under the "edit" key. If there is none,
			// nothing happens.
			ModuleController currentBuildingModule = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("edit");
			if (currentBuildingModule != null)
			{
				Singleton<RootView>.Inst.BaseComms.AccelProcess(currentBuildingModule.Id, currentBuildingModule.GetCurrentStateTag());
			}
		}

		public void OnCancelCurrentRefitClick()
		{
			ModuleController currentBuildingModule = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("edit");
			if (currentBuildingModule != null)
			{
				Singleton<RootView>.Inst.OnCancelProcess(currentBuildingModule, null);
			}
		}

		protected override bool SendPurchaseResourcesCommand(global::Game.Controllers.BaseController baseControl)
		{
			// Buys resources for the stored edit controller's Id, not for any id on baseControl.
			// It always reports success.
			baseControl.BaseComms.PurchaseResources(this.mEditModuleController.Id);
			return true;
		}

		public ContextConditionalEnabledComponent mConditional;

		public ManageModuleStatsList mStatsList;

		public UITable CostTable;

		private EditModuleController mEditModuleController;
	}
}
