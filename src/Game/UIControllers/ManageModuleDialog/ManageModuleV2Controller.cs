/*
 * Runs the module edit dialog through a DoubleTBarController bound to an EditModuleController.
 * Loading either runs at once or waits for the controller's OnTypeReady event; each wait handler
 * unsubscribes itself, so it fires once. Load builds the slot group, binding path, items and tab
 * filters, while Reload only rebinds to a new controller. Build buttons follow the controller's
 * "changed" context value. Closing cancels the edit unless a build or instant action cleared
 * mDeleteController first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.GetResourcesComponent;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog {
	public class ManageModuleV2Controller : DialogController {
		//------------------//
		//--- Variables ---//
		//----------------//

		[SerializeField] private DoubleTBarController mDoubleIController;
		[SerializeField] private ContextPathComponent mBuildPathComponent;
		[SerializeField] private GetResourcesComponent mGetResourcesComponent;
		[SerializeField] private MultiStateButton[] mBuildButtons;
		[SerializeField] private ContextBindDispatchComponent mChangedListener;

		private BaseController mController;
		private EditModuleController mEditModuleController;
		/// <summary>
		/// Defaults to true, so any close that does not come from OnBuildPressed or
		/// OnInstantPressed cancels the edit controller.
		/// </summary>
		private bool mDeleteController = true;
		private string mPrefabURL;

		//------------------------//
		//--- MonoBehaviour(s) --//
		//----------------------//
		protected override void Awake() {
			// The resources component calls back into SendPurchaseResourcesCommand, which needs
			// mEditModuleController to be set by then.
			mGetResourcesComponent.Callback = Call<BaseController>.Make(SendPurchaseResourcesCommand);
			mChangedListener.OnBindUpdate += OnLayoutChanged;
			// The double-action wait is shortened to 0.1 while the dialog exists; OnDestroy sets
			// it back to 0.
			InputManager.Inst.WaitTimeForDoubleAction = 0.1f;
			base.Awake();
		}

		/// <summary>
		/// Every build button is enabled only when "changed" equals 1. With no edit controller, or
		/// no "changed" value, the buttons keep their current state.
		/// </summary>
		private void OnLayoutChanged(Context context) {
			int changed;
			if (mEditModuleController != null && mEditModuleController.CurrentContext.TryGetValue("changed", out changed)) {
				for (int i = 0; i < mBuildButtons.Length; i++) {
					mBuildButtons[i].ButtonEnabled = (changed == 1);
				}
			}
		}

		//----------------------//
		//--- Dialog Action --//
		//--------------------//
		public void LoadDialogFromController(EditModuleController controller) {
			mEditModuleController = controller;
			if (controller.IsTypeReady) {
				Load();
			}
			else {
				controller.OnTypeReady += HandleOnTypeReady;
			}
		}

		private void HandleOnTypeReady() {
			mEditModuleController.OnTypeReady -= HandleOnTypeReady;
			Load();
		}

		/// <summary>
		/// Init must run before the slot group load. SetTabs receives the EditModuleController as a
		/// ModuleController.
		/// </summary>
		private void Load() {
			mDoubleIController.Init();
			mPrefabURL = GetModulePrefab(mEditModuleController);
			mDoubleIController.LoadSlotGroup(mPrefabURL, mEditModuleController);
			mBuildPathComponent.Path = mEditModuleController.FullContextStr;
			CreateItems();
			SetTabs(mEditModuleController);
		}

		//--- Variation to load, use only when there is already a controller and want to reload ---
		public void ReloadDialogFromController(EditModuleController controller) {
			mEditModuleController = controller;
			if (controller.IsTypeReady) {
				Reload();
			}
			else {
				controller.OnTypeReady += HandleOnReloadReady;
			}
		}

		private void HandleOnReloadReady() {
			mEditModuleController.OnTypeReady -= HandleOnReloadReady;
			Reload();
		}

		/// <summary>
		/// Unlike Load, this does not reinitialise the TBar, load a prefab or recreate items. It
		/// swaps the controller in the slot group and forces the path binding to rebind.
		/// </summary>
		private void Reload() {
			mDoubleIController.UpdateSlotGroupController(mEditModuleController);
			mBuildPathComponent.Path = mEditModuleController.FullContextStr;
			mBuildPathComponent.ForceFullRebind();
		}

		/// <summary>
		/// Uses the same level-to-suffix mapping as the type-and-level prefab lookup. For example,
		/// level 8 on a module that is neither an Outpost nor a Minefield gives "07". An empty
		/// result is returned when type or level is missing.
		/// </summary>
		private string GetModulePrefab(EditModuleController selectedModule) {
			string type;
			int level;
			if (selectedModule.CurrentContext.TryGetValue("type.type", out type) && selectedModule.CurrentContext.TryGetValue("type.level", out level)) {
				string sizeModifier = "10";
				if (selectedModule.GetContextMenuTag() == "Outpost") {
					sizeModifier = "0" + level;

				}
				else if (selectedModule.GetContextMenuTag() == "Minefield") {
					sizeModifier = "10";
				} 
				else if (level < 4) {
					sizeModifier = "01";
				}
				else if (level >= 4 && level < 7) {
					sizeModifier = "04";
				}
				else if (level >= 7 && level < 10) {
					sizeModifier = "07";
				}
				else {
					sizeModifier = "10";
				}
				type = type.Substring(0, type.Length - 2);
				StringBuilder sb = StringUtil.EmptyStringBuilder;
				sb.Length = 0;
				return sb.Append("UIAssets/Prefabs/ManageModule/Modules/").Append(type).Append(sizeModifier).Append(".prefab").ToString();
			}
			return string.Empty;
		}

		public void CreateItems() {
			string tabFilter;
			// A missing edit controller or a missing "type.equipCategory" value passes a null
			// filter to CreateItems.
			if (mEditModuleController == null || !mEditModuleController.CurrentContext.TryGetValue("type.equipCategory", out tabFilter)) {
				tabFilter = null;
			}
			mDoubleIController.CreateItems(RootView.Inst.ModuleComponentTypeList(), tabFilter);
		}

		public void SetTabs(ModuleController moduleController) {
			List<TBarHelper.SLOT_TYPE> types = moduleController.GetSlotTypes();
			TBarHelper.CATEGORY_FILTERS[] tabFilters = new TBarHelper.CATEGORY_FILTERS[types.Count];
			for (int i = 0; i < types.Count; i++) {
				tabFilters[i] = TabGroupFromSlotType(types[i]);
			}
			// Passes one tab filter per slot type to the TBar; duplicates come through unchanged.
			mDoubleIController.FilterTabs(tabFilters, false);
		}

		private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type) {
			switch (type) {
				case TBarHelper.SLOT_TYPE.AM: return TBarHelper.CATEGORY_FILTERS.Armor;
				case TBarHelper.SLOT_TYPE.HI: return TBarHelper.CATEGORY_FILTERS.Shields;
				case TBarHelper.SLOT_TYPE.SP: return TBarHelper.CATEGORY_FILTERS.Special;
				default: return TBarHelper.CATEGORY_FILTERS.Weapons;
			}
		}

		/// <summary>
		/// The cancel has to happen before base.Close, while mEditModuleController is still
		/// referenced.
		/// </summary>
		public override void Close() {
			if (mDeleteController) {
				DeleteModuleController();
			}
			base.Close();
		}

		protected override void OnDestroy() {
			mChangedListener.OnBindUpdate -= OnLayoutChanged;
			InputManager.Inst.WaitTimeForDoubleAction = 0;
			base.OnDestroy();
		}

		//---------------//
		//--- Actions ---//
		//-------------//
		public void OnBuildPressed() {
			// Clearing the flag before Close keeps the refitted edit controller from being
			// cancelled. The true argument in OnInstantPressed requests the instant refit.
			mDeleteController = false;
			mEditModuleController.RefitModule(false);
			Close();
		}

		public void OnInstantPressed() {
			mDeleteController = false;
			mEditModuleController.RefitModule(true);
			Close();
		}

		public void OnClosePressed() {
			mDeleteController = true;
			Close();
		}

		public void DeleteModuleController() {
			mEditModuleController.Cancel();
		}

		public void OnExistingProcessInstantPressed() {
			// Looks up the module currently under an "edit" build process. With none found,
			// neither the accelerate nor the cancel request is sent.
			ModuleController workingModule = RootView.Inst.BaseControl.GetCurrentBuildingModule("edit");
			if (workingModule != null) {
				RootView.Inst.BaseComms.AccelProcess(workingModule.Id, workingModule.GetCurrentStateTag());
			}
		}

		public void OnExistingProcessCancelPressed() {
			ModuleController workingModule = RootView.Inst.BaseControl.GetCurrentBuildingModule("edit");
			if (workingModule != null) {
				RootView.Inst.OnCancelProcess(workingModule);
			}
		}

		//--- Camera Get Resources Callback ---//
		public void SendPurchaseResourcesCommand(BaseController baseControl) {
			// Resources are purchased for the module being edited, not for the module under any
			// running process.
			baseControl.BaseComms.PurchaseResources(mEditModuleController.Id);
		}
	}
}
