/*
 * Gives a sector-map star a looping sound and an optional lens-flare effect, both released in
 * Dispose. Init starts the sound, and the OnPlay and OnDispose callbacks keep mLoopSound pointing
 * at the live sound object. When the star controller reports a position, a lens flare is created
 * from the descriptor's URL. IsInViewFrustum then moves that flare to each position tested, and
 * AudioPositionUpdate passes the same kind of coordinates on to the loop sound.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using Game.Descriptor.Meta;
using Game.Controllers.Meta.Sector;
using Lib.Engine.Audio;
using UnityEngine;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;

namespace Game.Entity.Meta
{
    public class MetaStar : MetaCelestial
    {
        /// <summary>
        /// Stays null until the OnPlay callback hands over the sound object, and is cleared again
        /// when that sound is disposed or faded out in Dispose.
        /// </summary>
        private SoundObject mLoopSound;
        private SoundInitParams mSoundInitParams_Loop;
        /// <summary>
        /// Zero means no flare exists; Dispose and IsInViewFrustum act only when this is above
        /// zero.
        /// </summary>
        protected uint mLensFlareId = 0;

        public MetaStar() : base()
        {
        }

        public override void Init()
        {
            base.Init();

            mSoundInitParams_Loop = AudioEngine.Inst.GetSoundFromBankName("objectloop", this);
            // The playing SoundObject is not returned by Play, so it is captured through these
            // callbacks instead.
            mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
            mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
            mSoundInitParams_Loop.SetPos(new Vector3(999.0f, 999.0f, 999.0f));
            AudioEngine.Inst.Play(mSoundInitParams_Loop);
        }

        public override void Dispose()
        {
            if (mLoopSound != null)
            {
                mLoopSound.FadeOut();
                mLoopSound = null;
            }
            if (mLensFlareId > 0)
            {
                Gfx.Inst.FxManager.DisposeFxObjectInternalId(mLensFlareId);
                mLensFlareId = 0;
            }
            base.Dispose();
        }

        protected SectorStarController StarController
        {
            get
            {
                // Yields null if the controller is of another type; the controller methods below
                // use it without a null check.
                return mController as SectorStarController;
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////
        /// Controller Methods
        //////////////////////////////////////////////////////////////////////////////////////
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            StarController.OnStarPositioned += OnStarPositioned;
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            StarController.OnStarPositioned -= OnStarPositioned;
        }

        protected override void UpdateController()
        {
            base.UpdateController();
            // Handles a star that is already positioned when the update runs, as well as the
            // OnStarPositioned event.
            if (StarController.StarPositioned == true)
            {
                OnStarPositioned(StarController.Pos, StarController.Color);
            }
        }

        // ------------------------------------------------------------------------------------
        /// Lens FlareUp
        // ------------------------------------------------------------------------------------
        private void OnStarPositioned(Vector2 pos, Vector3 colour)
        {
            MetaObjectDescr descr = mDescr as MetaObjectDescr;
            // No flare is made without a MetaObjectDescr that has a LensFlareUrl, and mLensFlareId
            // is left unchanged.
            if (descr == null || string.IsNullOrEmpty(descr.LensFlareUrl))
            {
                return;
            }

            // The flare is created at 0,0 and then moved to the star's position.
            mLensFlareId = Gfx.Inst.FxManager.CreateFxObjectInternal(descr.LensFlareUrl, 0f, 0f, FxObject.Flag.None);
            FxObject fx = Gfx.Inst.FxManager.GetFxObjectInternalId(mLensFlareId);
            fx.PosX = pos.x;
            fx.PosY = pos.y;
        }

        protected override bool IsInViewFrustum(float x, float y)
        {
            // Keeps the flare at the coordinates being tested: a call with x=10, y=20 moves it
            // there before the base class decides visibility.
            if (mLensFlareId > 0)
            {
                FxObject fx = Gfx.Inst.FxManager.GetFxObjectInternalId(mLensFlareId);
                if (fx != null)
                {
                    fx.PosX = x;
                    fx.PosY = y;
                }
            }

            return base.IsInViewFrustum(x, y);
        }

        /*
         * Entity Audio Overrides
         */
        public override void AudioPositionUpdate(float x, float y)
        {
            if (mLoopSound != null)
            {
                mLoopSound.OnPosChanged(new Vector2(x, y));
            }

            base.AudioPositionUpdate(x, y);
        }
        private void OnLoopSoundDisposed(SoundObject so)
        {
            // The check stops the disposal of an older sound object from clearing a newer one.
            if (mLoopSound == so)
            {
                mLoopSound = null;
            }
        }
        public void OnLoopSoundPlayed(SoundObject so)
        {
            mLoopSound = so;
        }

        public override bool HasAudioProperty(String key, String value)
        {
            switch (key)
            {
                case "name":
                    // Matches the audio property name=star; every other key is passed to the base
                    // class.
                    return value == "star";
            }
            return base.HasAudioProperty(key, value);
        }
    }
}
