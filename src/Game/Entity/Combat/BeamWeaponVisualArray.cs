/*
 * Draws the beams of one combat entity's beam weapons, with one BeamWeaponVisual for each added
 * controller. Init must run before Add, because each new visual is set up with the stored owner
 * and friendly flag. TriggerWarmpUpFx starts and stretches the charge effect. Render runs each
 * frame: it finds each weapon's slot position on the owning module or ship and lets the visual
 * update itself. It then lays the line shapes from the beam's back point to its end point and
 * keeps the charge, trigger and target effects in place. Effects are tracked by FxManager id, and
 * 0 means none.
 */
using Lib.Core.Logging;
using Lib.Core.Process;

using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;

using Lib.Core.Math;
using Lib.Core.Utils;

using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Controllers;

using Game.Descriptor.Combat;
using Game.Descriptor;


using System.Collections.Generic;

using Lib.Engine.Graphics;
using Lib.Engine;
using Lib.Core;
using UnityEngine;

namespace Game.Entity.Combat {
	public class BeamWeaponVisualArray : Disposable {
		private static Logger log = Log.GetLoggerForClass(typeof(BeamWeaponVisualArray));

		private ICombatEntity mOwner;
		private bool mIsVisualFriendly;

		/// <summary>
		/// Owned visuals. Clear disposes and empties the list, while Dispose disposes it and drops
		/// the reference.
		/// </summary>
		private List<BeamWeaponVisual> mBeamWeapons = new List<BeamWeaponVisual>();

		public BeamWeaponVisualArray() {
		}

		public void Init(ICombatEntity owner, bool isVisualFriendly) {
			mOwner = owner;
			mIsVisualFriendly = isVisualFriendly;
		}

		public override void Dispose() {
			base.Dispose();

			mOwner = null;
			SafeDispose(ref mBeamWeapons);
		}

		public void Clear() {
			SafeDisposeAndClear(mBeamWeapons);
		}

		public void Add(CombatBeamWeaponController controller) {
			var weapon = new BeamWeaponVisual();
			weapon.Init(controller, mOwner, mIsVisualFriendly);

			mBeamWeapons.Add(weapon);
		}

		/// <summary>
		/// Takes the emitter position. Each visual whose TriggerChargeFx flag is set gets a new
		/// charge effect there, and the flag is cleared, so a second call does not create another
		/// effect.
		/// </summary>
		public void TriggerWarmpUpFx(float posx, float posy) {
			if (mBeamWeapons != null) {
				FxManager fxManager = Singleton<Gfx>.Inst.FxManager;

				int numWeapons = mBeamWeapons.Count;
				for (int i = 0; i < numWeapons; i++) {
					var weapon = mBeamWeapons[i];
					if (weapon == null || weapon.Desc == null)
						continue;

					if (weapon.TriggerChargeFx) {
						weapon.TriggerChargeFx = false;

						weapon.TriggerChargeFxId = fxManager.CreateFxObjectInternal(weapon.Desc.ChargeFx, posx, posy, FxObject.Flag.None);
					}

					// Any live charge effect, new or old, has its lifetime reset to the charge-up
					// duration on every call. Its sprites run at 1/duration speed, so a 2 second
					// charge gives a multiplier of 0.5.
					if (weapon.TriggerChargeFxId != 0) {
						FxObject fxObject = fxManager.GetFxObjectInternalId(weapon.TriggerChargeFxId);

						if (fxObject != null) {
							fxObject.TimeToLive = weapon.Desc.ChargeUpDuration;
							fxObject.TotalLiveTime = weapon.Desc.ChargeUpDuration;

							fxObject.Update(0.001f, fxManager);

							if (fxObject.Sprites != null) {
								for (int fxStepIndex = 0; fxStepIndex < fxObject.Sprites.Count; fxStepIndex++) {
									fxObject.Sprites[fxStepIndex].LifeTimeMultiplier = 1.0f / weapon.Desc.ChargeUpDuration;
								}
							}
						}
					}
				}
			}
		}

		public void Render(float posX, float posY, float slotVisualScale) {
			var fxm = Singleton<Gfx>.Inst.FxManager;
			float dt = TimeManager.GetDt();

			float startPosX = posX;
			float startPosY = posY;

			int numWeapons = mBeamWeapons.Count;
			for (int i = 0; i < numWeapons; i++) {
				var visual = mBeamWeapons[i];

				if (visual.Desc == null || visual.Shapes == null)
					continue;

				CombatComponentController slotController = null;
				Vector2 slotPos = Vector2.zero;

				// A visual is drawn only while it is active or finishing. The owner checks below
				// and visual.Update can still turn this off.
				bool render = (visual.Active || visual.Finishing);

				// For a module owner, the slot is found through the controller's server slot index
				// and its fullSlotId context entry. The start point is posX + scale * slot
				// position: posX 100, scale 2 and slot x 5 give 110. Modules also add the
				// descriptor's SourceOffsetY to y. Without a slot the beam is not drawn.
				if (mOwner.Controller is CombatModuleController moduleController && mOwner is Base.Module module) {
					slotController = moduleController.GetComponentByServerIndex(visual.Controller.SlotId);

					if (slotController != null && slotController.CurrentContext != null && slotController.CurrentContext.TryGetValue("fullSlotId", out string slotId)) {
						SlotDescr.Slot slot = module.GetSlotData(slotId);

						slotPos.Set(slot.Position.Val.x, slot.Position.Val.y);

						startPosX = posX + slotVisualScale * slotPos.x;
						startPosY = posY + slotVisualScale * slotPos.y + visual.Desc.SourceOffsetY;

					} else {
						render = false;
					}
				} else if (mOwner.Controller is CombatShipController shipController && mOwner is Ship ship) {
					slotController = shipController.GetShipComponentByServerIndex(visual.Controller.SlotId);

					if (slotController != null && slotController.CurrentContext != null && slotController.CurrentContext.TryGetValue("fullSlotId", out string slotId)) {
						slotPos = ship.GetWeaponSlotPosition(slotId);

						startPosX = posX + slotVisualScale * slotPos.x;
						startPosY = posY + slotVisualScale * slotPos.y;

					} else {
						render = false;
					}
				} else {
					render = false;
				}

				// Only a weapon component controller lets the visual advance its state, and its
				// return value decides whether the visual is still drawn.
				if (render && slotController is IWeaponComponentController weaponController) {
					render = visual.Update(dt, weaponController, slotPos);
				}

				float staticEndPosX = visual.TargetPosX;
				float staticEndPosY = visual.TargetPosY;

				float dirX = staticEndPosX - startPosX;
				float dirY = staticEndPosY - startPosY;

				float dist = Mathf.Sqrt(dirX * dirX + dirY * dirY);

				// The direction is normalised only when its length is above 1. A shorter vector is
				// kept as it is, so the shift along it stays tiny and there is no division by a
				// near-zero length.
				if (dist > 1f) {
					dirX /= dist;
					dirY /= dist;
				}

				// scale based on source offset
				startPosX += dirX * visual.Desc.SourceOffset;
				startPosY += dirY * visual.Desc.SourceOffset;

				// update charge fx
				if (visual.TriggerChargeFxId != 0) {
					FxObject fxObject = fxm.GetFxObjectInternalId(visual.TriggerChargeFxId);
					if (fxObject != null) {
						fxObject.PosX = startPosX;
						fxObject.PosY = startPosY;
					} else {
						visual.TriggerChargeFxId = 0;
					}
				}

				if (render) {
					// dist_fin is the beam length after the source shift. When the back of the
					// beam reaches it, the back is clamped there and Finishing ends.
					float dist_fin = dist - visual.Desc.SourceOffset;

					if (visual.DistanceFromSourceBack >= dist_fin) {
						visual.DistanceFromSourceBack = dist_fin;
						visual.Finishing = false;
					}

					bool missing = false;
					// missing is set while the front of the beam has not yet covered the distance
					// to the target. It stops the target effect from being created in this frame.
					if (visual.DistanceFromSourceFront < dist) {
						dist = visual.DistanceFromSourceFront; //hack for missing shot
						missing = true;
					}

					float endPosX = startPosX + dirX * dist_fin;
					float endPosY = startPosY + dirY * dist_fin;

					float backPosX = startPosX + dirX * visual.DistanceFromSourceBack;
					float backPosY = startPosY + dirY * visual.DistanceFromSourceBack;

					// Each shape is a line from the target end to the trailing back point, so its
					// visible length is dist_fin minus DistanceFromSourceBack.
					int numShapes = visual.Shapes.Length;
					for (int shapeIndex = 0; shapeIndex < numShapes; shapeIndex++) {
						GfxShape shape = visual.Shapes[shapeIndex];

						shape.Visible = true;

						shape.SetLine(endPosX, endPosY, backPosX, backPosY);
						shape.Update(dt);
					}

					// The trigger effect is created once at the back point, flagged when the
					// target is a ship. After that it follows the back point while the beam is
					// active. Its id is dropped once the effect is gone or the beam is inactive.
					if (visual.TriggerTriggerFx) {
						visual.TriggerTriggerFx = false;

						visual.TriggerFxId = fxm.CreateFxObjectInternal(visual.Desc.TriggerFx, backPosX, backPosY, (visual.Controller.TargetIsShip ? FxObject.Flag.TargetShip : FxObject.Flag.None));
					} else if (visual.TriggerFxId != 0) {
						FxObject fxObject = fxm.GetFxObjectInternalId(visual.TriggerFxId);

						if (fxObject != null && visual.Active) {
							fxObject.PosX = backPosX;
							fxObject.PosY = backPosY;
						} else {
							visual.TriggerFxId = 0;
						}
					}

					// The target effect is rebuilt when asked for, or when a targeted beam has
					// none yet, but not while missing. In that case UpdateTargetFx stays set, so
					// the rebuild is tried again next frame. The old effect is disposed first, and
					// HittingTarget chooses between the hit effect and the miss effect.
					if (visual.UpdateTargetFx || (!visual.IsUntargetted && visual.TargetFxId == 0)) {
						if (!missing) {
							FxObject.Flag fxFlags = (visual.Controller.TargetIsShip ? FxObject.Flag.TargetShip : FxObject.Flag.None);

							fxFlags |= (visual.Controller.TargetShielded ? FxObject.Flag.TargetShielded : FxObject.Flag.None);

							if (visual.HittingTarget) {
								fxm.DisposeFxObjectInternalId(visual.TargetFxId);
								visual.TargetFxId = fxm.CreateFxObjectInternal(visual.Desc.TargetFx, endPosX, endPosY, fxFlags);
							} else {
								fxm.DisposeFxObjectInternalId(visual.TargetFxId);
								visual.TargetFxId = fxm.CreateFxObjectInternal(visual.Desc.TargetMissFx, endPosX, endPosY, fxFlags);
							}

							visual.UpdateTargetFx = false;

						} else {
							FxObject fxObject = fxm.GetFxObjectInternalId(visual.TargetFxId);

							if (fxObject != null) {
								fxObject.PosX = endPosX;
								fxObject.PosY = endPosY;
							}
						}
					} else {
						FxObject fxObject = fxm.GetFxObjectInternalId(visual.TargetFxId);

						if (fxObject != null) {
							fxObject.PosX = endPosX;
							fxObject.PosY = endPosY;
						}
					}
				} else {
					// A visual that is still active or finishing but is not drawn gets logged as
					// an error.
					if (visual.Active || visual.Finishing) {
						// for debugging
						log.Error("Cancel rendering");
					}

					// Hidden visuals lose their shapes and their target effect. The charge and
					// trigger effect ids are left as they are.
					if (visual.Shapes != null) {
						int numShapes = visual.Shapes.Length;
						for (int shapeIndex = 0; shapeIndex < numShapes; shapeIndex++) {
							visual.Shapes[shapeIndex].Visible = false;
						}
					}

					if (visual.TargetFxId != 0) {
						fxm.DisposeFxObjectInternalId(visual.TargetFxId);
						visual.TargetFxId = 0;
					}
				}
			}
		}
	}
}
