/*
 * Shows a module's construction or upgrade in progress and offers cancel and instant-finish
 * actions. Start resolves the module through the "buildingId" stored at mContextPath and labels it
 * by its current state. When no module is found, both actions do nothing.
 */
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Game.Entity;
using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
    public class ConstructingComponent : MonoBehaviour
    {
        public ContextPathComponent mContextPath;
        public ContextLabelComponent mLabel;
        public string mNameBind;
        public string mUpgradingBindString = "[/s.upgrading:U]";
        public string mBuildingBindString = "[/s.building:U]";
        private string id;
        private ModuleController mModuleController;

        void Start()
        {
            Context item = Context.Root.Get(mContextPath.Path);
            string objId;
            item.TryGetValue("buildingId", out objId);
            
            mModuleController = Singleton<RootView>.Inst.BaseControl.FindObj(objId) as ModuleController;
            if (mModuleController == null)
            {
                return;
            }
            // The "upgrade" state picks the upgrading text and any other state the building text.
            // mNameBind is put in the shared Scratch slot "s0" right before processing so the
            // localized string can read it.
            if (mModuleController.GetCurrentStateTag() == "upgrade")
            {
                Context.Scratch["s0"] = mNameBind;
                mLabel.SetText(Context.Scratch.Process("[/s.upgrading_order_key]"));
            }
            else
            {
				Context.Scratch["s0"] = mNameBind;
                mLabel.SetText(Context.Scratch.Process("[/s.building_order_key]"));
            	
            }
        }

        public void OnCancelClick()
        {
            if (mModuleController == null)
            {
                return;
            }
            Singleton<RootView>.Inst.OnCancelProcess(mModuleController, null);
        }

        public void OnInstantClick()
        {
            if (mModuleController == null)
            {
                return;
            }
            // Acceleration targets the module id and its state tag at click time, so it applies to
            // whichever process is running then.
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mModuleController.Id, mModuleController.GetCurrentStateTag());
        }
    }
}
