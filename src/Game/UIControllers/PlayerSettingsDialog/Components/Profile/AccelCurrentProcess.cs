/*
 * On click, finds the building module for this row's context path and, if one exists, asks base
 * comms to accelerate its process using the module's id and current state tag.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Game.Controllers.Base;
using Game.Entity;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	public class AccelCurrentProcess : MonoBehaviour
	{
		public ContextPathComponent mContextPath;

		// -- Method --
		public void OnClick()
		{
			ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule(mContextPath.Path);
			
			if (module != null)
			{
				Singleton<RootView>.Inst.BaseComms.AccelProcess(module.Id, module.GetCurrentStateTag());
			}
		}
	}
}
