/*
 * Keeps the range-arc overlays for the components fitted to one module, with one ModuleComponentUI
 * per slot id. mTurretVisTypes and mTurretVis are parallel lists: the slot id at an index belongs
 * to the UI at the same index, and adding and removing keep them aligned. Visibility and alpha fan
 * out to every UI, and OnUpdate repositions them all.
 */
using Game.Descriptor.Combat;
using Game.Entity.Base;
using Game.Entity.Combat.CombatUI;
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.GameData;
using Lib.Core.Utils;

using System;
using System.Collections.Generic;
using Game.Controllers.Interfaces;
using Game.Controllers.Combat;
using Lib.Core.Logging;

using UnityEngine;
using Component = Game.Controllers.Combat.CombatComponentController;

namespace Game.Entity.Combat.CombatUI
{
    public class ModuleCombatUI : Disposable
    {
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ModuleCombatUI));

        private Module mTargetModule = null;
        private GameView mGameView = null;
        private bool mVisible = false;

        private string mViewport = String.Empty;

        /// <summary>
        /// Slot ids in the same order as mTurretVis; used to reject duplicates and to find the UI
        /// to remove.
        /// </summary>
        private List<string> mTurretVisTypes = new List<string>();
        private List<IModuleCombatUI> mTurretVis = new List<IModuleCombatUI>();

        public bool Visible
        {
            get { return mVisible; }
            set
            {
                // Returning early means the child UIs are told only about real changes.
                if (mVisible == value)
                    return;

                mVisible = value;

                int visCount = mTurretVis.Count;
                for (int loop = 0; loop < visCount; ++loop)
                    mTurretVis[loop].Visible = mVisible;

                // Updating on show places the arcs at the module's current position and range
                // straight away.
                if (mVisible == true)
                    OnUpdate(0.0f);
            }
        }

        public float Alpha
        {
            set
            {
                int visCount = mTurretVis.Count;
                for (int loop = 0; loop < visCount; ++loop)
                    mTurretVis[loop].Alpha = value;

                // While visible, an alpha change also refreshes the arc positions.
                if (mVisible == true)
                    OnUpdate(0.0f);
            }
        }

        public void Init(Module target, GameView gameView, string viewport)
        {
            mTargetModule = target;
            mGameView = gameView;
            mViewport = viewport;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Both lists are nulled afterwards, so Visible, Alpha, AddUIForComponent and
            // RemoveUIForComponent need to stay unused after Dispose; OnUpdate checks for this
            // state.
            if (mTurretVis != null)
            {
                int count = mTurretVis.Count;
                for (int loop = 0; loop < count; ++loop)
                    mTurretVis[loop].Dispose();

                mTurretVis = null;
                mTurretVisTypes = null;
            }
        }

        public void AddUIForComponent(global::Game.Controllers.Interfaces.EquipedComponent equipData)
        {
            string at = equipData.SlotId;
            // A slot that is already present is ignored, and only slot ids starting with DC or SC
            // get a UI. Other ids are not recorded, so they are turned away again on every call.
            if (mTurretVisTypes.Contains(at) == false)
            {
                if (at.StartsWith("DC") || at.StartsWith("SC"))
                {
                    IModuleCombatUI vis = new global::Game.Entity.Combat.CombatUI.ModuleComponentUI();
                    vis.Init(mTargetModule, mGameView, equipData.Component, mViewport);
                    // The new UI is given the current visibility here, because the Visible setter
                    // does not repeat a value that has not changed.
                    vis.Visible = mVisible;

                    mTurretVis.Add(vis);
                    mTurretVisTypes.Add(at);
                }
            }
        }

        public void RemoveUIForComponent(string slotId)
        {
            int index = mTurretVisTypes.IndexOf(slotId);
            // IndexOf returns -1 for an unknown slot, so removing one that was never added does
            // nothing.
            if ((index >= 0) && (index < mTurretVisTypes.Count))
            {
                mTurretVisTypes.RemoveAt(index);
                mTurretVis[index].Dispose();
                mTurretVis.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns true once this object is disposed, and false after updating every component UI.
        /// </summary>
        public bool OnUpdate(float dt)
        {
            if (IsDisposed == true)
                return true;

            if (mTurretVis != null)
            {
                int visCount = mTurretVis.Count;
                for (int loop = 0; loop < visCount; ++loop)
                    mTurretVis[loop].OnUpdate();
            }

            return false;
        }

        public void OnDone() { }
    }
}
