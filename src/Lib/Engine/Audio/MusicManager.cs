using System.Collections.Generic;
using Lib.Engine.Audio.AudioData;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Audio
{
    public class MusicManager : Singleton<MusicManager>
    {
        private static Logger log = Log.GetLoggerForClass(typeof(MusicManager));
        
        private bool mIsPlaying;

        private List<SoundObject> mMusicPlaying = new List<SoundObject>();

        private AudioEngineGameObject mMusicGO;

        private AudioEventDescr mCurrentlyPlayingEvent;
        private AudioEventDescr mCurrentlyLoadingEvent;
        public bool mPrevSipNull;

        public bool IsPlaying { get { return mIsPlaying; } }
        public AudioEventDescr CurrentlyPlayingEvent { get { return mCurrentlyPlayingEvent; } }
        public AudioEventDescr CurrentlyLoadingEvent { get { return mCurrentlyLoadingEvent; } }
        public bool IsCurrentlyLoading { get { return mCurrentlyLoadingEvent != null; } }
        /// <summary>
        /// Also false right after a Play whose bank gave no sound, until a later Play finds one.
        /// </summary>
        public bool IsIdle { get { return !IsPlaying && !IsCurrentlyLoading && !mPrevSipNull; } }

        public void Init()
        {
            GameObject gameObject = AudioSettings.Inst.transform.FindChild("MusicGameObject").gameObject;
            mMusicGO = gameObject.GetComponentInChildren<AudioEngineGameObject>();
        }

        public void Play(string bankName, bool ignoreDelay = false)
        {
            SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName(bankName, null);
            if (sip == null)
            {
                // Set before StopAll so IsIdle stays false while nothing could be loaded for the
                // requested bank.
                mPrevSipNull = true;
                StopAll();
                log.Warn("Unable to load sound from Bank name "+bankName);
                return;
            }
            mPrevSipNull = false;

            //The new sound is the same as the one currently being loaded 
            //Don't delay it by ignore it. The currently loaded sound will
            //eventually play and we don't need to do anything
            if ( mCurrentlyLoadingEvent == sip.EventObject )
            {
                // Returning here keeps the pending delay running instead of restarting it.
                return;
            }

            //Cancel all sounds currently being processed for playing
            mMusicGO.StopAllCoroutines();

            // Milliseconds. Random.Range with ints excludes the max, e.g. Delay 500, DelayRandom
            // 100, DelayIncrease 0 gives 400 to 599 ms. The result can be zero or negative.
            int finalDelayTime = ignoreDelay ? 0 : (sip.EventObject.Delay + UnityEngine.Random.Range(-sip.EventObject.DelayRandom, sip.EventObject.DelayRandom) + sip.DelayIncrease);
            float finalDelayTimeInSec = finalDelayTime / 1000f;
            // The delay is already folded into finalDelayTime here.
            sip.IgnoreDelay = true;

            //This is now what we'll be playing
            mCurrentlyLoadingEvent = sip.EventObject;

            // Anything under 1 ms, including negative totals, plays at once.
            if (finalDelayTimeInSec > 0.001f)
            {
                mMusicGO.DelaySoundInitParam(sip, PlayInternal, finalDelayTimeInSec);
            }
            else
            {
                PlayInternal(sip);
            }
        }

        private void PlayInternal(SoundInitParams sip)
        {
            // Existing tracks fade out rather than stop, so old and new music can overlap until
            // disposal.
            if (mIsPlaying)
            {
                // Iterating backwards stays valid if entries leave mMusicPlaying during the loop.
                for (int i = mMusicPlaying.Count - 1; i >= 0; --i)
                {
                    mMusicPlaying[i].FadeOut();
                }
            }
            sip.OnPlay.Add(OnPlay);
            sip.OnDispose.Add(OnDispose);
			AudioEngine.Inst.Play(sip);
        }

        /// <summary>
        /// A sound can report playing after a newer request replaced it, so only the awaited event
        /// is kept.
        /// </summary>
        private void OnPlay(SoundObject so)
        {
            //If the sound that played wasn't the one we were last asked to load then
            //stop it and prepare to load the newly requested sound
			if ( mCurrentlyLoadingEvent != so.AudioEvent )
            {
                so.Stop();
                return;
            }

            mIsPlaying = true;
            mMusicPlaying.Add(so);

            //Have completed loading the sound we were waiting for so record it as currently playing 
            //so that we can be informed when quests complete (by checking with this)
            mCurrentlyLoadingEvent = null;
            mCurrentlyPlayingEvent = so.AudioEvent;
        }

        private void OnDispose(SoundObject so)
        {
            // Only clears the current event if this sound belongs to it. A faded-out older track
            // must not clear the newer one.
            if (so.AudioEvent == CurrentlyPlayingEvent)
            {
                mCurrentlyPlayingEvent = null;
            }
            mMusicPlaying.Remove(so);
            // mIsPlaying stays true while any tracked sound, even a fading one, is still alive.
            if (mMusicPlaying.Count == 0)
            {
                mIsPlaying = false;
            }
        }

        /// <summary>
        /// Does not clear mIsPlaying. That happens only once OnDispose has emptied mMusicPlaying.
        /// </summary>
        public void StopAll()
        {
            mMusicGO.StopAllCoroutines();
            for (int i = mMusicPlaying.Count - 1; i >= 0; --i )
            {
                mMusicPlaying[i].FadeOut();
            }
            mCurrentlyLoadingEvent = null;
            mCurrentlyPlayingEvent = null;
        }
    }
}
