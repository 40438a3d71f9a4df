/*
 * Draws a planet on the sector map: its orbit ring arcs, an owner label under the planet,
 * selection effects and a select sound, on top of the shared celestial behaviour. When the
 * controller reports an orbit, OnPlanetOrbitSet clears old rings and requests one shape per
 * matching orbit entry. Each shape arrives asynchronously in OnOrbitShapeLoaded, is stored in
 * mOrbitShapes, and is then recoloured every frame by OnUpdate and re-angled by
 * OnPlanetOrbitAngleUpdated. GfxUpdate converts the world position to display space each frame,
 * hides visuals when the planet leaves the view frustum, and calls Render while it is inside.
 */
using System;
using System.Collections.Generic;
using Lib.Engine.Event;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Game.Descriptor.Meta;
using Game.Controllers.Meta;
using Lib.Core.Process;
using Lib.Engine.Audio;
using UnityEngine;
using Game.Controllers.Meta.Sector;
using Game.Utils;

namespace Game.Entity.Meta
{
    public class MetaPlanet : MetaCelestial
    {
        /// <summary>
        /// Owner label display, loaded asynchronously from the descriptor's PlanetOwnerUrl in
        /// InitVisual; stays null if that URL is empty or the load has not finished.
        /// </summary>
        protected GfxDisplay mOwnerLabelVisual;
        /// <summary>
        /// Sound parameters fetched once on the first PlaySelectAudio and reused afterwards.
        /// </summary>
        private SoundInitParams mSoundInitParams_Select;

        private static string PLANET_SELECTION_EFFECT_SMALL = "fxsystem/hud/meta_planet_01";
        private static string PLANET_SELECTION_EFFECT_LARGE = "fxsystem/hud/meta_planet_02";
        private static string HOME_PLANET_SELECTION_EFFECT_SMALL = "fxsystem/hud/meta_planet_home_01";
        private static string HOME_PLANET_SELECTION_EFFECT_LARGE = "fxsystem/hud/meta_planet_home_02";

        /// <summary>
        /// Loaded orbit ring shapes paired with the orbit entry each was built from.
        /// OnOrbitShapeLoaded fills it, ClearOrbit disposes and empties it, and OnUpdate and
        /// OnPlanetOrbitAngleUpdated walk it.
        /// </summary>
        private List<KeyValuePair<GfxShape, SectorViewParams.OrbitParams>> mOrbitShapes = new List<KeyValuePair<GfxShape, SectorViewParams.OrbitParams>>();

        public MetaPlanet() : base()
        {
        }

        protected SectorPlanetController PlanetController
        {
            get
            {
                return mController as SectorPlanetController;
            }
        }

        public override string CurrentState
        {
            get
            {
                // Home planets of the player report the "player" state and every other planet
                // reports the normal visual state.
                return PlanetController.IsPlayerPlanet ? "player" : Lib.Engine.Entity.Visual.STATE_NORMAL;
            }
        }

        protected override string SelectedEffectUrl
        {
            get {
                // Without planet params the small regular effect is the fallback, even for a home
                // planet.
                if (PlanetParams == null)
                {
                    return PLANET_SELECTION_EFFECT_SMALL;
                }

                if (PlanetController != null && PlanetController.IsPlayerPlanet)
                {
                    // SizeSmall picks the effect size: 40 gives the small effect and 50 or more
                    // gives the large one.
                    return (PlanetParams.SizeSmall < 50f) ? HOME_PLANET_SELECTION_EFFECT_SMALL : HOME_PLANET_SELECTION_EFFECT_LARGE;
                }

                return (PlanetParams.SizeSmall < 50f) ? PLANET_SELECTION_EFFECT_SMALL : PLANET_SELECTION_EFFECT_LARGE;
            }
        }


        public override void Dispose()
        {
            // The base is disposed first, and then the owner label and every orbit ring shape this
            // class created are disposed too.
            base.Dispose();

            if (mOwnerLabelVisual != null)
            {
                mOwnerLabelVisual.Dispose();
                mOwnerLabelVisual = null;
            }

            ClearOrbit();
        }

        //////////////////////////////////////////////////////////////////////////////////////
        /// Controller Methods
        //////////////////////////////////////////////////////////////////////////////////////
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            // PlanetController is used without a null check here, so it assumes the controller is
            // a SectorPlanetController.
            PlanetController.OnPlanetOrbitAngleUpdated += OnPlanetOrbitAngleUpdated;
            PlanetController.OnOrbitSet += OnPlanetOrbitSet;
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            // Unsubscribes the same two handlers added in RegisterForControllerEvents.
            PlanetController.OnPlanetOrbitAngleUpdated -= OnPlanetOrbitAngleUpdated;
            PlanetController.OnOrbitSet -= OnPlanetOrbitSet;
        }

        protected override void UpdateController()
        {
            if (mController == null)
            {
                return;
            }

            base.UpdateController();

            // If the controller already has an orbit when it is attached, the event may have fired
            // earlier, so the rings are rebuilt here. Shapes that load later take the angle from
            // the controller in OnOrbitShapeLoaded.
            if (PlanetController.OrbitSet == true)
            {
                OnPlanetOrbitSet();
                OnPlanetOrbitAngleUpdated(PlanetController.OrbitAngle);
            }
        }

        public override bool OnUpdate(float dt)
        {
            if (mOrbitShapes != null)
            {
                for (int i = mOrbitShapes.Count, index = 0; index < i; index++)
                {
                    // A negative FadeCurve means the ring keeps its colour. Otherwise the value
                    // indexes SectorView.RingFades, and the colour is applied again on every
                    // update.
                    int fade = mOrbitShapes[index].Value.FadeCurve;
                    if (fade >= 0)
                    {

                        mOrbitShapes[index].Key.ShapeAtlasInstance.MaterialColor = SectorView.RingFades[fade];
                    }
                }
            }

            return false;
        }

        //////////////////////////////////////////////////////////////////////////////////////
        /// Game Orbit Angle Events
        //////////////////////////////////////////////////////////////////////////////////////

        private void OnPlanetOrbitAngleUpdated(float orbitAngle)
        {
            // The controller's angle is in degrees but the shapes take radians: 90 becomes about
            // 1.571.
            float delta = orbitAngle * Mathf.Deg2Rad;
            for (int i = 0; i < mOrbitShapes.Count; i++)
            {
                UpdateOrbitCircle(mOrbitShapes[i].Key, delta);
            }
        }

        private void OnPlanetOrbitSet()
        {
            // Old rings are disposed first so that repeated orbit events do not stack duplicate
            // shapes.
            ClearOrbit();

            if (mView is SectorView)
            {
                // which orbit are we on 
                int orbitIndex = 0;
                int pid;

                if (mController is SectorPlanetController)
                {
                    pid = (mController as SectorPlanetController).PlanetId;
                    // Maps planet ids onto orbit slots 0 to 4. For example, id 7 gives 7 % 5 = 2,
                    // then 1. Id 10 gives 0, which is turned into 5, then 4. A controller that is
                    // not a SectorPlanetController keeps slot 0.
                    orbitIndex = pid % 5;
                    if (orbitIndex == 0)
                    {
                        orbitIndex = 5;
                    }
                    orbitIndex -= 1;
                }

                SectorView view = mView as SectorView;
                SectorViewParams.OrbitsParams orbits = view.OrbitParams();

                for (int i = 0; i < orbits.Shapes.Length; i++)
                {
                    SectorViewParams.OrbitParams orbit = orbits.Shapes[i];
                    if (orbit.OrbitIndex == orbitIndex)
                    {
                        // A FadeCurve of -1 gives a roll of 0 and a FadeCurve of 2 gives 3. The
                        // orbit entry itself is passed to the load callback so that
                        // OnOrbitShapeLoaded can size and colour the shape.
                        int roll = (orbit.FadeCurve < 0) ? 0 : orbit.FadeCurve + 1;
                        Gfx.Inst.CreateShape(orbit.Shape, "solarsystem-1", Call<GfxShape>.Make<SectorViewParams.OrbitParams>(OnOrbitShapeLoaded, orbit), roll);
                    }
                }
            }
        }

        private void OnOrbitShapeLoaded(GfxShape shape, SectorViewParams.OrbitParams p)
        {
            // The load can finish after this planet was disposed; the shape is then disposed right
            // away rather than kept in a list nobody will clear.
            if (IsDisposed)
            {
                shape.Dispose();
                return;
            }

            mOrbitShapes.Add(new KeyValuePair<GfxShape, SectorViewParams.OrbitParams>(shape, p));
            bool player = (mController as SectorPlanetController).IsPlayerPlanet;
            // The ring is centred on the orbit radius plus the entry's offset. For example, a
            // radius of 200, an offset of 10 and a width of 8 give a half width of 4, so inner
            // radii are 206 and outer radii are 214. Home planets use WidthHome and ColorHome
            // instead.
            float halfWidth = (player ? p.WidthHome : p.Width) * 0.5f;
            Vector2 arcPos = PlanetController.OrbitPoint;
            float orbitRadius = PlanetController.OrbitRadius + p.OrbitOffset;
            shape.SetArcPosition(arcPos.x, arcPos.y);
            shape.SetArcRadiuses(orbitRadius - halfWidth, orbitRadius - halfWidth, orbitRadius + halfWidth, orbitRadius + halfWidth);
            shape.Color = player ? p.ColorHome : p.Color;
            // The arc starts at the current orbit angle in radians, and its range is -2π scaled by
            // ArcAngle, so an ArcAngle of 0.5 gives -π.
            shape.SetArcAngles(PlanetController.OrbitAngle * Mathf.Deg2Rad, (-2f * (float)Math.PI) * p.ArcAngle);
            shape.NumQuads = p.NumQuads;
            // Registers for updates so that OnUpdate can apply the fade colours.
            RegisterForUpdate();

        }

        protected override void OnConstDataLoaded(MetaObjectController obj)
        {
            base.OnConstDataLoaded(obj);

            UpdateState();

            // Runs only once per view: when the view's previous destination was this planet, the
            // camera scrolls to it and the view marks its init params as processed. Without a
            // scroll camera the planet is only stored as the selected target and the flag stays
            // unset.
            if (RootView.Inst.CurrentView is SectorView && mView != null && !mView.MetaInitParamsProcessed)
            {
                if (mView.InitParams.ViewPreviousDestination == PlanetController.PlanetId)
                {
                    if (mView.ScrollCamera != null)
                    {
                        mView.MetaInitParamsProcessed = true;
                        mView.ScrollToMetaObject(this, 0f);
                    }
                    else
                    {
                        mView.SelectedViewTarget = this;
                    }
                }
            }
        }

        private void ClearOrbit()
        {
            if (mOrbitShapes != null)
            {
                // Null keys are skipped but still removed by the Clear below.
                for (int i = 0; i < mOrbitShapes.Count; i++)
                {
                    if (mOrbitShapes[i].Key != null)
                    {
                        mOrbitShapes[i].Key.Dispose();
                    }
                }
                mOrbitShapes.Clear();
            }
        }

        private void UpdateOrbitCircle(GfxShape shape, float orbitRadians)
        {
            if (shape == null)
            {
                return;
            }

            // Only the start angle changes; the range that was set when the shape loaded is kept.
            shape.SetArcAngles(orbitRadians, shape.AngleRange);
        }

        /***
         * Visual Overrides
         */
        override protected void InitVisual()
        {

            base.InitVisual();

            SectorPlanetDescr params2 = mDescr as SectorPlanetDescr;
            if (params2 != null)
            {
                // No label is requested when the URL is null or empty.
                if (params2.PlanetOwnerUrl != null && params2.PlanetOwnerUrl.Length > 0)
                {
                    Gfx.Inst.createInstance(params2.PlanetOwnerUrl, Call<GfxDisplay>.Make(OnPlanetNameLabelLoaded));
                }
            }
            
        }

        private void OnPlanetNameLabelLoaded(GfxDisplay disp)
        {
            mOwnerLabelVisual = disp;
            // Gives the label the planet's current context, then calls VisualChanged.
            mOwnerLabelVisual.SetContext(CurrentContext);
            VisualChanged();
        }

        public override void GfxUpdate(float posX, float posY)
        {
            // posX and posY are the parent's offset, so the world position is that offset plus
            // this planet's own position.
            float x = posX + Pos.x;
            float y = posY + Pos.y;

            // convert from world position to display position
            float displayX, displayY;
            RootView.Inst.CurrentView.ToDisplayPos(x, y, out displayX, out displayY);

            AudioPositionUpdate(displayX, displayY); // do this no matter what our visibility state is.

            // Keeping the previous frustum result lets the hiding below run only on the frame the
            // planet leaves the view.
            bool lastVisible = mInViewFrustum;
            mInViewFrustum = IsInViewFrustum(displayX, displayY);

            if ((Gfx.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxEntity) != 0)
            {
                mView.mGameRenderAction.Debug.AddBox2D(displayX - Area.width * 0.5f, displayY - Area.height * 0.5f, Area.width, Area.height, mInViewFrustum ? Color32Utils.DeepPink : Color32Utils.Pink);
            }

            if (lastVisible && !mInViewFrustum)
            {
                // make sure we hide all moving effects... these will NOT be moved (updated) if not visible.
                HideEffects(mEffects);
                HideEffects(mSpecialEffects);
                // The displays, the label and all children are moved to a fixed large coordinate,
                // because nothing repositions them while the planet is outside the frustum.
                if (mCurrentDisplay != null) { mCurrentDisplay.SetPosition(999999f, 99999f); }
                if (mStaticVisual != null) { mStaticVisual.SetPosition(999999f, 99999f); }
                if (mOwnerLabelVisual != null) { mOwnerLabelVisual.SetPosition(999999f, 99999f); }

                for (int i = 0, n = mChildren.Count; i < n; ++i)
                {
                    mChildren[i].GfxUpdate(999999f, 99999f);
                }
            }

            if (mInViewFrustum)
            {
                Render(displayX, displayY);

                for (int i = 0, n = mChildren.Count; i < n; ++i)
                {
                    // Children receive this planet's display position as their parent offset.
                    mChildren[i].GfxUpdate(displayX, displayY);
                }
            }
        }

        public override void Render(float posX, float posY)
        {
            base.Render(posX, posY);

            if (mStaticVisual != null)
            {
                mStaticVisual.SetPosition(posX, posY);
                // When StaticUrlTextScreenSize is set, the static visual is scaled by the camera's
                // zoom multiplier.
                if (StaticUrlTextScreenSize) { mStaticVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier); }
            }

            if (mOwnerLabelVisual != null)
            {
                Vector3 viewportTopRight = Camera.main.ScreenToWorldPoint(new Vector3(0, 0, 0));
                Vector3 viewportBottomLeft = Camera.main.ScreenToWorldPoint(new Vector3(1, 1, 0));
                // The difference between the world points at the two viewport corners gives the
                // screen width in world units, which scales the label's vertical offset.
                float worldScreenWidth = viewportBottomLeft.x - viewportTopRight.x;

                // The label is placed under the static visual when one exists, and otherwise under
                // the render position. The -40 offset is scaled by the world screen width and
                // divided by the zoom multiplier.
                mOwnerLabelVisual.SetPosition(mStaticVisual != null ? mStaticVisual.PosX : posX, (mStaticVisual != null ? mStaticVisual.PosY : posY) + (-40f * worldScreenWidth / mView.ScrollCamera.CurrentZoomSizeMultiplier));
                mOwnerLabelVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);
                // The label shows only while the current display is visible, the planet is not
                // hidden, it is visible as a sector object and the view has fleet text turned on.
                mOwnerLabelVisual.Visible = mCurrentDisplay != null && mCurrentDisplay.Visible && !IsHidden && IsSectorObjectVisible;
                mOwnerLabelVisual.Visible = mOwnerLabelVisual.Visible && mView.FleetTextVisible;

                // Ownership by the local player is checked first, then alliance. Any other owner
                // gets the view's default fleet text colour.
                if (GetMetaObjectController.IsOwnedByLocalPlayer)
                {
                    mOwnerLabelVisual.Color = mView.FleetTextColorPlayer;
                }
                else if (GetMetaObjectController.IsAlliedWithLocalPlayer == true)
                {
                    mOwnerLabelVisual.Color = mView.FleetTextColorAllied; 
                }
                else
                {
                    mOwnerLabelVisual.Color = mView.FleetTextColor;
                }
            }

            if (mInViewFrustum)
            {
                UpdateEffects(posX, posY, mEffects);
                mEffectsHighlightChanged = false; // ~~ reset this so special effects don't get switched off
                UpdateEffects(posX, posY, mSpecialEffects);
            }
        }

        public override void UpdateVisualPosition()
        {
            base.UpdateVisualPosition();
            // Visuals are moved to the area position only inside the frustum, so ones moved away
            // by GfxUpdate are not brought back early.
            if (mInViewFrustum)
            {
                if (mCurrentDisplay != null) { mCurrentDisplay.SetPosition(mArea.x, mArea.y); }
                if (mStaticVisual != null) { mStaticVisual.SetPosition(mArea.x, mArea.y); }
                if (mOwnerLabelVisual != null) { mOwnerLabelVisual.SetPosition(mArea.x, mArea.y); }
            }
        }

        /***
        * Node Behaviours
        */
        override protected void PlaySelectAudio()
        {
            if (mSoundInitParams_Select == null)
            {
                mSoundInitParams_Select = AudioEngine.Inst.GetSoundFromBankName("uiselectplanet", null);
            }
            // The cached sound is moved to the planet's current position before every play.
            mSoundInitParams_Select.SetPos(MathUtils.ToVector3(Pos));
            AudioEngine.Inst.Play(mSoundInitParams_Select);
        }
    }
}
