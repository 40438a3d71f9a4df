/*
 * Loads five descriptor files asynchronously and keeps banks, categories, events and pools in
 * dictionaries keyed by name. Each finished load goes through OnDataLoaded, which fills the
 * matching store and decrements a counter. When the fifth arrives, InitLibrary links banks to
 * their category and pool objects, links lookups to events and banks, and parses each event's
 * asset URLs; then the static libLoadedCallback fires. The getters return null for unknown names
 * and only find entries for files that have already arrived.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Engine.Audio.AudioData;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Audio
{
    public class SoundLibrary : TaldevexObject
    {
        private static Logger log = Log.GetLoggerForClass(typeof(SoundLibrary));

        public delegate void LibLoadedCallback(SoundLibrary soundLibrary);

        /// <summary>
        /// Static, so subscribers hear from whichever instance finishes loading.
        /// </summary>
        public static event LibLoadedCallback libLoadedCallback;

        /// <summary>
        /// Count of descriptor files still outstanding.
        /// </summary>
        private int mLoadCount = 0;

        private Dictionary<string, AudioBankDescr> mBanks = new Dictionary<string, AudioBankDescr>();
        private Dictionary<string, AudioCategoryDescr> mCategories = new Dictionary<string, AudioCategoryDescr>();
        private Dictionary<string, AudioEventDescr> mEvents = new Dictionary<string, AudioEventDescr>();
        private Dictionary<string, AudioPoolDescr> mPools = new Dictionary<string, AudioPoolDescr>();
        private AudioLookupDescr[] mLookups;
        private bool mLoaded = false;

        public bool IsLoaded { get { return mLoaded; } }
        public bool IsLoading { get { return mLoadCount > 0; } }

        public void Init()
        {
            // Prevents restarting while loading or after loading has finished.
            if (mLoaded || mLoadCount > 0)
            {
                return;
            }
            log.Info("Sound Library Init");

            string sndFolder = "audio/";

            // Set before any request is issued, so a file that finishes early cannot bring the
            // count to zero while the others are still unrequested.
            mLoadCount = 5;
            DescrManager.Inst.Load(sndFolder + "SoundBanks.txt", Call<Descr>.Make(OnDataLoaded));
            DescrManager.Inst.Load(sndFolder + "SoundCategories.txt", Call<Descr>.Make(OnDataLoaded));
            DescrManager.Inst.Load(sndFolder + "SoundPools.txt", Call<Descr>.Make(OnDataLoaded));
            DescrManager.Inst.Load(sndFolder + "SoundLookups.txt", Call<Descr>.Make(OnDataLoaded));
            DescrManager.Inst.Load(sndFolder + "SoundEvents.txt", Call<Descr>.Make(OnDataLoaded));
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Files can arrive in any order, because linking waits until all five are in.
        /// </summary>
        private void OnDataLoaded(Lib.Engine.Descriptor.Descr data)
        {
            int i = 0;
            if (data is AudioBanksDescr)
            {
                AudioBankDescr[] abs = (data as AudioBanksDescr).banks;
                for (i = 0; i < abs.Length; ++i)
                {
                    // Dictionary.Add throws on a duplicate bank name.
                    mBanks.Add(abs[i].Bank, abs[i]);
                }
            }
            else if (data is AudioCategoriesDescr)
            {
                AudioCategoryDescr[] acs = (data as AudioCategoriesDescr).categories;
                for (i = 0; i < acs.Length; ++i)
                {
                    mCategories.Add(acs[i].Category, acs[i]);
                }
            }
            else if (data is AudioEventsDescr)
            {
                AudioEventDescr[] aes = (data as AudioEventsDescr).events;
                for (i = 0; i < aes.Length; ++i)
                {
                    mEvents.Add(aes[i].Name, aes[i]);
                }
            }
            else if (data is AudioLookupsDescr)
            {
                // Lookups are kept as a plain array rather than keyed by name.
                mLookups = (data as AudioLookupsDescr).lookups;
            }
            else if (data is AudioPoolsDescr)
            {
                AudioPoolDescr[] aps = (data as AudioPoolsDescr).pools;
                for (i = 0; i < aps.Length; ++i)
                {
                    mPools.Add(aps[i].Pool, aps[i]);
                }
            }
            // Decremented for every callback, including data that matched none of the types above.
            --mLoadCount;

            if (mLoadCount == 0)
            {
                InitLibrary();
                mLoaded = true;
                if (libLoadedCallback != null)
                {
                    libLoadedCallback(this);
                }
            }
        }

        /// <summary>
        /// A bank whose category or pool name is unknown gets a null object here.
        /// </summary>
        private void InitLibrary()
        {
            foreach(KeyValuePair<string, AudioBankDescr> pair in mBanks)
            {
                pair.Value.CategoryObject = GetCategory(pair.Value.Category);
                pair.Value.PoolObject = GetPool(pair.Value.Pool);
            }

            // If several lookups name the same event, the last one decides its BankObject.
            foreach (AudioLookupDescr al in mLookups)
            {
                if (mEvents.ContainsKey(al.Event))
                {
                    AudioEventDescr aed = mEvents[al.Event];
                    al.EventObject = aed;
                    aed.BankObject = GetBank(al.Bank);
                }
                // The bank gets the lookup even when its event name was not found.
                if (mBanks.ContainsKey(al.Bank))
                {
                    mBanks[al.Bank].Lookups.Add(al);
                }
            }


            foreach (KeyValuePair<string, AudioEventDescr> pair in mEvents)
            {
                pair.Value.ParseAssetURLS();
            }
        }

        /// <summary>
        /// Returns null on a miss instead of throwing.
        /// </summary>
        public AudioCategoryDescr GetCategory(string name)
        {
            return mCategories.ContainsKey(name) ? mCategories[name] : null;
        }

        public AudioPoolDescr GetPool(string name)
        {
            return mPools.ContainsKey(name) ? mPools[name] : null;
        }


        public AudioBankDescr GetBank(string name)
        {
            return mBanks.ContainsKey(name) ? mBanks[name] : null;
        }

        public AudioEventDescr GetEvent(string name)
        {
            return mEvents.ContainsKey(name) ? mEvents[name] : null;
        }
    }
}
