using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Engine.Audio.AudioData;
using UnityEngine;

namespace Lib.Engine.Audio
{
	/// <summary>
	/// One audio channel of the AudioEngine: an AudioSource that plays one sound event at a time, with the event's
	/// volume/pitch/pan (and their random ranges), loops, fade in and fade out, and calls the sound's OnPlay/OnDispose
	/// callbacks when it starts and when it is done.
	/// </summary>
	[RequireComponent(typeof(AudioSource))]
	public class SoundObject : MonoBehaviour
	{
		private static Logger log = Log.GetLoggerForClass(typeof(SoundObject));

		private AudioSource mSource;
		private AudioEventDescr mEvent;
		private AudioCategoryDescr mCategory;
		private List<SoundInitParams.SoundObjectCallback> mOnPlay = new List<SoundInitParams.SoundObjectCallback>();
		private List<SoundInitParams.SoundObjectCallback> mOnDispose = new List<SoundInitParams.SoundObjectCallback>();

		private bool mPlaying;
		private int mLoopsLeft;
		private float mVolume;
		private float mTargetVolume;
		private float mFadeInTime;
		private float mFadeOutTime;
		private float mFadeElapsed;
		private bool mFadingOut;

		public AudioEventDescr AudioEvent
		{
			get { return mEvent; }
		}

		public AudioCategoryDescr Category
		{
			get { return mCategory; }
		}

		public AudioClip Clip
		{
			get { return Source.clip; }
		}

		public Vector3 Position
		{
			set { transform.position = value; }
		}

		/// <summary>
		/// Distance from the listener, which decides which sound gives way when the channels run out.
		/// </summary>
		public float Distance
		{
			get { return Vector3.Distance(transform.position, AudioEngine.Inst.ListenerPosition); }
		}

		private AudioSource Source
		{
			get
			{
				if (mSource == null)
				{
					mSource = GetComponent<AudioSource>();
					if (mSource == null)
					{
						mSource = gameObject.AddComponent<AudioSource>();
					}
				}
				return mSource;
			}
		}

		public void OnPosChanged(Vector2 pos)
		{
			Position = new Vector3(pos.x, pos.y, 0f);
		}

		/// <summary>
		/// Takes over a sound to play: clip, event settings, position and the callbacks.
		/// </summary>
		public void Init(SoundInitParams sip)
		{
			mEvent = sip.EventObject;
			mCategory = sip.BankObject != null ? sip.BankObject.CategoryObject : null;
			mOnPlay.Clear();
			mOnPlay.AddRange(sip.OnPlay);
			mOnDispose.Clear();
			mOnDispose.AddRange(sip.OnDispose);

			AudioSource source = Source;
			source.clip = sip.SoundClip;
			source.playOnAwake = false;

			float categoryVolume = mCategory != null ? mCategory.Volume : 1f;
			mVolume = Mathf.Clamp01(categoryVolume * sip.VolumeModifier * (mEvent.Volume + Random.Range(-mEvent.VolumeRandom, mEvent.VolumeRandom)));
			mTargetVolume = mVolume * AudioSettings.Inst.GlobalVolume;
			source.pitch = mEvent.Pitch + Random.Range(-mEvent.PitchRandom, mEvent.PitchRandom);
			source.panStereo = Mathf.Clamp(mEvent.Pan + Random.Range(-mEvent.PanRandom, mEvent.PanRandom), -1f, 1f);
			source.minDistance = mEvent.DistanceMin;
			source.maxDistance = mEvent.DistanceMax;
			source.rolloffMode = mEvent.GetRolloff();

			// Loops < 0 plays until stopped, otherwise the clip repeats Loops more times.
			source.loop = mEvent.Loops < 0;
			mLoopsLeft = mEvent.Loops > 0 ? mEvent.Loops : 0;

			mFadeInTime = mEvent.FadeIn / 1000f;
			mFadeOutTime = mEvent.FadeOut / 1000f;
			mFadeElapsed = 0f;
			mFadingOut = false;
			source.volume = mFadeInTime > 0f ? 0f : mTargetVolume;

			transform.position = sip.Pos;
		}

		public bool Play()
		{
			AudioSource source = Source;
			if (source.clip == null || mEvent == null)
			{
				Finish();
				return false;
			}
			source.Play();
			mPlaying = true;
			AudioSettings.Inst.onVolumeAdjust += OnVolumeAdjust;
			for (int i = 0; i < mOnPlay.Count; i++)
			{
				mOnPlay[i](this);
			}
			return true;
		}

		public void Stop()
		{
			if (mSource != null)
			{
				mSource.Stop();
			}
			Finish();
		}

		/// <summary>
		/// Fades the sound out over the event's fade-out time, then stops it (at once when the event has none).
		/// </summary>
		public void FadeOut()
		{
			if (!mPlaying)
			{
				return;
			}
			if (mFadeOutTime <= 0f)
			{
				Stop();
				return;
			}
			mFadingOut = true;
			mFadeElapsed = 0f;
			mTargetVolume = Source.volume;
		}

		private void OnVolumeAdjust()
		{
			if (mFadingOut)
			{
				return;
			}
			mTargetVolume = mVolume * AudioSettings.Inst.GlobalVolume;
			if (mFadeElapsed >= mFadeInTime)
			{
				Source.volume = mTargetVolume;
			}
		}

		private void Update()
		{
			if (!mPlaying)
			{
				return;
			}
			AudioSource source = Source;
			if (mFadingOut)
			{
				mFadeElapsed += Time.deltaTime;
				source.volume = Mathf.Lerp(mTargetVolume, 0f, mFadeElapsed / mFadeOutTime);
				if (mFadeElapsed >= mFadeOutTime)
				{
					Stop();
				}
				return;
			}
			if (mFadeInTime > 0f && mFadeElapsed < mFadeInTime)
			{
				mFadeElapsed += Time.deltaTime;
				source.volume = Mathf.Lerp(0f, mTargetVolume, mFadeElapsed / mFadeInTime);
			}
			if (!source.isPlaying)
			{
				if (mLoopsLeft > 0)
				{
					mLoopsLeft--;
					source.Play();
				}
				else
				{
					Finish();
				}
			}
		}

		private void Finish()
		{
			mPlaying = false;
			AudioSettings.Inst.onVolumeAdjust -= OnVolumeAdjust;
			mFadingOut = false;
			if (mSource != null)
			{
				mSource.clip = null;
			}
			List<SoundInitParams.SoundObjectCallback> onDispose = new List<SoundInitParams.SoundObjectCallback>(mOnDispose);
			mOnDispose.Clear();
			mOnPlay.Clear();
			for (int i = 0; i < onDispose.Count; i++)
			{
				onDispose[i](this);
			}
			mEvent = null;
			mCategory = null;
		}
	}
}
