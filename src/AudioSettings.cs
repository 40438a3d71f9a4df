/*
 * Holds the runtime audio configuration as a scene component that publishes itself through a
 * static instance in Awake and subscribes to client settings events. When client settings finish
 * loading, it reads the music, sound and volume values once. After that, each changed setting key
 * goes through OnAudioSettingsChanged to the matching property. The mute setters fade out playing
 * channels from AudioEngine in the affected group and pass the flag to AudioStateMixer, while
 * GlobalVolume raises onVolumeAdjust. Every setter returns early when the value is unchanged, so
 * re-applying the same setting has no side effects.
 */
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Audio.AudioData;
using Lib.Engine.ClientSettings;
using System.Collections.Generic;
using UnityEngine;

public class AudioSettings : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake. AudioEngine and MusicManager read the GameObject, transform and channel
    /// count through it, so this component must have woken before their Init runs.
    /// </summary>
    public static AudioSettings Inst;

    public delegate void OnVolumeAdjust();
    /// <summary>
    /// Raised only by the GlobalVolume setter, and only after the stored value has actually
    /// changed.
    /// </summary>
    public event OnVolumeAdjust onVolumeAdjust;

    //List of audio band indexes to sample;
    private static Dictionary<string, int> abi = null;

    /// <summary>
    /// The number of SoundObject channels AudioEngine creates once at Init. It is also the global
    /// cap that ManageChannels compares against before replacing a playing sound.
    /// </summary>
    [SerializeField]
    private int mAudioChannels = 32;

    [SerializeField]
    private bool mMute;

    [SerializeField]
    private bool mMuteMusic;

    [SerializeField]
    private bool mMuteSound;

    /// <summary>
    /// Values from client settings arrive here already rounded to two decimals.
    /// </summary>
    [SerializeField]
    private float mGlobalVolume = 1f;

    //In seconds
    public float CombatIntensityWarmupTime = 5.0f;
    public float ComabtIntensityCooldownTime = 25.0f;
    public int CombatIntensityThreshold = 10;

    [SerializeField]
    private bool mShowPerChannelInfo;

    /// <summary>
    /// Awake sets the instance and hooks the settings events before anything reads
    /// AudioSettings.Inst.
    /// </summary>
    void Awake()
    {
        Inst = this;
        Init();
    }

    /// <summary>
    /// Unsubscribes first, so calling Init more than once never registers the handlers twice.
    /// Removing a handler that is not attached is a no-op for C# events.
    /// </summary>
    public void Init()
    {
        DisconnectEvents();
        ClientSettingsManager.Inst.OnAudioSettingChanged += OnAudioSettingsChanged;
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback += OnClientSettingsLoaded;
    }

    public void DisconnectEvents()
    {
        ClientSettingsManager.Inst.OnAudioSettingChanged -= OnAudioSettingsChanged;
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
    }

    /// <summary>
    /// Removes itself, so only the first load pushes all three values. Later edits arrive one key
    /// at a time through OnAudioSettingChanged.
    /// </summary>
    void OnClientSettingsLoaded()
    {
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
        OnAudioSettingsChanged("interface.music");
        OnAudioSettingsChanged("interface.sound");
        OnAudioSettingsChanged("interface.volume");
    }

    /// <summary>
    /// Unknown keys fall through the switch and are ignored. A failed TryGetSetting leaves the
    /// current value untouched.
    /// </summary>
    void OnAudioSettingsChanged(string key)
    {
        switch (key)
        {
            case "interface.music":
                bool music;
                if (ClientSettingsManager.Inst.TryGetSetting(key, out music))
                {
                    MuteMusic = music;
                }
                break;

            case "interface.sound":
                bool sound;
                if (ClientSettingsManager.Inst.TryGetSetting(key, out sound))
                {
                    MuteSound = sound;
                }
                break;

            case "interface.volume":
                float volume_normal;
                if (ClientSettingsManager.Inst.TryGetSetting(key, out volume_normal))
                {
                    // Rounds to two decimals: 0.456 becomes RoundToInt(45.6) = 46, then 0.46.
                    // Values that differ only past the second decimal therefore compare equal in
                    // the setter and do not refire onVolumeAdjust.
                    GlobalVolume = Mathf.RoundToInt(volume_normal * 100) / 100.0f;
                }
                break;
        }
    }

    public int AudioChannels
    {
        get { return mAudioChannels; }
        set
        {
            if (mAudioChannels == value)
            {
                return;
            }
            // Changing this after AudioEngine.Init does not create or destroy channels. It only
            // moves the cap used in ManageChannels.
            mAudioChannels = value;
        }
    }

    public bool Mute
    {
        get { return mMute; }
        set
        {
            // An unchanged value returns here, before any sounds are faded.
            if (mMute == value)
            {
                return;
            }
            mMute = value;
            // Outside play mode only the flag is stored, and no engine objects are touched.
            if (Application.isPlaying)
            {
                // Mirror this setting down to sound objects (just stops any currently playing sounds)
                if ( AudioEngine.Inst != null )
                {
                    List<SoundObject> sndList = AudioEngine.Inst.UsedChannels;
                    // Walking from the end keeps the indices valid if fading out removes entries
                    // from UsedChannels.
                    for ( int i = (sndList.Count-1); i >= 0; --i )
                    {
                        // Every playing channel is faded whenever the flag changes, in either
                        // direction.
                        sndList[ i ].FadeOut();
                    }
                }
                if ( AudioStateMixer.Inst != null )
                {
                    // The mixer is told which group changed through the keys "global", "music" and
                    // "sound".
                    AudioStateMixer.Inst.UpdateMuteSetting( "global", mMute );
                }
            }
        }
    }

    public bool MuteMusic
    {
        get { return mMuteMusic; }
        set
        {
            if (mMuteMusic == value)
            {
                return;
            }
            mMuteMusic = value;
            if (Application.isPlaying)
            {
                // Mirror this setting down to sound objects (just stops any currently playing sounds)
                if ( AudioEngine.Inst != null )
                {
                    List<SoundObject> sndList = AudioEngine.Inst.UsedChannels;
                    for ( int i = (sndList.Count-1); i >= 0; --i )
                    {
                        // Only channels whose category is in the Music mute group are faded;
                        // Sound-group channels keep playing.
                        if ( sndList[ i ].Category.MuteGroup == CategoryMuteGroup.Music )
                        {
                            sndList[ i ].FadeOut();
                        }
                    }
                }
                if ( AudioStateMixer.Inst != null )
                {
                    AudioStateMixer.Inst.UpdateMuteSetting( "music", mMuteMusic );
                }
            }
        }
    }

    public bool MuteSound
    {
        get { return mMuteSound; }
        set
        {
            if (mMuteSound == value)
            {
                return;
            }
            mMuteSound = value;
            if (Application.isPlaying)
            {
                // Mirror this setting down to sound objects (just stops any currently playing sounds)
                if ( AudioEngine.Inst != null )
                {
                    List<SoundObject> sndList = AudioEngine.Inst.UsedChannels;
                    for ( int i = (sndList.Count-1); i >= 0; --i )
                    {
                        // Mirrors MuteMusic but selects the Sound mute group, so music keeps
                        // playing.
                        if ( sndList[ i ].Category.MuteGroup == CategoryMuteGroup.Sound )
                        {
                            sndList[ i ].FadeOut();
                        }
                    }
                }
                if ( AudioStateMixer.Inst != null )
                {
                    AudioStateMixer.Inst.UpdateMuteSetting( "sound", mMuteSound );
                }
            }
        }
    }

    public float GlobalVolume
    {
        get { return mGlobalVolume; }
        set
        {
            if (mGlobalVolume == value)
            {
                return;
            }
            mGlobalVolume = value;
            // The null check avoids invoking an event that has no subscribers.
            if (onVolumeAdjust != null)
            {
                onVolumeAdjust(); 
            }
        }
    }

    public bool ShowPerChannelInfo
    {
        get { return mShowPerChannelInfo; }
        set
        {
            if (mShowPerChannelInfo == value)
            {
                return;
            }
            mShowPerChannelInfo = value;
        }
    }
}
