/*
 * A details panel for a module in the construct tab, with buttons to build it normally, build it
 * instantly, or buy the resources it needs. Each action first checks mMaxedOut. Outside the base
 * view it closes the dialog, queues the work for base load and requests the base view; inside the
 * base it calls the base communications directly. Buying resources subscribes to the bulk resource
 * store for one purchase result and closes the dialog if the purchase succeeded.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
    public class ConstructModuleDetails : MonoBehaviour
    {
        public ContextPathComponent mContext;
        public ModuleTabContent mTabContent;
        public MultiStateButton mInstant;
        public MultiStateButton mConstruct;
        public MultiStateButton mBuyResource;
        public GameObject mBuyButtons;
        public GameObject mBuyResButton;
        public StatsList mStatsList;
        public StatsList StatsList { get { return mStatsList; } }
        
        private BuyBulkResourcesController mBulkResourcesStore;
        /// <summary>
        /// When true, all three click handlers return without acting.
        /// </summary>
        private bool mMaxedOut = false;
        
        void Start()
        {
        }
        
        void OnDestroy()
        {
            UnRegisterBulkResourceStore();
        }
        
        /// <summary>
        /// The path component takes the raw path, while the stats list is given it with an
        /// "objects." prefix; for example, "x" becomes "objects.x".
        /// </summary>
        public void SetContextPath(string s)
        {
            mContext.Path = s;
            mStatsList.InitStatsList("objects." + s);
        }
        
        /// <summary>
        /// Drops any earlier subscription first, so at most one store handler is attached. A null
        /// controller leaves nothing registered.
        /// </summary>
        private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            UnRegisterBulkResourceStore();
            mBulkResourcesStore = controller;
            if(mBulkResourcesStore != null)
            {
    			mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;            
            }
        }
        
        private void UnRegisterBulkResourceStore()
        {
            if(mBulkResourcesStore != null)
            {           
    			mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
    			mBulkResourcesStore = null;
   			}            
        }
        
        /// <summary>
        /// Works once per registration: the handler unsubscribes itself on every result, and the
        /// dialog closes only after a successful purchase while a tab content is set.
        /// </summary>
        private void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(mBulkResourcesStore != null);
            UnRegisterBulkResourceStore();
            if(purchased && mTabContent != null)
            {
                mTabContent.mDialogController.Close();
            }            
        }

        public void OnBuyResourcesButtonClick()
        {
            if (mMaxedOut)
            {
                // if no module space, do nothing
                return;
            }
            
            var baseControl = Singleton<RootView>.Inst.BaseControl;
            string tag;
            // Nothing happens without a base controller or when "<path>.type" cannot be read. The
            // resulting tag, not the path, identifies what to buy.
            if (baseControl != null && Context.Root.TryGetValue(mContext.FullContextPath + ".type", out tag))
            {
                // Outside the base view, the tag is queued with the flags true, false for
                // construction on arrival. The build buttons queue the context path instead.
                if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
                {
                    mTabContent.mDialogController.Close();
                    // if not in base, transition to base and construct on arrival.
                    Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(tag, true, false);
                    Singleton<RootView>.Inst.RequestBaseView();
                }
                else
                {
                    // Registers before sending the request so the completion event reaches this
                    // panel.
                    RegisterToBulkResourceStore(baseControl.FindFirstObj<BuyBulkResourcesController>());
                    baseControl.BaseComms.PurchaseNewObjectResources(tag);
                }
            }
        }
        
        public void OnInstantConstructModuleClick()
        {
            if (mMaxedOut)
            {
                // if no module space, do nothing
                return;
            }
            
            // The path is captured and the dialog closed in both branches. This instant button
            // queues with the flags false, true and builds with true.
            string contextPath = mContext.Path;
            mTabContent.mDialogController.Close();
            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                // if not in base, transition to base and construct on arrival.
                Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(contextPath, false, true);
                Singleton<RootView>.Inst.RequestBaseView();
            }
            else
            {
                Singleton<RootView>.Inst.BaseComms.Build(contextPath, true);
            }
        }

        public void OnConstructModuleClick()
        {
            if (mMaxedOut)
            {
                // if no module space, do nothing
                return;
            }
            
            // Same flow as the instant handler, but every instant flag is false.
            string contextPath = mContext.Path;
            mTabContent.mDialogController.Close();
            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                // if not in base, transition to base and construct on arrival.
                Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(contextPath, false, false);
                Singleton<RootView>.Inst.RequestBaseView();
            }
            else
            {
                Singleton<RootView>.Inst.BaseComms.Build(contextPath, false);
            }
        }
    }
}
