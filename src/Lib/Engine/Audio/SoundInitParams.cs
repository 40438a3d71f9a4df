/*
 * Carries one playback request from lookup through loading, delay and channel start: the resolved
 * bank and event, the loaded clip, delay adjustments, callback lists and an optional world
 * position.
 */
using Lib.Core;
using UnityEngine;
using System.Collections.Generic;
using Lib.Engine.Audio.AudioData;

namespace Lib.Engine.Audio
{
    public class SoundInitParams : TaldevexObject
    {
        public delegate void SoundObjectCallback(SoundObject so);

        public AudioBankDescr BankObject;
        public AudioEventDescr EventObject;
        public AudioClip SoundClip;

        public bool IgnoreDelay;

        /// <summary>
        /// Extra milliseconds added to the event's own delay, unless IgnoreDelay is set.
        /// </summary>
        public int DelayIncrease;

        public string BankName = string.Empty;
        public string EventName = string.Empty;
        public string URL = string.Empty;
        public float VolumeModifier = 1.0f;

        /// <summary>
        /// Each handler receives the SoundObject; AudioEngine and MusicManager both add handlers
        /// here.
        /// </summary>
        public List<SoundObjectCallback> OnPlay = new List<SoundObjectCallback>();
        public List<SoundObjectCallback> OnDispose = new List<SoundObjectCallback>();

        /// <summary>
        /// Left false, the position is set to the listener position by AudioEngine.
        /// </summary>
        public bool HasPositionBeenSet;

        private Vector3 mPos;
        public Vector3 Pos { get { return mPos; } }

        public void SetPos(Vector3 pos)
        {
            mPos = pos;
            HasPositionBeenSet = true;
        }

        public void SetPos(float x, float y, float z = 0)
        {
            mPos = new Vector3(x, y, z);
            HasPositionBeenSet = true;
        }
    }
}
