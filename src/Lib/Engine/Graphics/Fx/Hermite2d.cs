using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Graphics.Fx
{
	/// <summary>
	/// A smooth 2D path through points (cubic Hermite segments): the given directions at the start and the end,
	/// Catmull-Rom tangents at the points between. Evaluate(0..1) walks the whole path, one equal share per segment.
	/// Pooled by FxManager, so it is reused through Reset.
	/// </summary>
	public class Hermite2d
	{
		private List<Vector2> mPoints = new List<Vector2>();
		private Vector2 mStartDir;
		private Vector2 mEndDir;
		private bool mHasStartDir;
		private bool mHasEndDir;

		public Hermite2d()
		{
		}

		public void Reset()
		{
			mPoints.Clear();
			mHasStartDir = false;
			mHasEndDir = false;
		}

		public void AddPoint(float x, float y)
		{
			mPoints.Add(new Vector2(x, y));
		}

		/// <summary>
		/// Direction of travel at the first point (its length does not matter).
		/// </summary>
		public void SetStartTangent(float x, float y)
		{
			mStartDir = new Vector2(x, y);
			mHasStartDir = true;
		}

		/// <summary>
		/// Direction of travel at the last point (its length does not matter).
		/// </summary>
		public void SetEndTangent(float x, float y)
		{
			mEndDir = new Vector2(x, y);
			mHasEndDir = true;
		}

		public float GetEndX()
		{
			return mPoints.Count > 0 ? mPoints[mPoints.Count - 1].x : 0f;
		}

		public float GetEndY()
		{
			return mPoints.Count > 0 ? mPoints[mPoints.Count - 1].y : 0f;
		}

		public Vector2 Evaluate(float t)
		{
			int count = mPoints.Count;
			if (count == 0)
			{
				return Vector2.zero;
			}
			if (count == 1)
			{
				return mPoints[0];
			}
			t = Mathf.Clamp01(t);
			int segments = count - 1;
			float scaled = t * segments;
			int i = Mathf.Min((int)scaled, segments - 1);
			float u = scaled - i;

			Vector2 p0 = mPoints[i];
			Vector2 p1 = mPoints[i + 1];
			Vector2 m0 = Tangent(i);
			Vector2 m1 = Tangent(i + 1);

			float u2 = u * u;
			float u3 = u2 * u;
			float h00 = 2f * u3 - 3f * u2 + 1f;
			float h10 = u3 - 2f * u2 + u;
			float h01 = -2f * u3 + 3f * u2;
			float h11 = u3 - u2;
			return p0 * h00 + m0 * h10 + p1 * h01 + m1 * h11;
		}

		private Vector2 Tangent(int index)
		{
			int last = mPoints.Count - 1;
			if (index == 0)
			{
				Vector2 chord = mPoints[1] - mPoints[0];
				return mHasStartDir ? mStartDir.normalized * chord.magnitude : chord;
			}
			if (index == last)
			{
				Vector2 chord = mPoints[last] - mPoints[last - 1];
				return mHasEndDir ? mEndDir.normalized * chord.magnitude : chord;
			}
			return (mPoints[index + 1] - mPoints[index - 1]) * 0.5f;
		}
	}
}
