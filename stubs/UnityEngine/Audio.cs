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

		public AudioClip clip { get; set; }
		public float volume { get; set; }
		public float pitch { get; set; }
		public bool loop { get; set; }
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

		public bool isPlaying
		{
			get
			{
				if (mStartTime < 0f || clip == null)
				{
					return false;
				}
				// Worked out from the clock, not from actual sound as in Unity: a 2-second clip at
				// pitch 2 reports playing for 1 second, and a looping clip reports playing until
				// Stop.
				return loop || (Time.time - mStartTime) * pitch < clip.length;
			}
		}

		public void Play()
		{
			mStartTime = Time.time;
		}

		public void Stop()
		{
			mStartTime = -1f;
		}
	}
}
