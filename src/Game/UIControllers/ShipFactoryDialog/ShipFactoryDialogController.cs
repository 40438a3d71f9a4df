/*
 * Runs the dialog where a new or refitted ship is fitted out. It loads the hull's flipped layout
 * into a double TBar, lists equipment filtered by the hull's "type.equipCategory", limits tabs to
 * the hull's slot types, and enables the build buttons only when the edit context's "changed" flag
 * is 1. Build and instant build pass the hull to BuildShip. Every other exit cancels the edit hull
 * through BaseComms. After a resource purchase has been sent, closing closes all dialogs instead
 * of just this one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.GetResourcesComponent;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ShipFactoryDialog.Components;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.HullSelector;

namespace Game.UIControllers.ShipFactoryDialog
{
    public class ShipFactoryDialogController : DialogController
    {
        [SerializeField]
        DoubleTBarController mDoubleIController;
        [SerializeField]
        ContextPathComponent mBuildShipPathComponent;
        [SerializeField]
        UILabel mBuildRefitLabel;
        [SerializeField]
        GetResourcesComponent mGetResourcesComponent;
        [SerializeField]
        MultiStateButton[] mBuildButtons;
        [SerializeField]
        ContextBindDispatchComponent mChangedListener;

        BaseController mController;
        EditHullController mEditHullController;
        string mPrefabURL;
        bool mAfterBuyResources;
        /// <summary>
        /// Set when a resource purchase is sent, which makes Close close all dialogs; OnBackPressed
        /// clears it.
        /// </summary>
        bool mRefit = false;

        /// <summary>
        /// Starts true so any close that is not preceded by a build cancels the edit hull; the
        /// build handlers set it to false.
        /// </summary>
        bool mDeleteController = true;

        protected override void Awake()
        {
            // Wraps the purchase method so the resources component can call it with the base
            // controller.
            mGetResourcesComponent.Callback = Call<BaseController>.Make(new Delegate<BaseController>(SendPurchaseResourcesCommand));
            mChangedListener.OnBindUpdate += OnLayoutChanged;

            // Sets the global double-action wait to 0.1 seconds while the dialog exists; OnDestroy
            // resets it to 0.
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0.1f;

            base.Awake();
        }

        /// <summary>
        /// Does nothing until a hull is loaded or while "changed" is missing; for example, changed
        /// 0 disables every build button and 1 enables them all.
        /// </summary>
        private void OnLayoutChanged(Context context)
        {
            int changed;
            if (mEditHullController != null && mEditHullController.CurrentContext.TryGetValue<int>("changed", out changed))
            {
                for (int i = 0; i < mBuildButtons.Length; ++i)
                    mBuildButtons[i].ButtonEnabled = changed == 1;
            }
        }

        /// <summary>
        /// The double bar is initialised before the slot group is loaded into it.
        /// </summary>
        public void LoadDialogFromEditHullController(EditHullController controller)
        {
            mBuildRefitLabel.text = Context.Root.Process("[/s.build_ship]");
            mDoubleIController.Init();
            mEditHullController = controller;
            string ship_type;
            controller.CurrentContext.TryGetValue("type.type", out ship_type);
            // This dialog always uses the Flipped layout folder.
            mPrefabURL = "UIAssets/Prefabs/HullLayouts/Flipped/" + ship_type + ".prefab";

            mDoubleIController.LoadSlotGroup(mPrefabURL, controller);

            // Points the cost and path display at the hull's own context.
            mBuildShipPathComponent.Path = controller.FullContextStr;

            CreateItems();
            SetTabs(controller);

        }

        /// <summary>
        /// Same steps as a new build, but with the refit label and mRefit set, which changes how
        /// the build handlers close.
        /// </summary>
        public void LoadDialogFromRefit(EditHullController controller)
        {
            mBuildRefitLabel.text = Context.Root.Process("[/s.refit_ship]");
            mRefit = true;
            mDoubleIController.Init();
            mEditHullController = controller;
            string ship_type;
            controller.CurrentContext.TryGetValue("type.type", out ship_type);
            mPrefabURL = "UIAssets/Prefabs/HullLayouts/Flipped/" + ship_type + ".prefab";

            mDoubleIController.LoadSlotGroup(mPrefabURL, controller);

            mBuildShipPathComponent.Path = controller.FullContextStr;

            CreateItems();
            SetTabs(controller);

        }

        public void CreateItems()
        {
            string restriction;
            // The restriction stays null when no hull is loaded or the hull has no
            // "type.equipCategory".
            if (mEditHullController == null || !mEditHullController.CurrentContext.TryGetValue<string>("type.equipCategory", out restriction))
                restriction = null;

            //add all equip
            mDoubleIController.CreateItems(Singleton<RootView>.Inst.ShipEquipmentTypeList(), restriction);
        }

        override protected void OnDestroy()
        {
            mChangedListener.OnBindUpdate -= OnLayoutChanged;

            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0f;
            base.OnDestroy();
        }

        /// <summary>
        /// Uses the same slot-to-tab mapping as TabGroupFromSlotType below, with duplicates kept.
        /// </summary>
        public void SetTabs(BaseShipController shipController)
        {
            List<TBarHelper.SLOT_TYPE> ls = shipController.GetSlotTypes();

            TBarHelper.CATEGORY_FILTERS[] tabsToSet = new TBarHelper.CATEGORY_FILTERS[ls.Count];
            for (int i = 0; i < ls.Count; ++i)
                tabsToSet[i] = TabGroupFromSlotType(ls[i]);

            mDoubleIController.FilterTabs(tabsToSet);
        }

        private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type)
        {
            switch (type)
            {
                case TBarHelper.SLOT_TYPE.AM:
                    return TBarHelper.CATEGORY_FILTERS.Armor;
                case TBarHelper.SLOT_TYPE.HI:
                    return TBarHelper.CATEGORY_FILTERS.Shields;
                case TBarHelper.SLOT_TYPE.SP:
                    return TBarHelper.CATEGORY_FILTERS.Special;
                case TBarHelper.SLOT_TYPE.WE:
                default:
                    return TBarHelper.CATEGORY_FILTERS.Weapons;
            }
        }

        /// <summary>
        /// Clears mDeleteController first so the Close that follows does not cancel the hull just
        /// built; a refit tells an open Hull Selector and closes only this dialog, while a new
        /// build closes all dialogs.
        /// </summary>
        public void OnBuildPressed()
        {
            mDeleteController = false;
            mEditHullController.BuildShip(mEditHullController.Id, false);
            if (mRefit == true)
            {
                DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Hull Selector");
                if (package != null && package.IsOpen)
                {
                    HullSelectorController selector = (HullSelectorController)package.Dialog;
                    if (selector != null)
                        selector.ShipRefit(true);
                }
                Close();
            }
            else
            {
                Singleton<UIManager>.Inst.CloseAll();
            }
        }

        /// <summary>
        /// Same flow as OnBuildPressed, but builds instantly and notifies the selector through
        /// ShipRefitInstant.
        /// </summary>
        public void OnInstantPressed()
        {
            mDeleteController = false;
            mEditHullController.BuildShip(mEditHullController.Id, true);
            if (mRefit == true)
            {
                DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Hull Selector");
                if (package != null && package.IsOpen)
                {
                    HullSelectorController selector = (HullSelectorController)package.Dialog;
                    if (selector != null)
                        selector.ShipRefitInstant();
                }
                Close();
            }
            else
            {
                Singleton<UIManager>.Inst.CloseAll();
            }
        }

        /// <summary>
        /// Clears the purchase flag so only this dialog closes, and cancels the edit hull.
        /// </summary>
        public void OnBackPressed()
        {
            mAfterBuyResources = false;
            mDeleteController = true;
            Close();
        }

        //tells parent to call this close call
        public void OnClosePressed()
        {
            // Marks the edit hull for cancellation before closing every dialog.
            mDeleteController = true;
            CloseAll();
        }

        public override void Close()
        {
            // The edit hull is cancelled only on exits that did not build.
            if (mDeleteController)
                DeleteHullController();

            if (mAfterBuyResources)
                CloseAll();
            else
                base.Close();
        }

        public void DeleteHullController()
        {
            // Uses the edit hull's id, so it needs a hull to have been loaded first.
            Singleton<RootView>.Inst.BaseComms.Cancel(mEditHullController.Id);
        }

        public void SendPurchaseResourcesCommand(BaseController baseControl)
        {
            // The flag is set before the request is sent, so the next Close closes all dialogs.
            mAfterBuyResources = true;
            baseControl.BaseComms.PurchaseResources(mEditHullController.Id);
        }
    }
}
