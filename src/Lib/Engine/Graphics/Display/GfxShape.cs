/*
 * Shape drawn through a viewport's shared shape atlas instance, with line endpoints and arc
 * parameters. An arc also keeps its position and rotation on its own GameObject. Init looks up the
 * viewport, registers the shape with the atlas instance and computes texture coordinates from the
 * descriptor's atlas frame. Update advances the frame animation, the U scrolling and the U
 * scaling. Setters that change what is drawn call SetDirty, which sets the atlas instance's Dirty
 * flag. The texture coordinate code reads mShapeAtlasInstance, so Init must have found a viewport
 * before TimeAccum or ResetAnim is used.
 */
using System;
using UnityEngine;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics.Display
{
    public class GfxShape : Core.Process.Disposable
    {
        public bool Visible
        {
            get { return mVisible; }
            set
            {
                // The atlas is marked dirty only when the value actually changes.
                if (mVisible != value)
                {
                    mVisible = value;
                    SetDirty();
                }
            }
        }

        public Color32 Color
        {
            get { return mColor; }
            set
            {
                mColor = value;
                // The float copy is kept in step with the byte color for ColorF.
                mColorF = Color32Utils.ToColor(mColor);
                SetDirty(); ;
            }
        }

        public Color ColorF { get { return mColorF; } }

        public int NumQuads
        {
            get { return mNumQuads; }
            set
            {
                // Marks the atlas dirty even when the new count equals the old one.
                mNumQuads = value;
                SetDirty();
            }
        }
        public float StartX
        {
            get;
            private set;
        }
        public float StartY 
        {
            get;
            private set;
        }
        public float EndX 
        { 
            get;
            private set;
        }
        public float EndY
        {
            get;
            private set;
        }
        public float Width
        {
            get;
            private set;
        }

        // Arc Properties
        public float StartAngle
        {
            get;
            private set;
        }
        public float AngleRange
        {
            get;
            private set;
        }

        public float InsideRadiusX
        {
            get;
            private set;
        }

        public float InsideRadiusY
        {
            get;
            private set;
        }

        public float OutsideRadiusX
        {
            get;
            private set;
        }
        public float OutsideRadiusY
        {
            get;
            private set;
        }

        // UV Properties
        public float MinU
        {
            get;
            private set;
        }

        public float MinV
        {
            get;
            private set;
        }

        public float MaxU
        {
            get;
            private set;
        }
        public float MaxV
        {
            get;
            private set;
        }
        public float UScale
        {
            get;
            private set;
        }
        public float VScale
        {
            get;
            private set;
        }
        public float UOffset
        {
            get;
            private set;
        }
        public float VOffset
        {
            get;
            private set;
        }

        public float TimeAccum
        {
            get { return mTimeAccum; }
            set 
            {
                mTimeAccum = value;
                // Example: FrameSpeed 0.1 and 4 frames with TimeAccum 0.55 gives (int)5.5 = 5, and
                // 5 % 4 selects frame 1.
                mCurrentFrame = (int)(TimeAccum / Descr.FrameSpeed) % Descr.NumFrames;
                UpdateUVs();
            }
        }

        public GfxShapeAtlasInstance ShapeAtlasInstance
        {
            get { return mShapeAtlasInstance; }
        }

        public ShapeDescr Descr
        {
            get;
            private set;
        }

        private bool mVisible = true;
        private Color32 mColor = Color32Utils.White;
        private Color mColorF = UnityEngine.Color.white;
        private int mNumQuads = 16;

        /// <summary>
        /// Share id passed to the viewport when the atlas instance is fetched; Clone reuses it.
        /// </summary>
        private int mShapeShareId;
        /// <summary>
        /// V height of one frame when the atlas frame holds NumFrames frames stacked vertically;
        /// stays 0 until Init finds atlas info.
        /// </summary>
        private float mFrameHeight = 0;


        private void SetDirty()
        {
            // There is no atlas instance before Init finds a viewport, and then the call does
            // nothing.
            if (mShapeAtlasInstance != null)
            {
                mShapeAtlasInstance.Dirty = true;
            }
        }

        public override void Dispose()
        {
            if (mShapeAtlasInstance != null)
            {
                // Unregisters from the atlas instance before dropping the reference to it.
                mShapeAtlasInstance.RemoveShape(this);
                mShapeAtlasInstance = null;
            }
            // Only arc shapes create a GameObject in Init.
            if (GameObject != null)
            {
                GameObject.Destroy(GameObject);
                GameObject = null;
            }

            Descr = null;
            base.Dispose();
        }

        public GfxShape Clone(string viewportName = null)
        {
            GfxShape shape = new GfxShape();
           
            // The clone gets the same descriptor and share id. Without a viewport name it uses
            // this shape's viewport, which needs this shape to have an atlas instance.
            shape.Init(Descr, (viewportName != null ? viewportName : mShapeAtlasInstance.Viewport.Name), mShapeShareId);
            return shape;
        }

        public void SetColorIgnoreAlpha(Color32 col)
        {
            // Alpha is kept; only red, green and blue are replaced.
            mColor.r = col.r;
            mColor.b = col.b;
            mColor.g = col.g;

            mColorF = Color32Utils.ToColor(mColor);
            SetDirty();
        }

        public void SetAlpha(byte a)
        {
            mColor.a = a;
            mColorF = Color32Utils.ToColor(mColor);
            SetDirty();
        }

        public void SetWidth(float width)
        {
            this.Width = width;
        }
        
		public void SetLine(float startx, float starty, float endx, float endy)
		{
			this.StartX = startx;
			this.StartY = starty;
			this.EndX = endx;
			this.EndY = endy;
		}

        public void SetArcPosition(float posx, float posy)
        {
            this.StartX = posx;
            this.StartY = posy;
            // An arc also moves its GameObject to the new position, in its parent's local space.
            if (GameObject != null)
            {
                GameObject.transform.localPosition = new Vector3(posx, posy, 0);
            }
        }

        public void SetArcAngles(float start, float range)
        {
            this.StartAngle = start;
            if (GameObject != null)
            {
                // radians to degrees
                GameObject.transform.localEulerAngles = new Vector3(0, 0, start * 57.295776f);
            }
            
            // The range marks the atlas dirty only when it changes by more than 0.001, so tiny
            // float differences leave it untouched.
            if (Mathf.Abs(range - AngleRange) > 0.001f )
            {
                this.AngleRange = range;
                SetDirty();
            }
        }

        public void SetArcRadiuses(float insideX, float insideY, float outsideX, float outsideY)
        {
            this.InsideRadiusX = insideX;
            this.InsideRadiusY = insideY;
            this.OutsideRadiusX = outsideX;
            this.OutsideRadiusY = outsideY;
            SetDirty();
        }


        private Lib.Engine.Descriptor.AtlasDescr.SpriteInfo mFrame;
        private int mCurrentFrame;
        private float mTimeAccum;

        protected GfxShapeAtlasInstance mShapeAtlasInstance;
        public GameObject GameObject;

        public GfxShape()
        {
            // The defaults describe a full turn (angle range 2π) with inside radius 1, outside
            // radius 2, width 10 and unscaled UVs.
            UScale = 1.0f;
            VScale = 1.0f;
            AngleRange = (float)(2.0 * System.Math.PI);
            InsideRadiusX = 1.0f;
            InsideRadiusY = 1.0f;
            OutsideRadiusX = 2.0f;
            OutsideRadiusY = 2.0f;
            Width = 10.0f;
        }

        private static Vector3 mStaticVec3 = new Vector3();


        public void Init(ShapeDescr shapeDescr, string viewportName, int shapeShareId = 0)
        {
            Descr = shapeDescr;
            mShapeShareId = shapeShareId;
            if (shapeDescr.Type == ShapeDescr.ShapeType.Arc)
            {
                // Only arcs get a GameObject, named after the descriptor Url.
                GameObject = new GameObject(shapeDescr.Url);
            }

            GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
            if (viewport != null)
            {
                // The atlas instance is requested with the Url, the descriptor and the share id.
                // UpdateUVs runs here and again once the frame info has been read.
                mShapeAtlasInstance = viewport.GetShapeAtlasInstance(shapeDescr.Url, shapeDescr, shapeShareId);
                UpdateUVs();
                mShapeAtlasInstance.AddShape(this);

                // Color and width are taken from the descriptor each time Init runs.
                Color = shapeDescr.Color;
                SetWidth(shapeDescr.Width);
                GfxTextureAtlasInfo atlasInfo = mShapeAtlasInstance.TextureAtlas.GetInfo(shapeDescr.AtlasKey, false);
                if (atlasInfo != null)
                {
                    mFrame = atlasInfo.GetInfo(0);
                    // Example: a frame spanning V 0 to 1 with 4 frames gives a frame height of
                    // 0.25.
                    mFrameHeight = (mFrame.Vmax - mFrame.Vmin) / shapeDescr.NumFrames;
                    mCurrentFrame = 0;

                    UpdateUVs();
                }
            }
        }

        public void ResetAnim()
        {
            // Goes through the TimeAccum setter, which also recomputes the UVs for frame 0.
            TimeAccum = 0f;
            mCurrentFrame = 0;
        }

        /// <summary>
        /// Returns true if animation has looped.
        /// </summary>
        public bool Update(float dt)
        {
            bool looped = false;

            if (Descr != null)
            {
                // The game time scale is applied first, so scaled time drives both the animation
                // and the scrolling.
                dt *= Lib.Core.Utils.TimeManager.TimeScale;
                mTimeAccum += dt;

                if (Descr.NumFrames > 1)
                {
                    int previousFrame = mCurrentFrame;
                    mCurrentFrame = (int)(mTimeAccum / Descr.FrameSpeed) % Descr.NumFrames;
                    UpdateUVs();
                    // A loop is reported when the frame index wraps to a lower value, for example
                    // from 3 back to 0.
                    looped = mCurrentFrame < previousFrame;
                    SetDirty();
                }

                // Runs after the frame UVs, so it replaces the MinU from UpdateUVs while keeping
                // the U width. Example: speed 0.5 at time 3.4 gives 1.7, its fraction 0.7 becomes
                // MinU, and MaxU is 0.7 plus the previous width.
                if (Descr.ScrollSpeedU > 0.0f)
                {
                    float uDiff = MaxU - MinU;
                    MinU = Descr.ScrollSpeedU * mTimeAccum;
                    MinU = MinU - (int)MinU;
                    MaxU = MinU + uDiff;
                    SetDirty();
                }

                if (Descr.ScaleU > 0.0f)
                {
                    float dx = EndX - StartX;
                    float dy = EndY - StartY;
                    float dist = (float)System.Math.Sqrt(dx * dx + dy * dy);
                    MaxU = MinU + Descr.ScaleU * dist * 0.01f;
                    SetDirty();
                }
            }
            return looped;
        }

        /// <summary>
        /// Only stores the values; they take effect on the next UpdateUVs, reached through Update,
        /// TimeAccum or Init.
        /// </summary>
        public void UVScaleOffset(float uScale, float vScale, float uOffset, float vOffset)
        {
            this.UScale = uScale;
            this.VScale = vScale;
            this.UOffset = uOffset;
            this.VOffset = vOffset;
        }

        private void UpdateUVs()
        {
            // MinU is moved in by UOffset times the frame's U width, and MaxU lies UScale times
            // that width past the frame's Umin.
            MinU = mFrame.Umin + UOffset * (mFrame.Umax - mFrame.Umin);
            MaxU = mFrame.Umin + (mFrame.Umax - mFrame.Umin) * UScale;
            
            // V picks the current frame's row: with Vmin 0, a frame height of 0.25 and frame 2,
            // MinV is 0.5 and MaxV is 0.75 when VScale is 1 and VOffset is 0.
            MinV = mFrame.Vmin + mFrameHeight * mCurrentFrame + VOffset * mFrameHeight;
            MaxV = MinV + mFrameHeight * VScale;

            // Half pixel adjustment so as to not sample into another cell.
            float adj = mShapeAtlasInstance.TextureAtlas.TextureWidthInv;
            // Each U edge is pulled inward by the atlas's inverse texture width, and each V edge
            // below by its inverse height.
            MinU += adj;
            MaxU -= adj;

            adj = mShapeAtlasInstance.TextureAtlas.TextureHeightInv;
            MinV += adj;
            MaxV -= adj;
            SetDirty();
        }
    }
}
