/*
 * Alien artifact object on a planet that runs a looping sound for as long as it lives. Init
 * requests the loop from the audio engine and plays it; the OnPlay callback stores the live
 * SoundObject and the OnDispose callback clears it, so the other members touch the sound only
 * while one is held.
 */
using UnityEngine;
using Lib.Core;
using Lib.Engine.Audio;
using Game.Controllers.Meta.Planet;
using Game.Entity.Meta;

/**
 * RU: Артефакты на планетах.
 */
public class PlanetArtifact : MetaObject
{
    private SoundObject mLoopSound = null;
    private SoundInitParams mSoundInitParams_Loop = null;

    //ARHCHEAOLOGY EFFECT
    private static string ARTIFACT_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
    protected override string SelectedEffectUrl { get { return ARTIFACT_SELECTION_EFFECT; } }
    
    public override void Init()
    {
        base.Init();

        // Until the OnPlay callback fires, mLoopSound stays null and position updates skip the
        // sound.
        mSoundInitParams_Loop = Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("objectloop", this);

        mSoundInitParams_Loop.OnPlay.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundPlayed));
        mSoundInitParams_Loop.OnDispose.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundDisposed));
        mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
        Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Loop);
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

    /// <summary>
    /// Clears the field only if the disposed sound is the one held, so a dispose reported for
    /// another sound leaves it alone.
    /// </summary>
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
            // Only the "name" key is answered here, by exact match; other keys go to the base
            // class.
            case "name": { return value == "alien artifact"; }
            default:
                return base.HasAudioProperty(key, value);
        }
    }
}
