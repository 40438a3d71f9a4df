using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Descriptor.Combat;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

namespace Game.Entity.Combat
{
	// The look of one beam weapon (a CombatBeamWeaponController) of a ship or module, drawn by its owner's
	// BeamWeaponVisualArray. Its descriptor (BeamWeaponDesc) comes from the beam type's "visualFriendly"
	// (for the player's side) or "visual" entry; its shapes are drawn from the source slot to the target.
	// When the beam switches on, its front runs out from the source (SpeedStart) and the trigger and
	// target effects are (re)created; when it switches off it is "finishing": its back runs after the
	// front (SpeedEnd) until it reaches the target. The charge effect is due again for the next warm-up.
	public class BeamWeaponVisual : Disposable
	{
		private CombatBeamWeaponController mController;
		private bool mIsVisualFriendly;
		private BeamWeaponDesc mDesc;
		private GfxShape[] mShapes;

		private float mTargetPosX;
		private float mTargetPosY;
		private float mDistanceFromSourceFront;
		private float mDistanceFromSourceBack;

		public CombatBeamWeaponController Controller
		{
			get { return mController; }
		}

		public BeamWeaponDesc Desc
		{
			get { return mDesc; }
		}

		public GfxShape[] Shapes
		{
			get { return mShapes; }
		}

		public bool Active
		{
			get { return mController != null && mController.Active; }
		}

		// the beam has switched off and its back is still travelling to the target
		public bool Finishing
		{
			get { return mController != null && mController.Finishing; }
			set
			{
				if (mController != null)
				{
					mController.Finishing = value;
				}
			}
		}

		// where the beam ends (iso coordinates): the target, or the point it was fired at
		public float TargetPosX
		{
			get { return mTargetPosX; }
		}

		public float TargetPosY
		{
			get { return mTargetPosY; }
		}

		public float DistanceFromSourceFront
		{
			get { return mDistanceFromSourceFront; }
		}

		public float DistanceFromSourceBack
		{
			get { return mDistanceFromSourceBack; }
			set { mDistanceFromSourceBack = value; }
		}

		// the beam has an object to hit (else it was fired at a point and misses)
		public bool HittingTarget
		{
			get { return mController != null && mController.Target != null; }
		}

		public bool IsUntargetted
		{
			get { return !HittingTarget; }
		}

		public bool TriggerChargeFx { get; set; }
		public uint TriggerChargeFxId { get; set; }
		public bool TriggerTriggerFx { get; set; }
		public uint TriggerFxId { get; set; }
		public bool UpdateTargetFx { get; set; }
		public uint TargetFxId { get; set; }

		// owner: the ship or module the beam belongs to (its array draws the beam from the owner's slot)
		public void Init(CombatBeamWeaponController controller, ICombatEntity owner, bool isVisualFriendly)
		{
			mController = controller;
			mIsVisualFriendly = isVisualFriendly;
			TriggerChargeFx = true;

			mController.OnActiveStateChanged += OnActiveStateChanged;
			mController.OnTargetChanged += OnTargetChanged;
			if (mController.Active)
			{
				OnActiveStateChanged(true);
			}

			string url = null;
			if (mIsVisualFriendly)
			{
				mController.CurrentContext.TryGetValue("type.visualFriendly", out url);
			}
			if (string.IsNullOrEmpty(url))
			{
				mController.CurrentContext.TryGetValue("type.visual", out url);
			}
			if (!string.IsNullOrEmpty(url))
			{
				Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make(OnDescLoaded));
			}
		}

		private void OnDescLoaded(Descr descr)
		{
			BeamWeaponDesc desc = descr as BeamWeaponDesc;
			if (IsDisposed || desc == null)
			{
				return;
			}
			mDesc = desc;

			int count = desc.Shapes != null ? desc.Shapes.Length : 0;
			GfxShape[] shapes = new GfxShape[count];
			for (int i = 0; i < count; i++)
			{
				shapes[i] = new GfxShape();
				shapes[i].Init(desc.Shapes[i], desc.Viewport);
				shapes[i].Visible = false;
			}
			mShapes = shapes;
		}

		private void OnActiveStateChanged(bool active)
		{
			if (active)
			{
				mDistanceFromSourceFront = 0f;
				mDistanceFromSourceBack = 0f;
				TriggerTriggerFx = true;
				UpdateTargetFx = true;
			}
			else
			{
				// the next warm-up shows the charge again
				TriggerChargeFx = true;
			}
		}

		private void OnTargetChanged(CombatObjectController target)
		{
			UpdateTargetFx = true;
		}

		// moves the beam on by dt seconds; false when there is nothing to draw
		// (slot and weapon: the source slot on the owner, and the weapon in it)
		public bool Update(float dt, IWeaponComponentController weapon, Vector2 slotPos)
		{
			if (mDesc == null || weapon == null || !UpdateTargetPos())
			{
				return false;
			}
			if (Active)
			{
				mDistanceFromSourceFront += mDesc.SpeedStart * dt;
			}
			else if (Finishing)
			{
				mDistanceFromSourceBack += mDesc.SpeedEnd * dt;
			}
			return Active || Finishing;
		}

		private bool UpdateTargetPos()
		{
			GameView view = Singleton<RootView>.Inst.CurrentView as GameView;
			if (view == null || view.Iso == null)
			{
				return false;
			}

			Vector2 serverPos;
			CombatObjectController target = mController.Target;
			if (target != null)
			{
				Lib.Engine.Entity.Entity entity = view.GetEntityFromController(target);
				Ship ship = entity as Ship;
				Base.Module module = entity as Base.Module;
				if (ship != null)
				{
					serverPos = ship.GetServerPos();
				}
				else if (module != null)
				{
					serverPos = module.GetServerPos();
				}
				else
				{
					return false;
				}
			}
			else
			{
				serverPos = new Vector2(mController.FirePosX, mController.FirePosY);
			}

			Vector2 isoPos = view.Iso.serverToIsoCoords(serverPos.x, serverPos.y);
			mTargetPosX = isoPos.x;
			mTargetPosY = isoPos.y;
			return true;
		}

		public override void Dispose()
		{
			if (mController != null)
			{
				mController.OnActiveStateChanged -= OnActiveStateChanged;
				mController.OnTargetChanged -= OnTargetChanged;
				mController = null;
			}

			FxManager fxManager = Singleton<Gfx>.Inst.FxManager;
			if (fxManager != null)
			{
				if (TargetFxId != 0)
				{
					fxManager.DisposeFxObjectInternalId(TargetFxId);
				}
				if (TriggerFxId != 0)
				{
					fxManager.DisposeFxObjectInternalId(TriggerFxId);
				}
				if (TriggerChargeFxId != 0)
				{
					fxManager.DisposeFxObjectInternalId(TriggerChargeFxId);
				}
			}
			TargetFxId = TriggerFxId = TriggerChargeFxId = 0;

			SafeDispose(ref mShapes);
			mDesc = null;
			base.Dispose();
		}
	}
}
