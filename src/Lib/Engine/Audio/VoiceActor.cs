using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Audio
{
	/// <summary>
	/// Voice-overs of ships and fleets: plays a voice bank with the lookup property "voiceactor" set to the speaker,
	/// one line at a time, and lets a speaker be locked for a moment after an important line so that routine lines do not talk over it.
	/// </summary>
	public class VoiceActor : Singleton<VoiceActor>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(VoiceActor));

		public const string PROPERTY_VOICE_ACTOR = "voiceactor";
		public const float LOCK_SECONDS = 3f;

		/// <summary>
		/// Answers the voice actor property itself and hands every other question to the speaker.
		/// </summary>
		private class Speaker : IAudioPropertyProvider
		{
			private string mActor;
			private IAudioPropertyProvider mOwner;

			public Speaker(int actor, IAudioPropertyProvider owner)
			{
				mActor = actor.ToString();
				mOwner = owner;
			}

			public bool HasAudioProperty(string key, string value)
			{
				if (key == PROPERTY_VOICE_ACTOR)
				{
					return value == mActor;
				}
				return mOwner != null && mOwner.HasAudioProperty(key, value);
			}
		}

		private Dictionary<int, float> mLockedUntil = new Dictionary<int, float>();
		private SoundObject mSpeaking;

		public VoiceActor()
		{
		}

		public void Play(int actor, string bankName, IAudioPropertyProvider speaker)
		{
			Play(actor, bankName, speaker, AudioEngine.Inst.ListenerPosition);
		}

		public void Play(int actor, string bankName, IAudioPropertyProvider speaker, Vector3 position)
		{
			float until;
			if (mLockedUntil.TryGetValue(actor, out until) && Time.time < until)
			{
				return;
			}
			if (mSpeaking != null)
			{
				return;
			}
			SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName(bankName, new Speaker(actor, speaker));
			if (sip == null)
			{
				log.Debug("no voice line [", bankName, "] for actor ", actor);
				return;
			}
			sip.SetPos(position);
			sip.OnPlay.Add(OnLineStarted);
			sip.OnDispose.Add(OnLineFinished);
			AudioEngine.Inst.Play(sip);
		}

		/// <summary>
		/// The speaker says nothing more for a moment.
		/// </summary>
		public void LockVO(int actor)
		{
			mLockedUntil[actor] = Time.time + LOCK_SECONDS;
		}

		private void OnLineStarted(SoundObject so)
		{
			mSpeaking = so;
		}

		private void OnLineFinished(SoundObject so)
		{
			if (mSpeaking == so)
			{
				mSpeaking = null;
			}
		}

		public override void Dispose()
		{
			mLockedUntil.Clear();
			mSpeaking = null;
			base.Dispose();
		}
	}
}
