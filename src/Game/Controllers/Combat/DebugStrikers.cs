using Game.Controllers.Interfaces;
using Game.Visual;
using game.combat.comms;
using Lib.Core.Math;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

namespace Game.Controllers.Combat
{
	// A group of strike craft launched by a weapon (a strikers state: its owner and the owner's slot;
	// Init gets the launching weapon, the area of effect and the owner's side).
	// It is shown as a debug circle of the weapon's area of effect over the unit that launched it,
	// friendly (participant 0) in green, enemy in red; the circle moves with the owner, timed by the
	// battle states, and goes away with DisposeDebug or when the strikers are disposed.
	public class DebugStrikers : CombatObjectController
	{
		private const float SERVER_GRID_SIZE = 100f;

		private int mParticipantIndex = -1;
		private uint mOwnerIndex;
		private DebugCircle mCircle;

		public void Init(IWeaponComponentController weapon, float radius, int participantIndex)
		{
			mParticipantIndex = participantIndex;

			mCircle = new DebugCircle();
			mCircle.Init(mParticipantIndex == 0 ? new Color32(0, 255, 0, 128) : new Color32(255, 0, 0, 128));
			mCircle.SetRadius(radius);
			mCircle.Visible = true;
		}

		public void ProcessState(StrikersState state, uint endStateTime)
		{
			mOwnerIndex = state.ownerInd;
			Vector2 serverPos;
			if (mCircle != null && FxManager.mIso != null && TryGetOwnerServerPos(out serverPos))
			{
				mCircle.SetPosition(FxManager.mIso.serverToIsoCoords(serverPos.x, serverPos.y), endStateTime);
			}
		}

		private bool TryGetOwnerServerPos(out Vector2 pos)
		{
			pos = Vector2.zero;
			if (Controller == null)
			{
				return false;
			}
			CombatObjectController owner = Controller.FindObj<CombatObjectController>(mOwnerIndex.ToString());
			CombatWorldPositionable movable = owner as CombatWorldPositionable;
			if (movable != null)
			{
				pos = movable.Position;
				return true;
			}
			CombatGridPositionalController placed = owner as CombatGridPositionalController;
			if (placed != null)
			{
				// the centre of the module's cells
				Vector2 size = placed.GridRot == 0 ? placed.GridSize : new Vector2(placed.GridSize.y, placed.GridSize.x);
				pos = (placed.GridPos + size * 0.5f) * SERVER_GRID_SIZE;
				return true;
			}
			return false;
		}

		public void Update(uint currTime, uint dt)
		{
			if (mCircle != null && FxManager.mIso != null)
			{
				mCircle.Update(currTime, dt);
			}
		}

		public void DisposeDebug()
		{
			Lib.Core.Process.Disposable.SafeDispose(ref mCircle);
		}

		public override void Dispose()
		{
			DisposeDebug();
			base.Dispose();
		}
	}
}
