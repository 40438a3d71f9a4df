/*
 * Shows a ship's weapon coverage as two arcs offset -90 and +90 degrees from its heading. Each arc
 * is drawn in the given viewport and again on the radarships viewport. Init reads the ship's
 * collision radius and the slot's arc width, then creates four CappedArc objects from the player
 * or enemy shape folder. OnUpdate, called through ShipCombatUI, re-renders all four arcs from the
 * ship's current position, heading and weapon range. Init must run before OnUpdate or Alpha,
 * because both use the arcs without null checks.
 */
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;

using Game.Controllers.Combat;
using Game.Descriptor;
using Lib.Core.Utils;

using UnityEngine;

namespace Game.Entity.Combat.CombatUI
{
    public class DpsUI : Disposable, IShipCombatUI
    {
        private const float DEGTORAD = Mathf.Deg2Rad;
        //this and opposite of arc description value (unit: radian).
        private const float LEFT_ARC_DIR = -90.0f * DEGTORAD;
        private const float RIGHT_ARC_DIR = 90.0f * DEGTORAD;
        private Ship mTargetShip = null;
        private GameView mGameView = null;
        private CappedArc mCappedArcLeft = null;
        private CappedArc mCappedArcRight = null;
        private CappedArc mCappedArcLeftRadar = null;
        private CappedArc mCappedArcRightRadar = null;
        /// <summary>
        /// Arc width from the slot's slotType.arc, converted from degrees: 60 becomes about 1.047
        /// radians.
        /// </summary>
        private float mArcRad = 0;
        /// <summary>
        /// Added to the maximum range in OnUpdate; the minimum range is left unchanged.
        /// </summary>
        private float mCollisionRadius = 0;

        /// <summary>
        /// Write-only; arcs that have not been created yet are skipped.
        /// </summary>
        public bool Visible
        {
            set
            {
                if (mCappedArcLeft != null){
                    mCappedArcLeft.SetVisible(value);
                }

                if (mCappedArcRight != null){
                    mCappedArcRight.SetVisible(value);
                }

                if(mCappedArcLeftRadar != null){
                    mCappedArcLeftRadar.SetVisible(value);
                }

                if(mCappedArcRightRadar != null){
                    mCappedArcRightRadar.SetVisible(value);
                }
            }
        }

        public void Init(Ship target, GameView gameView, IContext context, string viewport)
        {
            mGameView = gameView;
            mTargetShip = target;
            mCollisionRadius = (float)mTargetShip.CurrentContext["type.collisionRadius"];
            mArcRad = (float)context["slotType.arc"] * DEGTORAD;

            // Participant 0 uses the shipcombatui shapes and every other participant uses
            // shipenemycombatui. The cast throws if the ship's controller is not a
            // CombatShipController.
            string path = ((CombatShipController)target.Controller).ParticipantIndex == 0 ? "ui/shapes/shipcombatui/" : "ui/shapes/shipenemycombatui/";

            mCappedArcLeft = new CappedArc();
            mCappedArcLeft.init(mGameView, path, "circle.txt", "arccap.txt", viewport);

            mCappedArcRight = new CappedArc();
            mCappedArcRight.init(mGameView, path, "circle.txt", "arccap.txt", viewport);
            
            // The radar copies use radar-specific circle and cap shapes and always go to the
            // radarships viewport, whatever viewport was passed in.
            mCappedArcLeftRadar = new CappedArc();
            mCappedArcLeftRadar.init(mGameView, path, "circle_radar.txt", "arccap_radar.txt", "radarships");

            mCappedArcRightRadar = new CappedArc();
            mCappedArcRightRadar.init(mGameView, path, "circle_radar.txt", "arccap_radar.txt", "radarships");
        }

        public override void Dispose()
        {
            base.Dispose();
            SafeDispose(ref mCappedArcLeft);
            SafeDispose(ref mCappedArcRight);
            SafeDispose(ref mCappedArcLeftRadar);
            SafeDispose(ref mCappedArcRightRadar);
        }

        public void OnUpdate()
        {
            // Example: a Max of 500 with a collision radius of 40 renders out to 540, and a
            // Direction of 90 becomes about 1.571 radians.
            CombatShipController.WeaponRangeMinMax tWeaponRangeMinMax = mTargetShip.ShipController.MinMaxWeaponRange;
            float min = tWeaponRangeMinMax.Min;
            float max = tWeaponRangeMinMax.Max + mCollisionRadius;
            float curAngle = (float)mTargetShip.ShipController.Direction * DEGTORAD;
            Vector2 curPos = mTargetShip.Pos;

            // The left and right arcs differ only in their -90 and +90 degree offsets from the
            // heading.
            mCappedArcLeft.Render(curPos.x, curPos.y, curAngle,
                                  LEFT_ARC_DIR, mArcRad, min, max);         

            mCappedArcRight.Render( curPos.x, curPos.y, curAngle,
                                    RIGHT_ARC_DIR, mArcRad, min, max);         
			
            mCappedArcLeftRadar.Render(curPos.x, curPos.y, curAngle,
			                           LEFT_ARC_DIR, mArcRad, min, max);         
			
            mCappedArcRightRadar.Render(curPos.x, curPos.y, curAngle,
			                            RIGHT_ARC_DIR, mArcRad, min, max);         
        }

        /// <summary>
        /// Applies one alpha value to all four arcs.
        /// </summary>
        public float Alpha
        {
            set
            {
                mCappedArcLeft.Alpha = value;
                mCappedArcRight.Alpha = value;
				
                mCappedArcLeftRadar.Alpha = value;
                mCappedArcRightRadar.Alpha = value;
            }
        }
    }
}
