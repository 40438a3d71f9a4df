using Game.Controllers;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Entity.Combat
{
	// An entity of the battle view that moves freely (a ship), built by EntityManager.LoadParams from the
	// params prefab of its type. It follows its CombatWorldPositionable controller: the controller's server
	// position becomes the entity's iso position, and changes of facing reach OnControllerDirectionUpdated.
	// Its look is a 3D display: the mesh named by the VisualParams on the same prefab (its Url), shown in
	// that params' viewport.
	public class BattleObject : ControlledEntity
	{
		protected GfxDisplay3D mCurrentDisplay3D;

		private CombatWorldPositionable WorldController
		{
			get { return mController as CombatWorldPositionable; }
		}

		public override void Construct(EntityParams p)
		{
			base.Construct(p);

			VisualParams visualParams = p != null ? p.GetComponent<VisualParams>() : null;
			if (visualParams != null && !string.IsNullOrEmpty(visualParams.Url))
			{
				Singleton<Gfx>.Inst.createInstance3D(visualParams.Url, visualParams, Call<GfxDisplay3D>.Make(OnDisplay3DLoaded));
			}
		}

		public override void Init()
		{
			base.Init();
			UpdatePosFromController();
		}

		// the view hands over the controller it created the entity for
		public void InitController(IWorldPositionableController controller)
		{
			InitController(controller as ObjectController);
		}

		private void OnDisplay3DLoaded(GfxDisplay3D display)
		{
			if (IsDisposed)
			{
				display.Dispose();
				return;
			}
			SetDisplay3D(display);
		}

		protected virtual void SetDisplay3D(GfxDisplay3D display)
		{
			if (mCurrentDisplay3D != null && mCurrentDisplay3D != display)
			{
				mCurrentDisplay3D.Dispose();
			}
			mCurrentDisplay3D = display;
		}

		// the type of the object, as its type context names it (ships of one hull share it)
		public string GetTypeString()
		{
			string type = string.Empty;
			if (mController != null && mController.CurrentContext != null)
			{
				mController.CurrentContext.TryGetValue("type.type", out type);
			}
			return type;
		}

		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			CombatWorldPositionable ctrl = WorldController;
			if (ctrl != null)
			{
				ctrl.OnPositionUpdated += OnControllerPositionUpdated;
				ctrl.OnDirectionUpdated += OnControllerDirectionUpdated;
			}
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			CombatWorldPositionable ctrl = WorldController;
			if (ctrl != null)
			{
				ctrl.OnPositionUpdated -= OnControllerPositionUpdated;
				ctrl.OnDirectionUpdated -= OnControllerDirectionUpdated;
			}
		}

		protected override void UpdateController()
		{
			base.UpdateController();
			UpdatePosFromController();
		}

		private void UpdatePosFromController()
		{
			CombatWorldPositionable ctrl = WorldController;
			if (ctrl != null)
			{
				OnControllerPositionUpdated(ctrl.Position);
			}
		}

		private void OnControllerPositionUpdated(Vector2 serverPos)
		{
			GameView view = Singleton<RootView>.Inst.CurrentView as GameView;
			if (view != null && view.Iso != null)
			{
				Pos = view.Iso.serverToIsoCoords(serverPos.x, serverPos.y);
			}
		}

		// the controller turned; dir in degrees, server space
		protected virtual void OnControllerDirectionUpdated(float dir)
		{
		}

		public override bool HasAudioProperty(string key, string value)
		{
			if (mController != null && mController.HasAudioProperty(key, value))
			{
				return true;
			}
			return base.HasAudioProperty(key, value);
		}

		public override void Dispose()
		{
			Disposable.SafeDispose(ref mCurrentDisplay3D);
			base.Dispose();
		}
	}
}
