/*
 * Holds the world-space rectangle an orthographic camera sees and answers overlap tests against it
 * for culling. Update must run each frame before the tests: it derives the bounds from the camera
 * position, its orthographic size and the render aspect, plus a minimum world size from a quality
 * setting. The Is*Visible methods count touching edges as visible, and IsLargerAreaVisible also
 * drops areas below that minimum. For a perspective camera Update does nothing, so the bounds keep
 * their last values, all zero before the first orthographic update.
 */
using Lib.Core.Math;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    [System.Serializable]
    public class GfxViewFrustum
    {
        private float MinX;
        private float MaxX;
        private float MinY;
        private float MaxY;

        private float MinWorldSize; // for culling

        public GfxViewFrustum()
        {
        }

        public float Width
        {
            get { return MaxX - MinX; }
        }

        public float Heigth
        {
            get { return MaxY - MinY; }
        }

        public void Update(Camera camera, GfxRenderAction ra)
        {
            if (camera.isOrthoGraphic)
            {
                bool dbgShrink = (Gfx.Inst.DebugRendering & Gfx.DebugRender.ViewFrustum) != Gfx.DebugRender.None;
                float orthoSize = camera.orthographicSize;
                // Half-width is half-height times aspect: orthoSize 5 on a 1920x1080 target gives
                // about 8.89.
                float orthoWidth = orthoSize * Gfx.Inst.RenderWidth / Gfx.Inst.RenderHeight;

                if (dbgShrink)
                {
                    // Shrinking to 70% makes objects get culled while still on screen, and the
                    // shrunken box is drawn below.
                    orthoWidth *= 0.7f;
                    orthoSize *= 0.7f;
                }

                var pos = camera.transform.position;

                MinX = pos.x - orthoWidth;
                MaxX = pos.x + orthoWidth;
                MinY = pos.y - orthoSize;
                MaxY = pos.y + orthoSize;

                // minimum world size for render culling
                float worldUnitInPixels = camera.orthographicSize / Gfx.Inst.RenderHeight;
                // Uses the unshrunk orthographicSize divided by render height: size 5 at 1080
                // pixels gives about 0.00463, so a threshold of 4 becomes about 0.0185 world
                // units.
                MinWorldSize = Gfx.Inst.QualitySettings.MinSpriteScreenSize * worldUnitInPixels;

                if (dbgShrink)
                {
                    ra.Debug.AddBox2D(MinX, MinY, MaxX - MinX, MaxY - MinY, Color32Utils.DeepPink);
                }
            }
        }

        /// <summary>
        /// Axis-aligned rectangle overlap: the area is rejected only if it lies fully beyond one
        /// edge.
        /// </summary>
        public bool IsAreaVisible(Rect area)
        {
            if (MaxX < area.xMin)
                return false;
            if (MaxY < area.yMin)
                return false;
            if (MinX > area.xMax)
                return false;
            if (MinY > area.yMax)
                return false;
            return true;
        }

        public bool IsLargerAreaVisible(Rect area)
        {
            // Only areas small on both axes are dropped; a long thin area still goes on to the
            // overlap test.
            if (area.width < MinWorldSize && area.height < MinWorldSize)
                return false;

            return IsAreaVisible(area);
        }

        /// <summary>
        /// Same test as the Rect overload, taking a center and a full size that is halved here.
        /// </summary>
        public bool IsAreaVisible(float centerX, float centerY, float width, float height)
        {
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;

            if (MaxX < centerX - halfWidth)
                return false;
            if (MaxY < centerY - halfHeight)
                return false;
            if (MinX > centerX + halfWidth)
                return false;
            if (MinY > centerY + halfHeight)
                return false;

            return true;
        }

        public bool IsPointVisible(float centerX, float centerY)
        {
            if (MaxX < centerX)
                return false;
            if (MaxY < centerY)
                return false;
            if (MinX > centerX)
                return false;
            if (MinY > centerY)
                return false;

            return true;
        }

        /// <summary>
        /// Tests the circle's bounding square, so a circle just off a corner of the view is still
        /// reported visible.
        /// </summary>
        public bool IsCircleVisible(float centerX, float centerY, float radius)
        {
            if (MaxX < centerX - radius)
                return false;
            if (MaxY < centerY - radius)
                return false;
            if (MinX > centerX + radius)
                return false;
            if (MinY > centerY + radius)
                return false;

            return true;
        }

        /// <summary>
        /// border is a fraction of the view size: 0.1 on a view 20 units wide keeps x at least 2
        /// units inside each side.
        /// </summary>
        public void ClampToFrustum(ref float x, ref float y, float border)
        {
            float xBorder = Width * border;
            float yBorder = Heigth * border;

            x = Mathf.Clamp(x, MinX + xBorder, MaxX - xBorder);
            y = Mathf.Clamp(y, MinY + yBorder, MaxY - yBorder);
        }
    }
}
