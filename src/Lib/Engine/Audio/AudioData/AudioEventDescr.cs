/*
 * Describes one playable audio event: its play settings, a rolloff mode set from a short code, and
 * a list of asset URLs. ParseAssetURLS must run before URL is read; it takes the value of the
 * first property of each object in the Assets JSON array.
 */
namespace Lib.Engine.Audio.AudioData
{
    using Lib.Engine.Descriptor;
    using Newtonsoft.Json.Linq;

    using UnityEngine;

    using Random = UnityEngine.Random;

    /// <summary>
    /// Audio event descriptor.
    /// </summary>
    public class AudioEventDescr : Descr
    {
        /// <summary>
        /// Private backing field for rolloff mode.
        /// </summary>
        private AudioRolloffMode mRolloffMode = AudioRolloffMode.Logarithmic;

        /// <summary>
        /// Private backing field for previously used asset.
        /// </summary>
        private int mPreviousURLIndex;

        /// <summary>
        /// Gets or sets event name.
        /// </summary>
        public string Name;

        public int Loops;
        public int Delay;
        public int DelayRandom;

        public int DistanceMin = 1;
        public int DistanceMax = 10;

        public float Volume = 1.0f;
        public float VolumeRandom;
        public float Pitch = 1.0f;
        public float PitchRandom;
        public float Pan;
        public float PanRandom;

        public int FadeIn;
        public int FadeOut;

        public object Assets;

        public float LastTimePlayed;

        public AudioBankDescr BankObject;

        private string[] AssetURLS;

        public AudioRolloffMode GetRolloff()
        {
            return this.mRolloffMode;
        }

        /// <summary>
        /// Sets Rolloff.
        /// </summary>
        public string Rolloff
        {
            // Only "lin", "cus" and "log" are recognised; any other code leaves the current mode,
            // which is logarithmic by default.
            set
            {
                switch (value)
                {
                    case "lin":
                        this.mRolloffMode = AudioRolloffMode.Linear;
                        break;
                    case "cus":
                        this.mRolloffMode = AudioRolloffMode.Custom;
                        break;
                    case "log":
                        this.mRolloffMode = AudioRolloffMode.Logarithmic;
                        break;
                }
            }
        }

        public void ParseAssetURLS()
        {
            var assetArray = this.Assets as JArray;

            this.AssetURLS = new string[assetArray.Count];

            for (int i = 0; i < assetArray.Count; i++)
            {
                var assetEntry = (JProperty)assetArray[i].First;
                this.AssetURLS[i] = assetEntry.Value.ToString();
            }
        }

        public string URL
        {
            get
            {
                // Steps forward by 1 + Random.Range(0, n - 2), an int range that excludes its
                // maximum. For n of 3 or more the step is 1 to n - 2, and for two assets it is 1,
                // so the same asset never plays twice in a row. The index starts at 0, so asset 0
                // is never the first one returned. For example, with 4 assets, previous index 3
                // and step 2, the result is (3 + 2) % 4 = 1. With one asset the modulo always
                // gives 0.
                this.mPreviousURLIndex =
                    Mathf.FloorToInt(this.mPreviousURLIndex + (1 + Random.Range(0, this.AssetURLS.Length - 2)))
                    % this.AssetURLS.Length;
                return this.AssetURLS[this.mPreviousURLIndex];
            }
        }
    }
}
