/*
 * A meta-view object for a planet base that picks its selection effect and label color from its
 * relation to the local player. When constant data loads for a locally owned base, it may focus
 * the camera on this base. That happens only in a PlanetView that has no selected target and
 * unprocessed init params, and only if those params name no view position or fleet. Selecting the
 * base refreshes the controller's leaderboard score context before the usual selection runs.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Math;
using Lib.Engine.Event;
using Game.Controllers.Meta.Planet;
using Game.Entity.Meta;

namespace Game.Entity.Meta
{
	public class MetaBase : MetaObject
	{
		public MetaBase()
		{
		}

		private static string PLAYER_SELECTION_EFFECT = "fxsystem/hud/meta_default_home_01";
		private static string ENEMY_SELECTION_EFFECT = "fxsystem/hud/meta_default_other_01";

        protected override string SelectedEffectUrl
        {
            get
            {
                if (GetMetaObjectController != null)
                {
                    return GetMetaObjectController.IsOwnedByLocalPlayer ? PLAYER_SELECTION_EFFECT : ENEMY_SELECTION_EFFECT;                    
                }
                // Falls back to the base class effect when no controller is attached.
                return base.SelectedEffectUrl;                
            }
        }

		protected PlanetBaseController BaseController { get { return mController as PlanetBaseController; } }
		

		protected override void OnConstDataLoaded(MetaObjectController obj)
		{
			base.OnConstDataLoaded(obj);

			if (BaseController.IsOwnedByLocalPlayer
                && Singleton<RootView>.Inst.CurrentView is PlanetView
				&& mView != null
				&& mView.SelectedViewTarget == null
				&& !mView.MetaInitParamsProcessed)
			{
				// A nonzero ViewPosition or a fleet id means the init params already choose a
				// focus, so the base leaves the camera alone.
				if (mView.InitParams.ViewPosition == Vector2.zero)
				{
					if (string.IsNullOrEmpty(mView.InitParams.ViewFleetId))
					{
						if (mView.ScrollCamera != null)
						{
							// With a scroll camera the params are marked processed and the camera
							// scrolls now; otherwise the base is only stored as the selected
							// target.
							mView.MetaInitParamsProcessed = true;
							mView.ScrollToMetaObject(this);
						}
						else
						{
							mView.SelectedViewTarget = this;
						}
					}
				}
			}
		}

		public void UpdateLeaderboardScoreContext()
		{
			PlanetBaseController controller = BaseController;
			if (controller == null || controller.IsDisposed)
			{
				return;
			}

			controller.UpdateLeaderBoardScoreContext();
		}

		public override bool MetaObjectSelect()
		{
			UpdateLeaderboardScoreContext();

			return base.MetaObjectSelect();
		}

		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);
			if (mStaticVisual != null)
			{
				// Own bases get the player color, allied ones the allied color, and all others the
				// default color.
				if (BaseController.IsOwnedByLocalPlayer)
				{
					mStaticVisual.Color = mView.BaseTextColorPlayer;
				}
				else if (GetMetaObjectController.IsAlliedWithLocalPlayer)
				{
					mStaticVisual.Color = mView.BaseTextColorAllied;
				}
				else
				{
					mStaticVisual.Color = mView.BaseTextColor;
				}
			}
		}

	}
}
