/*
 * Plays sounds over a fixed set of SoundObject channels created once from AudioSettings. Play
 * checks the mute flags, then asks DataManager to load the clip. OnSoundLoaded subtracts the load
 * time from the event delay and either schedules ManageChannels through a coroutine on
 * AudioEngineGameObject or calls it at once. ManageChannels applies the category volume and
 * repeat-time limits, and may stop one playing sound when the pool or global limit is reached; it
 * then takes a free channel and starts it. GetFreeChannel moves a channel from the free list to
 * the used list, and the OnDispose callback moves it back and removes it from its pool list.
 */
using System;
using System.Collections.Generic;
using Lib.Engine.Audio.AudioData;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Audio
{
    public class AudioEngine : Singleton<AudioEngine>
    {
        private static Logger log = Log.GetLoggerForClass(typeof(AudioEngine));

        /// <summary>
        /// Guards Init against running twice and makes GetChannelInfo report an uninitialised
        /// engine.
        /// </summary>
        private bool mInited;
        private SoundLibrary mSoundLibrary;

        private GameObject mAudioRootGameObject;
        private AudioEngineGameObject mAudioEngineGO;

        /// <summary>
        /// Every channel created at Init. The free and used lists below hold references into this
        /// array.
        /// </summary>
        private SoundObject[] mChannels;

        private List<SoundObject> mFreeChannels;
        private List<SoundObject> mUsedChannels;

        /// <summary>
        /// Returns the live list itself; AudioSettings fades out entries from it when a mute flag
        /// changes.
        /// </summary>
        public List<SoundObject> UsedChannels { get { return mUsedChannels; } }

        /// <summary>
        /// The default position for sounds that have none set. It is also the reference point for
        /// distance when choosing which sound to replace.
        /// </summary>
        public Vector3 ListenerPosition;

        public void Init()
        {
            if (mInited)
            {
                return;
            }
            // MusicManager.Init also reads AudioSettings.Inst, so both depend on that component
            // existing first.
            MusicManager.Inst.Init();
            // Subscribed before the library starts loading, so the loaded event is not missed.
            SoundLibrary.libLoadedCallback += LibraryLoaded;
            mSoundLibrary = new SoundLibrary();
            mSoundLibrary.Init();

            mAudioRootGameObject = AudioSettings.Inst.gameObject;
            mAudioEngineGO = mAudioRootGameObject.GetComponent<AudioEngineGameObject>();
            // Creates AudioChannels child objects under the AudioEngineGameObject on the
            // AudioSettings GameObject.
            mChannels = mAudioEngineGO.CreateChannels(AudioSettings.Inst.AudioChannels);

            mFreeChannels = new List<SoundObject>();
            mUsedChannels = new List<SoundObject>();

            // All channels start on the free list.
            for (int i = 0; i < mChannels.Length; ++i)
            {
                mFreeChannels.Add(mChannels[i]);
            }

            mInited = true;
        }

        /// <summary>
        /// Unsubscribes the static library event so a disposed engine is not called back. After the
        /// lists are nulled, NumFreeChannels returns 0.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (mSoundLibrary != null)
            {
                SoundLibrary.libLoadedCallback -= LibraryLoaded;
                mSoundLibrary.Dispose();
                mSoundLibrary = null;
            }

            mChannels = null;
            mFreeChannels = null;
            mUsedChannels = null;

            mAudioEngineGO = null;
            mAudioRootGameObject = null;
        }

        /// <summary>
        /// Gives the "UI" category a 0.05 s minimum gap, so the same UI event requested twice
        /// within 50 ms plays only once; ManageChannels enforces it.
        /// </summary>
        public void LibraryLoaded(SoundLibrary sl)
        {
            AudioCategoryDescr uiCategory = mSoundLibrary.GetCategory("UI");
            uiCategory.MinimumEventRepeatTime = 0.05f;
        }

        /// <summary>
        /// Returns null when the library is missing, the bank name is unknown, or the bank's
        /// PickEvent yields no event. iapp is passed through to PickEvent.
        /// </summary>
        public SoundInitParams GetSoundFromBankName(string bankName, IAudioPropertyProvider iapp = null)
        {
            if (mSoundLibrary != null)
            {
                SoundInitParams sip = new SoundInitParams();
                AudioBankDescr audioBankDescr = mSoundLibrary.GetBank(bankName);

                if (audioBankDescr != null)
                {
                    sip.BankName = bankName;
                    sip.BankObject = audioBankDescr;
                    //Pick a random event
                    sip.EventObject = audioBankDescr.PickEvent(0f, iapp);
                    if(sip.EventObject == null)
                    {
                        return null;
                    }

                    sip.EventName = sip.EventObject.Name;
                    return sip;
                }
            }
            return null;
        }

        /// <summary>
        /// The bank comes from the event's BankObject, which SoundLibrary links from its lookup
        /// entries while loading.
        /// </summary>
        public SoundInitParams GetSoundFromEventName(string eventName)
        {
            SoundInitParams sip = new SoundInitParams();
            AudioEventDescr ed = mSoundLibrary.GetEvent(eventName);
            if (ed != null)
            {
                sip.EventName = eventName;
                sip.EventObject = ed;
                sip.BankObject = ed.BankObject;
                sip.BankName = sip.BankObject.Bank;
                return sip;
            }
            return null;
        }

        /// <summary>
        /// time is Time.time when Play requested the load. Example: Delay 500, DelayRandom 100 and
        /// a random pick of -40 give 460 ms, or 0.46 s; if loading took 0.2 s, 0.26 s remain and a
        /// coroutine waits. If it took 0.5 s, the remainder is negative and the sound starts now.
        /// The integer Random.Range picks from -DelayRandom up to DelayRandom - 1.
        /// </summary>
        public void OnSoundLoaded(object obj, SoundInitParams sip, float time)
        {
            sip.SoundClip = obj as AudioClip;

            //Figure out how long after the fire the sound should play with delay and random delay
            int finalDelayTime = sip.IgnoreDelay ? 0 : (sip.EventObject.Delay + UnityEngine.Random.Range(-sip.EventObject.DelayRandom, sip.EventObject.DelayRandom) + sip.DelayIncrease);
            //Figure out how long we've taken from the time of fire to here
            float elapsedTime = Time.time - time;//Potentially this could be significant
            //Figure out the time should elolapse minus time that's passed by
            float finalDelayTimeInSec = finalDelayTime / 1000f;
            finalDelayTimeInSec -= elapsedTime;

            //If there's time left, delay or manage channels
            if (finalDelayTimeInSec > 0.001f)
            {
                // After the wait, ManageChannels runs with the same params object.
                mAudioEngineGO.DelaySoundInitParam(sip, ManageChannels, finalDelayTimeInSec);
            }
            else
            {
                ManageChannels(sip);
            }
        }

        /// <summary>
        /// Returns without loading when sip is null or its group is muted. The load is
        /// asynchronous, and Time.time goes along so OnSoundLoaded can subtract the load duration
        /// from the delay.
        /// </summary>
        public void Play(SoundInitParams sip)
        {
            if (sip == null || !MuteTest(sip))
            {
                return;
            }

            sip.URL = sip.EventObject.URL;

            DataManager.Inst.Load(sip.URL + DataManager.AUDIO_FILE_EXTENSION,
                                    new Delegate<object, SoundInitParams, float>(OnSoundLoaded),
                                    sip, Time.time);
        }

        /// <summary>
        /// Every rejection path clears SoundClip before returning.
        /// </summary>
        private void ManageChannels(SoundInitParams sip)
        {
            AudioPoolDescr poolObject = sip.BankObject.PoolObject;

            if (poolObject == null)
            {
                log.Error("No Pool for Bank: " + sip.BankName + " for sound "+sip.EventName);
                sip.SoundClip = null;
                return;
            }

            float vol = 1.0f;
            AudioCategoryDescr categoryObject = sip.BankObject.CategoryObject;
            if (categoryObject != null)
            {
                vol = categoryObject.Volume;
                if (vol <= 0.001f)
                {
                    sip.SoundClip = null;
                    return;
                }
            }

            // Example: with a 0.05 s minimum, an event last played at 10.00 and requested again at
            // 10.03 gives 0.03 < 0.05, so the request is dropped. LastTimePlayed is set in OnPlay.
            if (categoryObject.MinimumEventRepeatTime > 0f &&
                Time.time - sip.EventObject.LastTimePlayed < categoryObject.MinimumEventRepeatTime)
            {
                sip.SoundClip = null;
                return;
            }

            // Bit flags: 1 means this bank's pool is at its limit, 2 means all global channels are
            // in use, and 3 means both.
            int rxf = 0;//0 None
            List<SoundObject> rx = null;

            if (poolObject.SoundObjects.Count >= poolObject.Channels32) rxf = 1;
            if (mUsedChannels.Count >= AudioSettings.Inst.AudioChannels) rxf += 2;

            // When the pool is full (1 or 3), the candidates are the pool's own sounds. When only
            // the global limit is hit (2), any used channel is a candidate.
            if (rxf == 3 || rxf == 1)
            {
                rx = poolObject.SoundObjects;
            }
            else
            {
                rx = mUsedChannels;
            }

            if (rxf > 0)
            {
                if (rx == null)
                {
                    sip.SoundClip = null;
                    log.Error("No list to replace sound " + sip.EventName);
                    return;
                }
                // With only the global limit hit, distances are zeroed so priority alone decides.
                float spos = rxf != 2 ? Vector3.Distance(sip.Pos, ListenerPosition) : 0f;
                int priT = sip.BankObject.Priority;

                for (int i = 0; i < (rx.Count); ++i)
                {
                    SoundObject so = rx[i];
                    float tpos = rxf != 2 ? so.Distance : 0f;
                    int pri = so.AudioEvent.BankObject.Priority;

                    // Stops the first candidate whose priority plus distance exceeds the new
                    // sound's sum. For example, a candidate at priority 1 and 10 m (11) loses to a
                    // new sound at priority 2 and 5 m (7). At most one sound is stopped per
                    // request.
                    if ((pri + tpos) > (priT + spos))
                    {
                        so.Stop();
                        break;
                    }
                }
            }

            // If no channel is free here, the sound is dropped without a log message.
            SoundObject fc = GetFreeChannel();

            if (fc != null)
            {
                PlaySoundInternal(sip, fc);
            }

            // Cleared on every path, so the params object stops holding the clip.
            sip.SoundClip = null;
        }

        /// <summary>
        /// The engine's handlers sit on the lists only while so.Init runs. Removing them afterwards
        /// keeps a reused params object from collecting duplicate entries.
        /// </summary>
        private void PlaySoundInternal(SoundInitParams sip, SoundObject so)
        {
            if (!sip.HasPositionBeenSet)
            {
                sip.SetPos(ListenerPosition);
            }
            sip.OnPlay.Add(OnPlay);
            sip.OnDispose.Add(OnDispose);
            so.Init(sip);
            sip.OnPlay.Remove(OnPlay);
            sip.OnDispose.Remove(OnDispose);
            if (!so.Play())
            {
                log.Warn("play failed: " + sip.EventName);
            }
        }

        /// <summary>
        /// Adds the channel to its pool list, which ManageChannels counts against Channels32, and
        /// records the time for the repeat-time check.
        /// </summary>
        private void OnPlay(SoundObject so)
        {
            if (so.AudioEvent != null)
            {
                so.AudioEvent.BankObject.PoolObject.SoundObjects.Add(so);
                so.AudioEvent.LastTimePlayed = Time.time;
            }
        }

        /// <summary>
        /// Undoes OnPlay's pool entry and puts the channel back on the free list.
        /// </summary>
        private void OnDispose(SoundObject so)
        {
            so.AudioEvent.BankObject.PoolObject.SoundObjects.Remove(so);
            ReturnUsedChannel(so);
        }

        private void ReturnUsedChannel(SoundObject so)
        {
            mUsedChannels.Remove(so);
            mFreeChannels.Add(so);
        }

        /// <summary>
        /// Takes from the front while returned channels go on the back, so the longest-idle channel
        /// is reused first.
        /// </summary>
        private SoundObject GetFreeChannel()
        {
            if (mFreeChannels.Count > 0)
            {
                SoundObject so = mFreeChannels[0];
                mFreeChannels.RemoveAt(0);
                mUsedChannels.Add(so);
                return so;
            }
            return null;
        }

        public int NumFreeChannels()
        {
            return mFreeChannels != null ? mFreeChannels.Count : 0;
        }

        /// <summary>
        /// Builds a debug text listing free/total channels, then one line per channel numbered from
        /// 1, with its event name or "empty" and the clip name when set.
        /// </summary>
        public string GetChannelInfo()
        {
            if (!mInited)
            {
                return "\nChannel info: not initialised";
            }
            string rx = "\nChannel info: free " + mFreeChannels.Count + "/" + mChannels.Length + "\n";
            for (int i = 0; i < mChannels.Length; ++i)
            {
                rx += ((i + 1) + ": " + (mChannels[i].AudioEvent != null ? mChannels[i].AudioEvent.Name : "empty"));
                if (mChannels[i].Clip != null)
                {
                    rx += " | " + mChannels[i].Clip.name;
                }
                rx += "\n";
            }
            return rx;
        }

        /// <summary>
        /// Returns true when the sound may play. Global mute wins; categories in neither the Music
        /// nor the Sound group are silenced only by global mute.
        /// </summary>
        public bool MuteTest(SoundInitParams sip)
        {
            if (AudioSettings.Inst.Mute)
            {
                return false;
            }
            if (sip.BankObject.CategoryObject.MuteGroup == AudioData.CategoryMuteGroup.Music)
            {
                if (AudioSettings.Inst.MuteMusic)
                {
                    return false;
                }
            }
            else if (sip.BankObject.CategoryObject.MuteGroup == AudioData.CategoryMuteGroup.Sound)
            {
                if (AudioSettings.Inst.MuteSound)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Creates channel objects and runs delayed callbacks as coroutines. MusicManager has its own
    /// instance, so StopAllCoroutines there cancels only pending music starts.
    /// </summary>
    public class AudioEngineGameObject : MonoBehaviour
    {
        public delegate void SoundInitParamsDelayCallback(SoundInitParams sip);

        public SoundObject[] CreateChannels(int num)
        {
            // A template with an AudioSource and a SoundObject is cloned num times and then
            // destroyed; num 0 gives an empty array.
            GameObject dummyChannel = new GameObject();
            dummyChannel.gameObject.AddComponent<AudioSource>();
            dummyChannel.gameObject.AddComponent<SoundObject>();

            GameObject[] channels = new GameObject[num];
            SoundObject[] soundObjs = new SoundObject[num];
            for (int i = 0; i < num; i++)
            {
                channels[i] = Instantiate(dummyChannel) as GameObject;
                channels[i].name = "AudioChannel_" + (i + 1);
                channels[i].transform.parent = gameObject.transform;
                soundObjs[i] = channels[i].GetComponent<SoundObject>();
            }
            Destroy(dummyChannel);
            return soundObjs;
        }

        public void DelaySoundInitParam(SoundInitParams sip, SoundInitParamsDelayCallback callback, float time)
        {
            StartCoroutine(CallbackDelay(sip, callback, time));
        }

        /// <summary>
        /// WaitForSeconds follows scaled game time. If the coroutine is stopped first, the callback
        /// never runs.
        /// </summary>
        System.Collections.IEnumerator CallbackDelay(SoundInitParams sip, SoundInitParamsDelayCallback callback, float time)
        {
            YieldInstruction timeDelay = new WaitForSeconds(time);

            yield return timeDelay;
            callback.Invoke(sip);
        }
    }
}
