using UnityEngine;
using Lib.Engine.GameData;
using Game.Entity;
using Lib.Core.Utils;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Engine.Components;
using Lib.Core.Process;
using Lib.Core.Logging;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
	/// <summary>
	/// Moved to own script since this is the only way we can
	/// add events at runtime.
	/// </summary>
	public class StoreButton : ContextSwitch
	{
		private StatsList mStats;

		public StoreButton()
		{
		}

		public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
		{
			base.Init(contextPath, detailsPanel, category);

			if (mSelected != null)
			{
				mSelected.gameObject.SetScriptId(contextPath);
			}
			
			// Add order value to the buttons so it always shows up in correct
			// number.
			Context item = Context.Root.Get("objects." + contextPath);
			int buttonOrder;
			
			item.TryGetValue("objectorder", out buttonOrder);
			// Names sort as strings, so the 10000 offset keeps the digit count equal: order 5
			// becomes "10005" and sorts before order 12 as "10012".
			gameObject.name = (buttonOrder + 10000).ToString();
		}

		public override void SelectSwitch(bool selected)
		{
			mSelected.Selected = selected;

			// The StatsList is looked up on the details panel once, then cached.
			if (mStats == null)
			{
				mStats = mDetailsPanelContextPath.gameObject.GetComponent<ConstructModuleDetails>().StatsList;
			}
			
			// Stats are reloaded on both selection and deselection.
			mStats.InitStatsList("objects." + mContextPath);

			if (selected)
			{	
				// The controller's full path takes precedence over the plain context path.
				if (mController != null)
				{
					mDetailsPanelContextPath.Path = mController.FullContextStr;
				}
				else if (mContextPath != null)
				{
					mDetailsPanelContextPath.Path = mContextPath;
				}
			}
		}
	}
}
