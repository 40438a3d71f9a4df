/*
 * Shows upgrade stat rows by using each row object's name as a key under "type.upgradeStats". A
 * row with a matching value shows that string, and the others are hidden.
 */
namespace Game.UIControllers.UpgradeModuleDialog.Components
{
	using global::Game.Controllers.Base;
	using global::Game.UIControllers.TBar.Components;
	using Lib.Engine.Components;

	using UnityEngine;

	public class UpgradeStatsPanel : DetailsPanel
	{
		#region Fields

		public UITable mUpgradeStatsTable;

		private ContextLabelComponent[] mUpgradeStatsRows;

		#endregion

		#region Public Methods

		public void InitUpgradeStatsPanel(ModuleController controller)
		{
			this.mUpgradeStatsRows = this.mUpgradeStatsTable.GetComponentsInChildren<ContextLabelComponent>(true);

			var upgradeStats = controller.CurrentContext.Get("type.upgradeStats");
			// Without an upgradeStats context the rows are left exactly as they were.
			if (upgradeStats == null)
			{
				return;
			}

			for (var i = 0; i < this.mUpgradeStatsRows.Length; i++)
			{
				string val;
				if (upgradeStats.TryGetValue(this.mUpgradeStatsRows[i].name, out val))
				{
					NGUITools.SetActive(this.mUpgradeStatsRows[i].gameObject, true);
					this.mUpgradeStatsRows[i].SetText(val);
				}
				else
				{
					NGUITools.SetActive(this.mUpgradeStatsRows[i].gameObject, false);
				}
			}
		}

		#endregion
	}
}
