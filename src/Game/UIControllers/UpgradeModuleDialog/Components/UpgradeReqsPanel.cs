/*
 * Fills the requirement rows of the upgrade panel from the module's "type.upgradesTo.dependsOn", a
 * comma separated list of context paths matched to rows by position.
 */
namespace Game.UIControllers.UpgradeModuleDialog.Components
{
	using global::Game.Controllers.Base;
	using global::Game.UIControllers.TBar.Components;

	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.GameData;

	using UnityEngine;

	public class UpgradeReqsPanel : DetailsPanel
	{
		#region Fields

		public UITable mUpgradeReqsTable;

		private ContextLabelComponent[] mUpgradeReqsRows;

		#endregion

		#region Public Methods

		public void InitUpgradeReqsPanel(ModuleController controller)
		{
			// Populate requirements
			var sb = StringUtil.EmptyStringBuilder;
			this.mUpgradeReqsRows = this.mUpgradeReqsTable.GetComponentsInChildren<ContextLabelComponent>(true);
			// With no "type.upgradesTo" entry, or with an empty dependsOn, the rows keep whatever
			// visibility and text they already had.
			if (controller.CurrentContext.Exists("type.upgradesTo") == null)
			{
				return;
			}

			var upgradeReqsContext = controller.CurrentContext.Get("type.upgradesTo");
			int cb;
			upgradeReqsContext.TryGetValue("cb", out cb);

			string dependsOn;
			if (upgradeReqsContext.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
			{
				var split = dependsOn.Split(new char[] { ',' });
				for (var i = 0; i < this.mUpgradeReqsRows.Length; i++)
				{
					sb.Empty();
					// Rows past the end of the list, or whose path resolves to no context, are
					// hidden; with "a,b" and three rows, rows 0 and 1 are bound and row 2 is
					// hidden.
					var con = i < split.Length ? Context.Root.Get(split[i]) : null;

					if (con != null)
					{
						int level = 0;
						// A missing or zero level binds the row to the path's ".researchItem"
						// child, otherwise to the path itself; both use the same label template.
						if ((con.TryGetValue("level", out level) == false) || (level == 0))
						{
							sb.Append("[name] [level:L]");
							sb.Append('\n');
							this.mUpgradeReqsRows[i].gameObject.SetContext("/" + split[i] + ".researchItem");
						}
						else
						{
							sb.Append("[name] [level:L]");
							sb.Append('\n');
							this.mUpgradeReqsRows[i].gameObject.SetContext("/" + split[i]);
						}

						NGUITools.SetActive(this.mUpgradeReqsRows[i].gameObject, true);
						this.mUpgradeReqsRows[i].SetText(sb.ToString());
					}
					else
					{
						NGUITools.SetActive(this.mUpgradeReqsRows[i].gameObject, false);
					}
				}
			}
		}

		#endregion
	}
}
