/*
 * Upgrade dialog that, in InitUpgrade, shows either the can-upgrade or the max-level container. It
 * then points its path component at the module's context and initialises the cost, stats and
 * requirement panels with the same module controller.
 */
namespace Game.UIControllers.UpgradeModuleDialog
{
	using global::Game.Controllers.Base;
	using global::Game.UIControllers.UpgradeModuleDialog.Components;

	using Lib.Engine.Components;
	using Lib.Engine.Entity.UI.UIManagement;

	using UnityEngine;

	public class UpgradeModuleController : DialogController
	{
		#region Fields

		public UpgradeCostPanel mCostPanel;

		public UpgradeStatsPanel mStatsPanel;

		public UpgradeReqsPanel mReqsPanel;

		public ContextPathComponent mPathComponent;

		public GameObject mIconContainer;

		public GameObject CanUpgradeContainer;

		public GameObject MaxUpgradeContainer;

		private ModuleController mController;

		#endregion

		#region Public Methods

		public void InitUpgrade(ModuleController controller)
		{
			this.mController = controller;

			// Exactly one of the two containers is active afterwards; a module at max level shows
			// only MaxUpgradeContainer.
			if (controller.IsMaxLevel)
			{
				NGUITools.SetActive(this.CanUpgradeContainer, false);
				NGUITools.SetActive(this.MaxUpgradeContainer, true);
			}
			else
			{
				NGUITools.SetActive(this.CanUpgradeContainer, true);
				NGUITools.SetActive(this.MaxUpgradeContainer, false);
			}

			this.mPathComponent.Path = this.mController.FullContextStr;
			this.mCostPanel.InitUpgradeCostPanel(controller);
			this.mStatsPanel.InitUpgradeStatsPanel(controller);
			this.mReqsPanel.InitUpgradeReqsPanel(controller);
		}

		public void OnCloseClicked()
		{
			this.Close();
		}

		#endregion
	}
}
