/*
 * A meta-view object for a planet whose on-screen size comes from a 3D background camera. Each
 * frustum test first recomputes the entity radius and the dynamic effect scale by projecting the
 * planet's small size through that camera. It then tests a circle 1.4 times that radius against
 * the view frustum. The object can also register with the Scheduler for updates, guarded by a flag
 * that OnDone and Dispose clear.
 */
using System;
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
using Game.Entity.Meta;

namespace Game.Entity.Meta
{
	public class MetaCelestial : MetaObject, ISchedule
	{
		private const float ProjectedRadiusScale = 2.5f;
		private const float ViewFrustumRadiusScale = 1.4f;

        public GlobalParams.PlanetParams PlanetParams;

		private float mEntityRadius = 0;
		private bool mRegisteredForUpdate = false;

		public override void Dispose()
		{
			UnRegisterForUpdate();
			base.Dispose();
		}

        private void UpdateEntityRadius(float x, float y)
        {
            float tempX = x;
            float tempY = y;
            // Clamping works on copies, so the caller's coordinates stay unchanged for the
            // visibility test that follows.
            mView.mGameRenderAction.ViewFrustum.ClampToFrustum(ref tempX, ref tempY, 0.2f);
            float dist =  Vector3.Dot(new Vector3(tempX, tempY, 0) - mView.mBackgroundPlanetCamera.transform.position, mView.mBackgroundPlanetCamera.transform.forward );

            // Positions at about the camera plane or behind it give zero radius and scale, which
            // avoids dividing by a near-zero distance.
            if (dist > .1f)
            {
                float fovRadians = (float)Math.PI / 180.0f * mView.mBackgroundPlanetCamera.fieldOfView;

                // For example, SizeSmall 1, a 45 degree field of view (tangent 1) and distance 10
                // give 0.1, which becomes 0.25 times the orthographic size.
                float pixelRadius = PlanetParams.SizeSmall * (1 / Mathf.Tan(fovRadians)) / dist;
                mEntityRadius = pixelRadius * ProjectedRadiusScale * mView.mGameCamera.orthographicSize;
                mDynamicFxScale = mEntityRadius;
            }
            else
            {
                mDynamicFxScale = 0;
                mEntityRadius = 0;
            }
        }

        protected override bool IsInViewFrustum(float x, float y)
		{
            UpdateEntityRadius(x, y);
			bool in_frustum = mView.mGameRenderAction.ViewFrustum.IsCircleVisible(x, y, mEntityRadius * ViewFrustumRadiusScale);
			if (!in_frustum)
				mDynamicFxScale = 0;
			return in_frustum;
		}

		protected void RegisterForUpdate()
		{
			if (!mRegisteredForUpdate)
			{
				mRegisteredForUpdate = true;
				Singleton<Scheduler>.Inst.Register(this);
			}
		}

		protected void UnRegisterForUpdate()
		{
			if (mRegisteredForUpdate)
			{
				mRegisteredForUpdate = false;
				Singleton<Scheduler>.Inst.Unregister(this);
			}
		}

		public void OnDone()
		{
			mRegisteredForUpdate = false;
		}

		public virtual bool OnUpdate(float dt)
		{
			return true;
		}
	}
}
