/*
 * Warp gate at system level that keeps a looping sound alive, loads its planet parameters and can
 * bring the view to itself. Init plays the loop and fills PlanetParams from the current state; the
 * sound callbacks and Dispose manage mLoopSound the same way as the planet objects do. When the
 * controller's constant data arrives, OnConstDataLoaded checks whether the view came from this
 * gate's destination and, if so, scrolls to or selects the gate.
 */
using UnityEngine;
using Hashtable = System.Collections.Hashtable;
using Lib.Core;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Sector;
using Game.Entity;
using Game.Entity.Meta;

/**
 * RU: Warp холи на уровне системы.
 */
public class WarpGate : MetaCelestial
{
    private SoundObject mLoopSound = null;
    private SoundInitParams mSoundInitParams_Loop = null;

    //WORM HOLE EFFECT
    private static string GATE_SELECTION_EFFECT = "fxsystem/hud/meta_wormhole_01";
    protected SectorWarpGateController WarpGateController { get { return (mController as SectorWarpGateController); } }
    protected override string SelectedEffectUrl { get { return GATE_SELECTION_EFFECT; } }

    public override void Init()
    {
        base.Init();
        mSoundInitParams_Loop = Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("objectloop", this);
        mSoundInitParams_Loop.OnPlay.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundPlayed));
        mSoundInitParams_Loop.OnDispose.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundDisposed));
        mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
        Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Loop);

        // The lookup key joins a prefix with CurrentState, so a state of 2 looks up "WarpGate_2".
        PlanetParams = Lib.Core.Utils.Singleton<RootView>.Inst.GlobalParams.PlanetDatabase.FindPlanet("WarpGate_" + CurrentState);
    }

    public override void Dispose()
    {
        if (mLoopSound != null)
        {
            mLoopSound.FadeOut();
            mLoopSound = null;
        }

        base.Dispose();
    }
    
    public override void AudioPositionUpdate(float x, float y)
    {
        if (mLoopSound != null) { mLoopSound.OnPosChanged(new Vector2(x, y)); }
        base.AudioPositionUpdate(x, y);
    }
    private void OnLoopSoundDisposed(SoundObject so)
    {
        if (mLoopSound == so)
        {
            mLoopSound = null;
        }
    }
    public void OnLoopSoundPlayed(SoundObject so)
    {
        mLoopSound = so;
    }
    public override bool HasAudioProperty(string key, string value)
    {
        switch (key)
        {
            case "name": { return value == "warpgate"; }
            default:
                return base.HasAudioProperty(key, value);
        }
    }

    /// <summary>
    /// Когда получены данные о объекте.
    /// </summary>
    protected override void OnConstDataLoaded(MetaObjectController obj)
    {
        base.OnConstDataLoaded(obj);

        // Runs only while the view's init params are still unprocessed, so once a gate has
        // scrolled to itself, later loads do nothing here.
        if (mView != null && !mView.MetaInitParamsProcessed)
        {
            // A JoinError destination never matches, even when the previous destination carries
            // that value.
            if (mView.InitParams.ViewPreviousDestination == WarpGateController.DestId &&
                WarpGateController.DestId != (int)Game.SectorView.SpecialPlanet.JoinError)
            {
                if (mView.ScrollCamera != null)
                {
                    mView.MetaInitParamsProcessed = true;
                    mView.ScrollToMetaObject(this, 0);
                }
                else
                {
                    // Without a scroll camera the gate is only recorded as the target and the
                    // processed flag stays false, so a later call can still act.
                    mView.SelectedViewTarget = this;
                }
            }
        }
    }

}
