// Stand-in for Unity's Animator, AnimationEvent, AnimationCurve and Keyframe (UnityEngine): the animator draws nothing, so playing a state has nothing to advance; curves evaluate with real Hermite interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Animator : Behaviour
	{
		public float speed = 1f;

		public void Play(string stateName, int layer)
		{
			// Nothing is drawn: there is no pose to move to the state.
		}
	}

	public sealed class AnimationEvent
	{
		public string stringParameter = "";
	}

	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;
	}

	[Serializable]
	public class AnimationCurve
	{
		private Keyframe[] mKeys;

		public AnimationCurve(params Keyframe[] keys)
		{
			mKeys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
			Array.Sort(mKeys, delegate(Keyframe a, Keyframe b) { return a.time.CompareTo(b.time); });
		}

		public AnimationCurve() : this(new Keyframe[0])
		{
		}

		// Cubic Hermite between the surrounding keys; clamped outside the first and last key.
		public float Evaluate(float time)
		{
			if (mKeys.Length == 0)
			{
				return 0f;
			}
			if (time <= mKeys[0].time)
			{
				return mKeys[0].value;
			}
			Keyframe last = mKeys[mKeys.Length - 1];
			if (time >= last.time)
			{
				return last.value;
			}
			int i = 0;
			while (i < mKeys.Length - 2 && time > mKeys[i + 1].time)
			{
				i++;
			}
			Keyframe a = mKeys[i];
			Keyframe b = mKeys[i + 1];
			float dt = b.time - a.time;
			if (dt <= 0f)
			{
				return b.value;
			}
			float t = (time - a.time) / dt;
			float t2 = t * t;
			float t3 = t2 * t;
			float h00 = 2f * t3 - 3f * t2 + 1f;
			float h10 = t3 - 2f * t2 + t;
			float h01 = -2f * t3 + 3f * t2;
			float h11 = t3 - t2;
			return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
		}
	}
}
