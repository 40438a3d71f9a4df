/*
 * Placement preview for a building. SetToGridPositionFromWorld snaps a world location to a grid
 * cell, moves the sprite to that cell's centre, and recolours it green or red. A placement is
 * legal when the GameView's extra rules pass, the building fits in a 20 by 20 grid, and it
 * overlaps no module or bonus node other than its own Module. Iso and GameView must be set before
 * positioning. A Dispose that comes before the display has loaded is deferred until OnDisplayLoad.
 */
using Lib.Core.Math;
using Lib.Engine.Entity;
using Lib.Engine.Graphics.Display;
using System;
using UnityEngine;
using Lib.Core;
using System.Collections.Generic;

namespace Game.Entity.Base
{
    public class Footprint : Lib.Engine.Entity.Visual
    {
        private Lib.Core.Math.IsoCartXForms mIso;
        private Module mModule;
        private GameView mGameView;

        private bool mIsManuallyControlled;
        private bool mDropped;
        private bool mLoaded;

        // Cached conversions used by the placement checks.
        private static Converter<Module, BaseObject> sModuleToBaseObject;
        private static Converter<BonusNode, BaseObject> sBonusNodeToBaseObject;

        public Footprint()
        {
        }

		/// <summary>
		/// Starts at the zero vector, but mGridPosDirty still forces the first positioning call to
		/// apply.
		/// </summary>
		UnityEngine.Vector2 mGridPos = UnityEngine.Vector2.zero;
		private UnityEngine.Vector2 mBuildingSize = UnityEngine.Vector2.one;

		public UnityEngine.Vector2 BuildingSize
        {
            get { return mBuildingSize; }
            set { mBuildingSize = value; }
        }

		/// <summary>
		/// Once the display arrives, a footprint disposed earlier is torn down here. Otherwise the
		/// stored colour is reapplied, because SetColor cannot reach the sprite before it exists.
		/// </summary>
		protected override void OnDisplayLoad(GfxDisplay disp, string dispUrl)
        {
            mLoaded = true;
            base.OnDisplayLoad(disp, dispUrl);
            if(mDropped)
            {
                DisposeVisual(ref disp);
                Dispose();
                return;
            }

            // Unfortunately, the only positive way to force a redraw is...
            disp.Color = mColor;
        }

        public Boolean Dropped
        {
            get
            {
                return mDropped;
            }
        }

        public override void Dispose()
        {
            // If the display has not loaded, this only marks the footprint as dropped, and
            // OnDisplayLoad finishes the disposal later.
            mDropped = true;
            if(!mLoaded)
            {
                return;
            }

            mIso = null;
            base.Dispose();
        }

        /// <summary>
        /// Subtracts the building's iso offset from loc, converts the result to a cartesian grid
        /// cell, then takes that cell's centre for the building size as the new Pos. It returns
        /// true, and rechecks legality, only when the cell changed or the dirty flag is set. For
        /// example, moving within the same cell returns false and does no work.
        /// </summary>
        public Boolean SetToGridPositionFromWorld(UnityEngine.Vector2 loc)
        {
            UnityEngine.Vector2 isoGridPos;
            UnityEngine.Vector2 offset = mIso.getIsoOffsetFromSize(BuildingSize);
            loc -= offset;
            isoGridPos = mIso.getCartesianGridCoordinatesAt(loc, true);
            UnityEngine.Vector2 newGridPos = isoGridPos;
            isoGridPos = mIso.cartGridToIsoCellCenter(isoGridPos, BuildingSize.x, BuildingSize.y);
            
            if(newGridPos.x != mGridPos.x
                || newGridPos.y != mGridPos.y
                || mGridPosDirty)
            {
                mGridPosDirty = false;
                mGridPos = newGridPos;
                Pos = isoGridPos;

                SetPlacementLegality(IsPlacementLegal());
                return true;
            }
            else
            {
                return false;
            }
        }

		private bool mVisible = true;
		public bool Visible
        {
            get
            {
                return mVisible;
            }
            set
            {
                mVisible = value;
            }
        }

		private bool mLegal = true;
		/// <summary>
		/// True at construction so the first SetToGridPositionFromWorld always applies; no code
		/// here sets it back to true.
		/// </summary>
		private bool mGridPosDirty = true;
		public bool Legal
        {
            get
            {
                return mLegal;
            }
        }

        public void SetPlacementLegality(Boolean legal)
        {
            mLegal = legal;
            // Green marks a legal placement and red an illegal one; the colour is stored even
            // while no display exists.
            SetColor(legal ? Lib.Core.Math.Color32Utils.Green : Lib.Core.Math.Color32Utils.Red);
        }

        private UnityEngine.Color32 mColor = Lib.Core.Math.Color32Utils.Green;
        public void SetColor(UnityEngine.Color32 color)
        {
            mColor = color;
            // The current display is cast to GfxSprite when the colour is applied.
            if(CurrentDisplay != null)
            {
                ((GfxSprite)CurrentDisplay).Color = mColor;
            }
        }

        /// <summary>
        /// Checks the GameView rules, then the grid bounds, then overlaps with modules, then with
        /// bonus nodes, and stops at the first failure. A missing GameView makes any placement
        /// illegal. Corners are inclusive: a 2 by 2 building at (18,5) spans x 18 to 19 and passes,
        /// while one at (19,5) reaches x 20 and fails.
        /// </summary>
        public Boolean IsPlacementLegal()
        {
            if (mGameView == null || !mGameView.CheckPlacementLegalityAdditionalRules(mGridPos, BuildingSize))
            {
                return false;
            }

            int left = (int)mGridPos.x;
            int top = (int)mGridPos.y;
            int right = left + (int)BuildingSize.x - 1;
            int bottom = top + (int)BuildingSize.y - 1;

            // Valid cell indices run from 0 to 19 on both axes.
            int groundSize = 20;

            if (left < 0 || right >= groundSize || top < 0 || bottom >= groundSize)
            {
                return false;
            }

            // ConvertAll builds a new list on every call.
            List<BaseObject> placeableObjects = mGameView.Modules.ConvertAll(sModuleToBaseObject ?? (sModuleToBaseObject = delegate(Module x)
            {
                return x;
            }));

            if (!CheckPlacementAgainstList(placeableObjects, left, top, right, bottom))
            {
                return false;
            }

            placeableObjects = mGameView.BonusNodes.ConvertAll(sBonusNodeToBaseObject ?? (sBonusNodeToBaseObject = delegate(BonusNode x)
            {
                return x;
            }));

            if (!CheckPlacementAgainstList(placeableObjects, left, top, right, bottom))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rectangles are inclusive cell ranges, and two rectangles miss each other when one lies
        /// wholly above, below, left or right of the other. For example, a footprint covering x 3
        /// to 4 clears an object at x 5 (pr 4 &lt; l 5) but hits one at (4,4). The footprint's own
        /// Module is skipped so that a module being moved does not collide with itself.
        /// </summary>
        private bool CheckPlacementAgainstList(List<BaseObject> baseObjects, int pl, int pt, int pr, int pb)
        {
            for (int i = 0; i < baseObjects.Count; ++i)
            {
                BaseObject baseObject = baseObjects[i];
                if(baseObject == mModule)
                {
                    continue;
                }

                int t = (int)baseObject.GridPos.y;
                int b = t + (int)baseObject.GridSize.y - 1;

                if (pb < t)
                {
                    continue;
                }
                else if (b < pt)
                {
                    continue;
                }

                int l = (int)baseObject.GridPos.x;
                int r = l + (int)baseObject.GridSize.x - 1;

                if (r < pl)
                {
                    continue;
                }
                else if (pr < l)
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        public Module Module
        {
            get { return mModule; }
            set { mModule = value; }
        }

        public GameView GameView
        {
            get { return mGameView; }
            set { mGameView = value; }
        }

        public UnityEngine.Vector2 GridPos
        {
            get { return mGridPos; }
            set { mGridPos = value; }
        }

        public IsoCartXForms Iso
        {
            get { return mIso; }
            set { mIso = value; }
        }

        public bool IsManuallyControlled
        {
            get { return mIsManuallyControlled; }
            set { mIsManuallyControlled = value; }
        }

        /// <summary>
        /// Maps the building size to a display state name. A hidden footprint, or any size other
        /// than 1x1, 1x2, 2x1 or 2x2, gives "blank".
        /// </summary>
        public override string CurrentState
        {
            get
            {
                if (!mVisible)
                {
                    return "blank";
                }

                if (BuildingSize.x == 1f && BuildingSize.y == 1f)
                {
                    return "1x1";
                }

                if (BuildingSize.x == 1f && BuildingSize.y == 2f)
                {
                    return "1x2";
                }

                if (BuildingSize.x == 2f && BuildingSize.y == 1f)
                {
                    return "2x1";
                }

                if (BuildingSize.x == 2f && BuildingSize.y == 2f)
                {
                    return "2x2";
                }

                return "blank";
            }
        }
    }
}
