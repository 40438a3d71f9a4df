/*
 * Draws a circle marker as an additive arc shape whose radius and position glide toward targets
 * that the caller sets. Init builds the shape, and SetRadius and SetPosition record the targets
 * with their timing. Each Update steps the current values toward those targets and pushes the
 * result to the shape in iso space.
 */
using Game.Entity;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using UnityEngine;
using Lib.Core;

namespace Game.Visual
{
    //----------------------------------------------------------------------------
    // DebugCircle
    //----------------------------------------------------------------------------
    class DebugCircle : Disposable
    {
        GfxShape mShape;
        /// <summary>
        /// A negative radius marks the circle as not yet updated, so the first Update snaps
        /// straight to the target radius.
        /// </summary>
        float mRadius = -1.0f;
        uint mRadiusAnimTime;
        float mTargetRadius;
        uint mTargetPosTime;
        UnityEngine.Vector2 mTargetPos;
        UnityEngine.Vector2 mPos;

        public DebugCircle() { }

        public void Init(UnityEngine.Color32 color)
        {
            ShapeDescr descr = new ShapeDescr();
            descr.Type = ShapeDescr.ShapeType.Arc;
            descr.AlphaBlendMode = Gfx.AlphaBlend.Add;
            descr.Color = color;
            descr.Url = "ui/shapes/shapesatlas.txt:ui/shapes/textures/arccapfilldown";
            mShape = new GfxShape();
            mShape.Init(descr, "shipstop");
            mShape.SetArcRadiuses(0.0f, 0.0f, 0.0f, 0.0f);
        }

        public override void Dispose()
        {
            if (mShape != null)
            {
                mShape.Dispose();
                mShape = null;
            }
            base.Dispose();
        }

        public void SetRadius(float radius, uint animTime = 0)
        {
            // The animation time restarts only when the target changes, so passing the same radius
            // again does not restart the glide.
            if(mTargetRadius != radius)
            {
                mTargetRadius = radius;
                mRadiusAnimTime = animTime;
            }
        }

        public void SetPosition(UnityEngine.Vector2 pos, uint targetTime = 0)
        {
            if(mTargetPos.x != pos.x || mTargetPos.y != pos.y)
            {
                mTargetPos = pos;
                mTargetPosTime = targetTime;
            }
        }

        public bool Visible
        {
            set
            {
                if (mShape != null)
                {
                    mShape.Visible = value;
                }
            }
        }

        public UnityEngine.Vector2 Pos
        {
            get { return mPos; }
            set { mPos = value; }
        }

        public UnityEngine.Vector2 TargetPos
        {
            get { return mTargetPos; }
            set { mTargetPos = value; }
        }

        /// <summary>
        /// Init must run before Update, because the shape is used here without a null check.
        /// </summary>
        public void Update(uint currTime, uint dt)
        {
            // Update Radius
            if (mRadiusAnimTime >= dt)
                mRadiusAnimTime -= dt;
            else
                mRadiusAnimTime = 0;
            
            // Init
            if (mRadius < 0.0f)
            {
                mRadius = mTargetRadius;
            }

            // Update dt g/times for Movement/Scaling
            mRadius = mRadiusAnimTime > 0 ? Mathf.Lerp(mRadius, mTargetRadius, (float)dt / (float)mRadiusAnimTime) : mTargetRadius;
            // Position moves by dt over the time left until mTargetPosTime, or snaps once currTime
            // passes it: from 0 toward 10 with 100 left and dt 50, it lands on 5.
            mPos = currTime > mTargetPosTime ? mTargetPos : Vector2.Lerp(mPos, mTargetPos, (float)dt / (float)(mTargetPosTime - currTime) );
            
            // Circle
            float radius = 1.0f; //server space
            float radiusX = FxManager.mIso.serverToIsoLength(radius, 0, mRadius);
            float radiusY = FxManager.mIso.serverToIsoLength(0, radius, mRadius);
            mShape.SetArcPosition(mPos.x, mPos.y);
            mShape.SetArcRadiuses(0.0f, 0.0f, radiusX, radiusY);
        }
    }
}
