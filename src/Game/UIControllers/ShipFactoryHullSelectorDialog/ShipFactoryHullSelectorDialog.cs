/*
 * Builds the ship factory's hull picker from the base's ship controllers, keeps each hull switch's
 * visual state current, and turns a chosen hull into a hull-edit session. LoadHulls, reached
 * through Init, filters the controllers by platform, tech level, race, max count and blueprint
 * discovery, and adds one switch per passing hull. RefreshSwitches then recolours those switches
 * after a research lab module reports completed research or the details panel reports a finished
 * blueprint, so Init must run before either can arrive. A selection from the details panel or a
 * double click sets mWaitingForBaseServer, listens for new base objects and asks the ship
 * controller to edit a new hull in the ShipFactory. When an EditHullController appears, the
 * listener is removed, the edit view is spawned, the flag is cleared and the panel's build button
 * is re-enabled.
 */
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Game.Controllers.Base;
using System.Collections.Generic;
using Game.Entity;
using Game.UIControllers.Common;
using System;
using Game.UIControllers.Common.ContextSwitch;


internal class ShipFactoryHullSelectorDialog { }

namespace Game.UIControllers.ShipFactoryHullSelectorDialog
{
    public class ShipFactoryHullSelectorDialogController : DialogController
    {
        [SerializeField] 
        private SwitchGroup mSwitchGroup;

        [SerializeField]
        private SFHullSelectorStatsPanel mDetailsPanel;

        /// <summary>
        /// One switch per listed hull, in the order added; created by LoadHulls, so it is null
        /// until Init has run.
        /// </summary>
        private List<ContextSwitch> mSwitches;
        /// <summary>
        /// The research module found by GetResearchLab, or null when no module matched; its
        /// completion event drives RefreshSwitches.
        /// </summary>
        private ModuleController mResearchController = null;
        
        /// <summary>
        /// True from the edit request until an EditHullController arrives; while set, both
        /// selection paths return at once, so a hull cannot be requested twice.
        /// </summary>
        private bool mWaitingForBaseServer = false;

        protected override void Awake()
        {
            GetResearchLab();

            // This is a static event, so the handler hears double clicks from every ContextSwitch
            // and must be removed in OnDestroy.
            ContextSwitch.OnSwitchDoubleClickedEvent += HandleOnSwitchDoubleClickedEvent;
            mDetailsPanel.OnSelectShip += OnShipSelected;
            mDetailsPanel.OnBlueprintCompleted += RefreshSwitches;

            base.Awake();
        }

        protected override void OnDestroy()
        {
            // No module may have matched in GetResearchLab, leaving nothing to unsubscribe.
            if (mResearchController != null)
            {
                mResearchController.OnResearchComplete -= HandleOnResearchComplete;
            }

            // OnNewBaseObject is only added while a selection is pending; removing a handler that
            // was never added has no effect on a C# event.
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
            }
            ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClickedEvent;

            if (mDetailsPanel != null)
            {
                mDetailsPanel.OnSelectShip -= OnShipSelected;
                mDetailsPanel.OnBlueprintCompleted -= RefreshSwitches;
            }

            base.OnDestroy();
        }

        private void GetResearchLab()
        {
            // A module qualifies when its context has type.category "research" and type.techType
            // "NAL".
            List<ModuleController> modules = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
            for (int i = 0; i < modules.Count; ++i)
            {
                Context mod = Context.Root.Get(modules[i].FullContextStr);
                string category, techType;
                if (mod.TryGetValue("type.category", out category) && !String.IsNullOrEmpty(category) && category == "research" &&
                    mod.TryGetValue("type.techType", out techType) && techType == "NAL")
                {
                    mResearchController = modules[i];
                    mResearchController.OnResearchComplete += HandleOnResearchComplete;
                }
            }
        }

        private void HandleOnResearchComplete(string id)
        {
            // The panel is refreshed before the switches so both reflect the newly completed
            // research.
            mDetailsPanel.OnResComplete();
            RefreshSwitches();
        }

        public void Init()
        {
            LoadHulls();
        }

        private void LoadHulls()
        {
            global::Game.Controllers.BaseController bc = Singleton<RootView>.Inst.BaseControl;
            List<BaseShipController> shipControllers = bc.FindAllObjectsOf<BaseShipController>();

            mSwitches = new List<ContextSwitch>();

            //init the index so that the hull is focused at default
            int switchIndex = 1000;

            // Compared by substring against each hull's platforms string, so with platforms
            // "IOS,Android" an id of "Android" passes.
            string id = Singleton<RootView>.Inst.PlatformComms.PlatformType.ToString();

            int edit_tech = 0;
            // With no tech feature value, edit_tech is 0, so any hull with a positive techVersion
            // is skipped.
            if (!Context.Root.TryGetValue("instances.base.GameFeatures.tech", out edit_tech))
            {
                edit_tech = 0;
            }


            foreach (BaseShipController ctrl in shipControllers)
            {
                string str;
                // Only hulls that are not already available, not empty hulls, not edit
                // controllers, and that have a non-empty type.type are considered.
                if (!ctrl.IsAvailableShip && ctrl.HullCategory != BaseShipController.HULL_CATEGORIES.EmptyHull && !(ctrl is EditHullController) &&
                    ctrl.CurrentContext.TryGetValue("type.type", out str) && !string.IsNullOrEmpty(str))
                {

                    // Each hull's research entry lives at objects.RES_<type>, e.g. type "Frigate"
                    // reads objects.RES_Frigate.
                    Context res = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.RES_").Append(str).ToString());
                    string platforms;
                    // A missing or empty platforms value puts no platform limit on the hull.
                    if (res.TryGetValue("platforms", out platforms) && !string.IsNullOrEmpty(platforms))
                    {
                        if (! platforms.Contains(id))
                        {
                            continue;
                        }
                    }

                    int techVersion;
                    if (res.TryGetValue("techVersion", out techVersion))
                    {
                        if (edit_tech < techVersion)
                        {
                            continue;
                        }
                    }

                    string race;
                    ctrl.CurrentContext.TryGetValue("type.race", out race);
                    int max;
                    ctrl.CurrentContext.TryGetValue("type.max", out max);

                    // A hull is listed only if max is non-zero, race is "Rebel", and it does not
                    // depend on a blueprint with no pieces found.
                    if (max != 0 && race == "Rebel" && !IsUndiscoveredBlueprintItem(ctrl.CurrentContext))
                    {
                        ContextSwitch sw = mSwitchGroup.AddSwitch(ctrl);

                        int objOrder;
                        ctrl.CurrentContext.TryGetValue("type.objectorder", out objOrder);
                        // switchIndex starts at 1000 and keeps the lowest objectorder seen, so the
                        // hull with the lowest order is selected by default.
                        if (objOrder < switchIndex)
                        {
                            switchIndex = objOrder;
                        }

                        sw.name = (objOrder + 1000).ToString();
                        sw.SwitchId = sw.name;

                        mSwitches.Add(sw);
                        UpdateSwitchState(sw);
                    }
                }
            }

            mSwitchGroup.InitSwitches();

            // Runs after InitSwitches; with orders 3 and 7 this selects "1003", and with no hulls
            // listed it asks for "2000".
            mSwitchGroup.SelectSwitchByString((switchIndex + 1000).ToString());
        }

        public void RefreshSwitches()
        {
            for (int i = 0; i < mSwitches.Count; ++i)
            {
                UpdateSwitchState(mSwitches[i]);
            }
        }

        /// <summary>
        /// The context comes from the switch's controller, else from its ContextPath; with neither,
        /// the switch is left unchanged.
        /// </summary>
        void UpdateSwitchState(ContextSwitch s)
        {
            Context c;
            if (s.Controller != null)
            {
                c = s.Controller.CurrentContext;
            }
            else if (!string.IsNullOrEmpty(s.ContextPath))
            {
                c = Context.Root.Get(s.ContextPath);
            }
            else return;

            int cb;
            c.TryGetValue("type.cb", out cb);
            string hullName;
            c.TryGetValue("type.type", out hullName);
            int hullResearched;
            // The research flag is read from objects.RES_<hullName>.cb, e.g.
            // objects.RES_Frigate.cb.
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append("objects.RES_").
                Append(hullName).Append(".cb").ToString(), out hullResearched);
            // The hull's own cb of 1 wins as "normal"; otherwise a research cb of 1 gives
            // "researchable" and anything else "unavailable".
            if (cb == 1)
            {
                s.Selected.SetState("normal");
            }
            else if (hullResearched == 1)
            {
                s.Selected.SetState("researchable");
            } 
            else
            {
                s.Selected.SetState("unavailable");
            }
            s.PlatformPath = StringUtil.EmptyStringBuilder.Append("/objects.RES_").Append(hullName).ToString();
        }

        /// <summary>
        /// Returns true when any dependsOn entry is tagged "Blueprint" and either lacks a type or
        /// its blueprint controller is missing or has zero pieces. With dependsOn "A,B", where B is
        /// such a blueprint, the hull stays hidden.
        /// </summary>
        private bool IsUndiscoveredBlueprintItem(Context c)
        {
            string dependsOn;
            c.TryGetValue("type.dependsOn", out dependsOn);
            if (string.IsNullOrEmpty(dependsOn))
            {
                return false;
            }

            string[] pSplit = dependsOn.Split(',');
            for (int i = 0; i < pSplit.Length; ++i)
            {
                Context prereqContext = Context.Root.Get(pSplit[i]);
                string tag;
                if (prereqContext.TryGetValue("tag", out tag) && tag == "Blueprint")
                {
                    string bluePrintName;
                    if (prereqContext.TryGetValue("type", out bluePrintName))
                    {
                        BlueprintController bpc = Singleton<RootView>.Inst.BaseControl.GetBlueprint(bluePrintName);
                        if (bpc == null || bpc.NumberOfPieces == 0)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        void HandleOnSwitchDoubleClickedEvent(int switchIndex, SwitchGroup.SWITCH_GROUP level, string category)
        {
            if (mWaitingForBaseServer)
            {
                return;
            }

            // Acts on the group's selected switch; a hull is only sent on when its cb is 1, and it
            // goes through the panel so the build button is disabled first.
            BaseShipController sc = mSwitchGroup.GetSelectedSwitch().Controller as BaseShipController;
            if (sc != null)
            {
                int cb = 0;
                sc.CurrentContext.TryGetValue("type.cb", out cb);
                if (cb == 1)
                {
                    mDetailsPanel.OnSelectShipPressed();
                }
            }
        }

        void OnShipSelected()
        {
            if (mWaitingForBaseServer)
            {
                return;
            }

            BaseShipController sc = mSwitchGroup.GetSelectedSwitch().Controller as BaseShipController;
            if (sc != null)
            {
                mWaitingForBaseServer = true;
                // The listener is attached before EditNewHull so an object raised during that call
                // is still seen.
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += OnNewBaseObject;
                sc.EditNewHull(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory").Id, sc.Id);
            }
        }

        void OnNewBaseObject(global::Game.Controllers.Base.BaseObjectController obj)
        {
            // Other new objects are ignored and the listener stays attached until an
            // EditHullController arrives.
            if (obj is EditHullController)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
                Singleton<RootView>.Inst.SpawnShipFactoryForEditController(obj as EditHullController, false);
                mWaitingForBaseServer = false;
                mDetailsPanel.Reset();
            }
        }
    }
}
