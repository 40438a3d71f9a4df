/*
 * Controls the no-ships notice's button, which is greyed out when the ShipFactory state tag is
 * "upgrade" or "conship".
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class NoShips:MonoBehaviour
	{
		#region public fields
		public DialogController mParentDialog;
		public SlotScrollerManager mSlotScroller;
		public UIButton mButton;
		#endregion
		
		#region private fields
		#endregion
		
		#region mono behaviours
		#endregion
		
		#region public methods
		void Start()
		{
			// The state is read once, in Start, so a later state change does not re-enable or
			// disable the button. The ShipFactory object must exist and be a ModuleController.
			ModuleController shipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
			string state = shipFactoryController.GetCurrentStateTag();
			
			if(state == "upgrade" || state == "conship")
			{
				mButton.enabled = false;
				mButton.UpdateColor(false, true);
			}
			
		}
		
		public void NoShipsOpenShipBuilder()
		{
			if(Singleton<RootView>.Inst.CurrentView is BaseView)
			{
			}
			
		}
		#endregion
	}
			
	#region private methods
	#endregion
}
