/*
 * Fills the recycle confirmation dialog for one module. It decides whether removing the module
 * would leave base resources above their maximum and whether its refund would be lost. Current and
 * maximum amounts come from the base context, and capacity and refund values from the module's
 * context. The chosen message key is expanded against a scratch "dialog.recycle" context holding
 * the overflow amount, and that scratch data is then cleared. The confirm handler passes the
 * module and the refund-lost flag to the base view.
 */
using System;
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Game.UIControllers;
using Game.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.RecycleModuleDialog{
	public class RecycleModuleController : DialogController 
	{
		public ContextLabelComponent RecycleInfoText;

		private Controllers.Base.ModuleController mController;
		private bool mRefundLost;
		
		
		public void Init(Controllers.Base.ModuleController controller){
			mController = controller;
            // Scratch context whose resAmount value is substituted when descText is processed
            // further down. It is cleared at the end of Init.
            Context rContext = Context.Root.Get("dialog.recycle");
			string descText = "[/s.recycledialog_standard]";
			
			// A module whose context has a prod entry uses the miner wording as its default
			// message.
			if(mController.CurrentContext.Exists("prod") != null){
				descText = "[/s.recycledialog_miner]";
			}
			gameObject.SetContext(mController.FullContextStr);

            int globalStorage;
            int rads = 0, ore = 0, zyn = 0, maxRads = 0, maxOre = 0, maxZyn = 0, antimatter = 0, maxAntimatter = 0;
            Context baseContext = Context.Root.Get("instances.base");
            baseContext.TryGetValue("Rads.cur", out rads);
            baseContext.TryGetValue("Ore.cur", out ore);
            baseContext.TryGetValue("Zyn.cur", out zyn);
            baseContext.TryGetValue("Rads.max", out maxRads);
            baseContext.TryGetValue("Ore.max", out maxOre);
            baseContext.TryGetValue("Zyn.max", out maxZyn);
            baseContext.TryGetValue("Void.cur", out antimatter);
            baseContext.TryGetValue("Void.max", out maxAntimatter);

            // Overflow is current minus maximum, so it is negative while there is room. For
            // example, ore 800 with a maximum of 1000 gives -200.
            int oreOverflow = ore - maxOre;
            int radsOverflow = rads - maxRads;
            int antimatterOverflow = antimatter - maxAntimatter;
            int zynOverflow = zyn - maxZyn;

            int refundOre = 0, refundRads = 0, refundAntimatter = 0;
            mController.CurrentContext.TryGetValue("type.refund.Ore", out refundOre);
            mController.CurrentContext.TryGetValue("type.refund.Rads", out refundRads);
            mController.CurrentContext.TryGetValue("type.refund.Void", out refundAntimatter);

            // A module with global storage adds that capacity to the base. Recycling it lowers
            // each maximum, which is modelled by adding globalStorage to the overflow. For
            // example, -200 + 300 gives 100, so ore would end up over its cap.
            if (mController.CurrentContext.TryGetValue("type.globalStorage", out globalStorage) && globalStorage > 0)
            {
                bool isVoidType = false;
                string storageType;
                if (mController.CurrentContext.TryGetValue("type.globalStorageType", out storageType) && storageType == "Void")
                {
                    isVoidType = true;
                }

                String produces;
                mController.CurrentContext.TryGetValue("produces", out produces);

                // A Void-type store only affects antimatter. Any other store type affects rads,
                // ore and zyn together.
                if (isVoidType)
                {
                    antimatterOverflow += globalStorage;

                    if (antimatterOverflow > 0)
                    {
                        rContext["resAmount"] = antimatterOverflow;
                        descText = "[/s.recycledialog_antimatter_full]";
                    }

                }
                else
                {
                    radsOverflow += globalStorage;
                    oreOverflow += globalStorage;
                    zynOverflow += globalStorage;

                    if (radsOverflow > 0 || oreOverflow > 0 || zynOverflow > 0)
                    {
                        // Only resources the module produces count toward the shown amount, or all
                        // of them when produces is empty. For example, produces "Ore" with rads
                        // over by 50 and ore over by 100 shows 100.
                        int overflowStorageIfFull = 0;
                        if (radsOverflow > 0)
                        {
                            if (String.IsNullOrEmpty(produces) || produces == "Rads")
                            {
                                overflowStorageIfFull += radsOverflow;
                            }
                        }
                        if (oreOverflow > 0)
                        {
                            if (String.IsNullOrEmpty(produces) || produces == "Ore")
                            {
                                overflowStorageIfFull += oreOverflow;
                            }
                        }
                        if (zynOverflow > 0)
                        {
                            if (String.IsNullOrEmpty(produces) || produces == "Zyn")
                            {
                                overflowStorageIfFull += zynOverflow;
                            }
                        }

                        rContext["resAmount"] = overflowStorageIfFull;
                        descText = "[/s.recycledialog_storage_full]";
                        antimatterOverflow = antimatter - maxAntimatter;
                    }
                    else
                    {
                        descText = "[/s.recycledialog_storage]";
                    }
                }
            }

            // The refund lands on top of the post-recycle amounts, including any capacity loss
            // added above. For example, ore 950 with a maximum of 1000 and a refund of 100 gives
            // 50 over, so mRefundLost becomes true. Zyn has no refund term and does not affect the
            // flag.
            antimatterOverflow += refundAntimatter;
            oreOverflow += refundOre;
            radsOverflow += refundRads;

            RecycleInfoText.SetText(rContext.Process(descText));

            mRefundLost = (antimatterOverflow > 0 || oreOverflow > 0 || radsOverflow > 0);

            Context.Root.ClearData("dialog.recycle");
		}
		
		public void OnRecycleClicked(){
			// All dialogs close first. The recycle itself only happens when the current view is a
			// BaseView; otherwise the click just closes them.
			CloseAll();
            if (RootView.Inst.CurrentView is BaseView)
            {
                BaseView baseView = RootView.Inst.CurrentView as BaseView;
                baseView.RecycleBuilding(mController, mRefundLost);
            }
		}
		
		public void OnCancelClicked(){
			Close();
		}
	}
}
