/*
 * Keeps the weapon-arc overlays for one ship, with one overlay per weapon slot id, choosing a
 * DpsUI or a FlankerUI from the slot's id. mTurretVisTypes and mTurretVis are parallel lists kept
 * in the same order. Visible, Alpha and OnUpdate fan out to every overlay. Init must run before
 * components are added, because the overlays read the ship, view and viewport stored there.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.Graphics;

using Game.Controllers.Combat;
using Lib.Core.Logging;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;

using UnityEngine;
using Lib.Engine.Graphics.Display;
using Game.Entity.Combat.CombatUI;
using Game.Descriptor;

namespace Game.Entity.Combat.CombatUI
{
    public class ShipCombatUI : Disposable
    {
        private Ship mTargetShip = null;
        private GameView mGameView = null;
        private string mViewport;

        private bool mVisible = false;
        private List<string> mTurretVisTypes = new List<string>();
        private List<IShipCombatUI> mTurretVis = new List<IShipCombatUI>();

        public bool Visible
        {
            get { return mVisible; }
            set
            {
                // Only real changes reach the overlays. AddUIForComponent does not pass the
                // current value on, so a new overlay receives it at the next change.
                if (mVisible == value)
                    return;

                mVisible = value;

                int visCount = mTurretVis.Count;
                for (int loop = 0; loop < visCount; ++loop)
                    mTurretVis[loop].Visible = mVisible;
            }
        }

        public void Init(Ship target, GameView gameView, string viewport)
        {
            mTargetShip = target;
            mGameView = gameView;
            mViewport = viewport;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Both lists are null after this, so Visible, Alpha, OnUpdate and AddUIForComponent
            // must not be called once this object is disposed.
            if (mTurretVis != null)
            {
                int count = mTurretVis.Count;
                for (int loop = 0; loop < count; ++loop)
                    mTurretVis[loop].Dispose();

                mTurretVis = null;
                mTurretVisTypes = null;
            }
        }

        public void AddUIForComponent(global::Game.Controllers.Combat.CombatComponentController component)
        {
            // The slot id comes from the component's context; an id that is already present
            // returns without creating a second overlay.
            string at = (string)component.CurrentContext["slotId"];
            if (!mTurretVisTypes.Contains(at))
            {
                IShipCombatUI vis = null;
                switch (at)
                {
                    // DP slots get the two-sided DpsUI and the listed ids get the single-arc
                    // FlankerUI. Any other id returns and is not recorded.
                    case "DP":
                        vis = new DpsUI();
                        break;
                    case "AR":
                    case "FL":
                    case "RU":
                    case "BW":
                    case "DC":
                    case "SC":
                    case "LB":
                        vis = new FlankerUI();
                        break;
                    default:
                        return;
                }

                if (vis != null)
                {
                    // The component's own context supplies slotType.arc to the overlay, while the
                    // ship supplies position and range.
                    vis.Init(mTargetShip, mGameView, component.CurrentContext, mViewport);
                    mTurretVis.Add(vis);
                    mTurretVisTypes.Add(at);
                }
            }
        }

        public void OnUpdate()
        {
            int visCount = mTurretVis.Count;
            for (int loop = 0; loop < visCount; ++loop)
                mTurretVis[loop].OnUpdate();
        }

        public float Alpha
        {
            set
            {
                int visCount = mTurretVis.Count;
                for (int loop = 0; loop < visCount; ++loop)
                    mTurretVis[loop].Alpha = value;
            }
        }
    }
}
