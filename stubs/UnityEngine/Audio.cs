// Stand-in for Unity's AudioClip and AudioSource (UnityEngine): playback state follows the clock; no sound is made.
namespace UnityEngine
{
	public enum AudioRolloffMode
	{
		Logarithmic = 0,
		Linear = 1,
		Custom = 2
	}

	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public sealed class AudioSource : Behaviour
	{
		private float mStartTime = -1f;
		private float mPausedAt = -1f;

		public AudioClip clip { get; set; }
		public float volume { get; set; }
		public float pitch { get; set; }
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; }
		public float panStereo { get; set; }
		public float minDistance { get; set; }
		public float maxDistance { get; set; }
		public AudioRolloffMode rolloffMode { get; set; }

		public AudioSource()
		{
			volume = 1f;
			pitch = 1f;
			minDistance = 1f;
			maxDistance = 500f;
			playOnAwake = true;
		}

		// Seconds into the clip, from the clock since Play.
		public float time
		{
			get
			{
				if (mStartTime < 0f || clip == null)
				{
					return 0f;
				}
				float t = ((mPausedAt >= 0f ? mPausedAt : Time.time) - mStartTime) * pitch;
				return loop && clip.length > 0f ? t % clip.length : System.Math.Min(t, clip.length);
			}
			set { mStartTime = Time.time - value / (pitch == 0f ? 1f : pitch); }
		}

		public bool isPlaying
		{
			get
			{
				if (mStartTime < 0f || mPausedAt >= 0f || clip == null)
				{
					return false;
				}
				return loop || (Time.time - mStartTime) * pitch < clip.length;
			}
		}

		public void Play()
		{
			mStartTime = Time.time;
			mPausedAt = -1f;
		}

		public void Stop()
		{
			mStartTime = -1f;
			mPausedAt = -1f;
		}

		public void Pause()
		{
			if (mStartTime >= 0f && mPausedAt < 0f)
			{
				mPausedAt = Time.time;
			}
		}

		public void UnPause()
		{
			if (mPausedAt >= 0f)
			{
				mStartTime += Time.time - mPausedAt;
				mPausedAt = -1f;
			}
		}
	}
}
