/*
 * Shows a single weapon arc centred on a ship's heading, once in the given viewport and once on
 * the radarships viewport. Init reads the collision radius and the slot's arc width and picks the
 * player or enemy shape folder. OnUpdate re-renders both arcs from the ship's current position,
 * heading and range. It follows the same pattern as DpsUI, with one arc instead of a mirrored
 * pair.
 */
using UnityEngine;

using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;

using Game.Controllers.Combat;
using Game.Descriptor;
using Lib.Core.Utils;

namespace Game.Entity.Combat.CombatUI
{
    public class FlankerUI : Disposable, IShipCombatUI
    {
        private const float DEGTORAD = Mathf.Deg2Rad;
        private Ship mTargetShip = null;
        private GameView mGameView = null;
        private CappedArc mCappedArc = null;
        private CappedArc mCappedArcRadar = null;
        private float mArcRad = 0;
        private float mCollisionRadius = 0;

        public bool Visible
        {
            set
            {
                if (mCappedArc != null)
                    mCappedArc.SetVisible(value);
                if (mCappedArcRadar != null)
                    mCappedArcRadar.SetVisible(value);
            }
        }

        public void Init(Ship target, GameView gameView, IContext context, string viewport)
        {
            mGameView = gameView;
            mTargetShip = target;
            // The collision radius is read once here, while the weapon ranges are re-read on every
            // OnUpdate.
            mCollisionRadius = (float)mTargetShip.CurrentContext["type.collisionRadius"];
            mArcRad = (float)context["slotType.arc"] * DEGTORAD;

            // The cast throws if the controller is not a CombatShipController; participant 0 gets
            // the shipcombatui shapes.
            string path = ((CombatShipController)target.Controller).ParticipantIndex == 0 ? "ui/shapes/shipcombatui/" : "ui/shapes/shipenemycombatui/";

            mCappedArc = new CappedArc();
            mCappedArc.init(mGameView, path, "circle.txt", "arccap.txt", viewport);
            
            mCappedArcRadar = new CappedArc();
            mCappedArcRadar.init(mGameView, path, "circle_radar.txt", "arccap_radar.txt", "radarships");
        }

        public override void Dispose()
        {
            base.Dispose();
            SafeDispose(ref mCappedArc);
            SafeDispose(ref mCappedArcRadar);
        }

        public void OnUpdate()
        {
            CombatShipController.WeaponRangeMinMax tWeaponRangeMinMax = mTargetShip.ShipController.MinMaxWeaponRange;
            float min = tWeaponRangeMinMax.Min;
            // The maximum includes the collision radius: 300 plus a radius of 25 draws out to 325.
            float max = tWeaponRangeMinMax.Max + mCollisionRadius;
            float curAngle = (float)mTargetShip.ShipController.Direction * DEGTORAD;
            Vector2 curPos = mTargetShip.Pos;

            // An offset of 0 centres the arc on the heading itself.
            mCappedArc.Render(	curPos.x, curPos.y, curAngle, 
                              0.0f, mArcRad, min, max);
            mCappedArcRadar.Render(	curPos.x, curPos.y, curAngle, 
                                   0.0f, mArcRad, min, max);
        }

        /// <summary>
        /// No null checks here, so setting this before Init throws.
        /// </summary>
        public float Alpha
        {
            set
            {
                mCappedArc.Alpha = value;
                mCappedArcRadar.Alpha = value;
            }
        }
    }
}
