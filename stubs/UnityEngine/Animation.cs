// Stand-in for Unity's Animator, AnimationEvent, AnimationCurve and Keyframe (UnityEngine): the animator records the state asked for; curves evaluate with real Hermite interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Animator : Behaviour
	{
		public float speed = 1f;

		// The state last asked for with Play, per layer 0.
		public string currentStateName { get; private set; }

		public void Play(string stateName)
		{
			Play(stateName, -1, float.NegativeInfinity);
		}

		public void Play(string stateName, int layer)
		{
			Play(stateName, layer, float.NegativeInfinity);
		}

		public void Play(string stateName, int layer, float normalizedTime)
		{
			currentStateName = stateName;
		}
	}

	public sealed class AnimationEvent
	{
		public string stringParameter = "";
		public float floatParameter;
		public int intParameter;
		public Object objectReferenceParameter;
		public string functionName = "";
		public float time;
	}

	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value)
		{
			this.time = time;
			this.value = value;
			inTangent = 0f;
			outTangent = 0f;
		}

		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}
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

		public Keyframe[] keys
		{
			get { return (Keyframe[])mKeys.Clone(); }
			set
			{
				mKeys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
				Array.Sort(mKeys, delegate(Keyframe a, Keyframe b) { return a.time.CompareTo(b.time); });
			}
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
