/*
 * Describes an audio bank whose lookups choose which event plays for a sound source's properties.
 * PickEvent checks lookups in list order. Lookup and Value are parallel arrays, and a lookup with
 * an empty Lookup array matches at once. A "default" key returns its lookup's event as soon as it
 * is reached, even if earlier keys of that lookup failed. null means nothing matched.
 */
using Lib.Core.Converter;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Descriptor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Lib.Engine.Audio.AudioData {
	public class AudioBankDescr: Descr {

        public string Bank;
		public string Category;
        public string Pool;

		public int DistanceMax;

		public int Priority;
		public int Probability;

		public AudioCategoryDescr CategoryObject;
		public AudioPoolDescr PoolObject;

		public List<AudioLookupDescr> Lookups = new List<AudioLookupDescr>();

		// Picks the event of the first lookup whose properties all match,
		// or of the first "default" lookup reached
		public AudioEventDescr PickEvent(float dist, IAudioPropertyProvider audioProperties) {
			bool lookupSuccess = true;

			for (int i = 0; i < Lookups.Count; i++)
            {
				lookupSuccess = true;
				for (int j = 0; j < Lookups[i].Lookup.Length; j++)
                {
					string lookup = Lookups[i].Lookup[j];
					if (lookup == "default") 
					{
						return Lookups[i].EventObject;
					}

					string value = Lookups[i].Value[j];
                    
                    if (!audioProperties.HasAudioProperty(lookup, value))
                    {
                        lookupSuccess = false;
                    }
                }
				if(lookupSuccess) {
					return Lookups[i].EventObject;
				}
			}
			return null;
		}
	}
}
