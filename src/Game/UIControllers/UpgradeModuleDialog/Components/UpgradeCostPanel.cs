/*
 * Cost panel for the module upgrade dialog. InitUpgradeCostPanel stores the module id that the
 * upgrade, recycle and resource purchase requests send, so it must run before those buttons are
 * used.
 */
namespace Game.UIControllers.UpgradeModuleDialog.Components
{
	using global::Game.Controllers;
	using global::Game.Controllers.Base;
	using global::Game.Descriptor;
	using global::Game.Entity;
	using global::Game.UIControllers.TBar.Components;

	using Lib.Core.Utils;

	public class UpgradeCostPanel : CostsPanel
	{
		#region Fields

		private string mModuleId;

		#endregion

		#region Public Methods

		public void InitUpgradeCostPanel(ModuleController controller)
		{
			this.mModuleId = controller.Id;
		}

		/// <summary>
		/// Closes the parent dialog, then sends the upgrade request; the second argument is false
		/// here and true in the instant variant.
		/// </summary>
		public void OnUpgradeClicked()
		{
			this.mParentDialog.Close();
			Singleton<RootView>.Inst.BaseComms.Upgrade(this.mModuleId, false);
		}

		public void OnUpgradeInstantClicked()
		{
			this.mParentDialog.Close();
			Singleton<RootView>.Inst.BaseComms.Upgrade(this.mModuleId, true);
		}

		/// <summary>
		/// Acts on whichever module the base reports as currently building, not on the stored
		/// module id.
		/// </summary>
		public void OnInstantCurrentBuildClick()
		{
			var module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build");
			if (module != null)
			{
				Singleton<RootView>.Inst.BaseComms.AccelProcess(module.Id, module.GetCurrentStateTag());
			}
		}

		public void OnCancelCurrentBuildClick()
		{
			var module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build");
			if (module != null)
			{
				Singleton<RootView>.Inst.OnCancelProcess(module, null);
			}
		}

		public void OnRecycleClicked()
		{
			Singleton<RootView>.Inst.BaseComms.RecycleRequest(this.mModuleId);
		}

		#endregion

		#region Methods

		protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			baseControl.BaseComms.PurchaseResources(this.mModuleId);
			return true;
		}

		#endregion
	}
}
