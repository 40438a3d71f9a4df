/*
 * Easing curves take (t elapsed, b start, c change, d duration) and return b at t=0 and b+c at
 * t=d. GetEaseFunc maps the enum to a curve. A d of zero divides by zero.
 */
namespace Lib.Core.Math
{
	/// <summary>
	/// The standard easing curves, by name.
	/// </summary>
	public static class Easing
	{
		public enum EaseFuncType
		{
			Linear,
			EaseInQuad,
			EaseOutQuad,
			EaseInOutQuad,
			EaseInCubic,
			EaseOutCubic,
			EaseInOutCubic,
		}

		public static EaseFunc GetEaseFunc(EaseFuncType type)
		{
			switch (type)
			{
				case EaseFuncType.EaseInQuad: return EaseInQuad;
				case EaseFuncType.EaseOutQuad: return EaseOutQuad;
				case EaseFuncType.EaseInOutQuad: return EaseInOutQuad;
				case EaseFuncType.EaseInCubic: return EaseInCubic;
				case EaseFuncType.EaseOutCubic: return EaseOutCubic;
				case EaseFuncType.EaseInOutCubic: return EaseInOutCubic;
				// Linear, and any value not listed, maps to Linear.
				default: return Linear;
			}
		}

		public static float Linear(float t, float b, float c, float d)
		{
			return c * t / d + b;
		}

		public static float EaseInQuad(float t, float b, float c, float d)
		{
			t /= d;
			return c * t * t + b;
		}

		public static float EaseOutQuad(float t, float b, float c, float d)
		{
			t /= d;
			return -c * t * (t - 2f) + b;
		}

		public static float EaseInOutQuad(float t, float b, float c, float d)
		{
			// Rescales t to 0..2: the first half accelerates and the second decelerates. At t=d/2
			// the second branch gives b+c/2.
			t /= d * 0.5f;
			if (t < 1f)
			{
				return c * 0.5f * t * t + b;
			}
			t -= 1f;
			return -c * 0.5f * (t * (t - 2f) - 1f) + b;
		}

		public static float EaseInCubic(float t, float b, float c, float d)
		{
			t /= d;
			return c * t * t * t + b;
		}

		public static float EaseOutCubic(float t, float b, float c, float d)
		{
			// Shifts t to -1..0 so the curve starts fast and slows toward b+c.
			t = t / d - 1f;
			return c * (t * t * t + 1f) + b;
		}

		public static float EaseInOutCubic(float t, float b, float c, float d)
		{
			t /= d * 0.5f;
			if (t < 1f)
			{
				return c * 0.5f * t * t * t + b;
			}
			// At t=0.75d, t becomes -0.5, giving b+0.9375c.
			t -= 2f;
			return c * 0.5f * (t * t * t + 2f) + b;
		}
	}
}
