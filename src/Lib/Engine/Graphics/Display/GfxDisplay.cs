/*
 * Base display element that keeps a position, a keyframer position offset, a hot spot, an indent
 * and an area rectangle, and turns the first four into the area's top-left corner. SetPosition,
 * SetIndent and the overrides of UpdateVisualPos all use the same formula, so a change to any
 * input takes effect on the next such call. Most other members are empty or return fixed defaults
 * for derived displays to override. The keyframer helpers build a dictionary from names to
 * displays and store position offsets taken from keyframer results.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Lib.Core.Math;
using Lib.Engine.Graphics.Keyframer;
using UnityEngine;

namespace Lib.Engine.Graphics.Display
{
	/// <summary>
	/// The GfxDisplay class implements the base class for all objects that are on Display.
	/// There are two primary class derived from this: GfxContainer and GfxSprite.  The GfxContainer
	/// class is used to contain other GfxDisplay instances, while the GfxSprite class is used
	/// to represent a sprite texture.
	/// A GfxDisplay object supports several features, including scale and animation.
	/// </summary>
	public class GfxDisplay : Core.Process.Disposable
    {
        public float PosX;
        public float PosY;

        /// <summary>
        /// Offset from the last keyframer result, added to the position passed to SetPosition.
        /// </summary>
        private float PosAdjustmentX;
        private float PosAdjustmentY;

        // These are used by most objects that are on screen
        protected bool mVisible;
        protected Vector2 mHotSpot;
        protected Vector2 mIndent;
        protected Rect mArea;
        protected Color32 mColor = Color32Utils.White;


		/// <summary>
		/// Initialize a new instance of GfxDisplay.
		/// </summary>
		public GfxDisplay()
        {
            this.PosX = this.PosY = 0.0f;
            this.PosAdjustmentX = this.PosAdjustmentY = 0.0f;
            this.mHotSpot      = new Vector2( 0.0f, 0.0f );
            this.mIndent       = new Vector2( 0.0f, 0.0f );
            this.mArea         = new Rect   ( 0.0f, 0.0f, 0.0f, 0.0f );
            this.mVisible      = true;
        }

        public virtual Color32 Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public virtual bool Visible
        {
            get { return mVisible; }
            set { mVisible = value; }
        }

        public Vector2 HotSpot
        {
            get { return mHotSpot; }
        }

        /// <summary>
        /// Plain displays have no frame animator.
        /// </summary>
        public virtual FrameAnimator Animator
        {
            get { return null; }
        }

        public virtual void SetInstanceData(Vector4 id)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public virtual void InitDisplay()
        {
        }



        public virtual Rect Area
        {
            get { return mArea; }
        }

        public virtual void SetScale(float scale)
        {
        }

        /// <summary>
        /// Virtual so that derived displays can refuse a resize; OverrideSize writes the same
        /// fields and no override applies to it.
        /// </summary>
        public virtual void SetSize(float width, float height)
        {
            mArea.width = width;
            mArea.height = height;
        }

        public virtual bool IsLoaded
        {
            get { return true; }
        }

        public void OverrideSize(float width, float height)
        {
            mArea.width = width;
            mArea.height = height;
        }

        public void SetPosition(float x, float y)
        {
            // Keyframer offsets are applied here, so a result stored by ApplyKeyframerResult shows
            // only after the next SetPosition.
            this.PosX = x + PosAdjustmentX;
            this.PosY = y + PosAdjustmentY;
            UpdateVisualPos();
        }

        protected virtual void UpdateVisualPos()
        {
            // Example: position (100, 50), hot spot (10, 5) and indent (2, 0) put the area's
            // corner at (92, 45).
            mArea.x = PosX - mHotSpot.x + mIndent.x;
            mArea.y = PosY - mHotSpot.y + mIndent.y;
        }

        /// <summary>
        /// Only x and y are stored; this base version ignores width and height.
        /// </summary>
        public virtual void SetIndent(float x, float y, float w, float h)
        {
            mIndent.x = x;
            mIndent.y = y;
            UpdateVisualPos();
        }

        public virtual void OnLoadedFromCache()
        {
            // Goes through the Visible setter, so containers and other overrides pass the change
            // on.
            Visible = true;
        }

        public virtual void OnStoredInCache()
        {
            Visible = false;
        }

        public virtual bool ForceRefresh
        {
            set { }
        }

        /// <summary>
        /// Specify the StartingFrame for this display (only used for sprites that contain FrameBitmapDescr). 
        /// </summary>
        public virtual int StartingFrame
        {
            set { }
        }


        public virtual float ParentDepth
        {
            set { }
        }

        public virtual float Depth
        {
            // -1 means the display has no depth of its own.
            get { return -1f; }
            set { }
        }

        public virtual void SetFrameProgress(float progress)
        {

        }

        public virtual void SetText(string value)
        {
        }

        public virtual void SetContext(Lib.Engine.GameData.Context c)
        {

        }

        public virtual void CreateKeyframerMapping(ref Dictionary<string, GfxDisplay> mapping)
        {

        }

        protected void AddKeyframmerMapping(ref Dictionary<string, GfxDisplay> mapping, string key, GfxDisplay target)
        {
            // Creates the dictionary on first use, which is why it is passed by ref.
            if (mapping == null) mapping = new Dictionary<string,GfxDisplay>();
            bool exists = mapping.ContainsKey(key);

            // A duplicate name raises an assert and keeps the first target mapped.
            Core.Utils.DebugUtils.Assert(!exists, "Keyframmer already contains the target key [", key, "]");
            if (!exists)
            {
                mapping.Add(key, target);
            }
        }

        protected void CreateKeyframerMappingThis(string targetName, ref Dictionary<string, GfxDisplay> mapping)
        {
            if (!string.IsNullOrEmpty(targetName))
            {
                AddKeyframmerMapping(ref mapping, targetName, this);
            }
        }

        public void ApplyKeyframerResult(GfxKeyframer.Result result)
        {
            // The offset is stored only when the result marks the position dirty; otherwise the
            // earlier offset stays in effect.
            if (result.PosDirty)
            {
                PosAdjustmentX = result.Pos.x;
                PosAdjustmentY = result.Pos.y;
            }
        }
	}
}
