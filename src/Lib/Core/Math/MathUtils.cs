/*
 * Provides angle, rotation and clamping helpers and 2D geometry tests for Unity vectors. The
 * methods keep no state, and most Vector2 and float helpers are extension methods. The ref
 * overload of Rotate changes its vector in place. Angles are in radians, except that VectorAngle
 * returns degrees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Math
{
	public static class MathUtils
	{
		public const float PI = 3.14159274f;

		public const float TWO_PI = 6.28318548f;

		public const float TO_RADIANS = 0.0174532924f;

		public const float TO_DEGREES = 57.295776f;

		public const float EPSILON = 0.001f;

		public static readonly float SQRT1_2 = Mathf.Sqrt(0.5f);

		public static int AlignTo(int value, int alignment)
		{
			// Rounds value up to a multiple of alignment, and the mask only works when alignment
			// is a power of two; for 13 and 8, 20 & ~7 gives 16.
			return value + alignment - 1 & ~(alignment - 1);
		}

		public static float ToDegrees(float value)
		{
			return value * TO_DEGREES;
		}

		public static float ToRadians(float value)
		{
			return value * TO_RADIANS;
		}

		public static int Sign(float value)
		{
			// Zero counts as positive and returns 1.
			if (value < 0f)
			{
				return -1;
			}
			return 1;
		}

		public static int iClamp(int num, int min, int max)
		{
			return (num >= min) ? ((num <= max) ? num : max) : min;
		}

		public static float Clamp(float num, float min, float max)
		{
			return (num >= min) ? ((num <= max) ? num : max) : min;
		}

		public static float Frac(this float value)
		{
			// The int cast truncates toward zero, so negative inputs give negative fractions:
			// -1.25 yields -0.25.
			return value - (float)((int)value);
		}

		public static float VectorAngle(Vector2 v1, Vector2 v2)
		{
			// Vector3.Angle gives an unsigned angle in degrees; the dot product with v1 turned a
			// quarter turn counterclockwise gives the sign, and zero counts as positive.
			float angle = Vector3.Angle(v2, v1);
			Vector2 vector = new Vector2(-v1.y, v1.x);
			float sign = Mathf.Sign(Vector2.Dot(v2, vector));
			return sign * angle;
		}

		public static Vector2 Vec2FromAngle(float angle)
		{
			return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
		}

		public static float WrapAngle(float angle)
		{
			while (angle > MathUtils.PI)
			{
				angle -= MathUtils.TWO_PI;
			}
			while (angle < -MathUtils.PI)
			{
				angle += MathUtils.TWO_PI;
			}
			return angle;
		}

		public static Vector2 GetRotatedVector(this Vector2 self, float r)
		{
			return new Vector2(self.x * Mathf.Cos(r) - self.y * Mathf.Sin(r), self.x * Mathf.Sin(r) + self.y * Mathf.Cos(r));
		}

		public static Vector2 Rotate(this Vector2 self, float r)
		{
			return new Vector2(self.x * Mathf.Cos(r) - self.y * Mathf.Sin(r), self.x * Mathf.Sin(r) + self.y * Mathf.Cos(r));
		}

		public static void Rotate(ref this Vector2 self, Vector2 rotation)
		{
			// Expects rotation to be a unit (cos, sin) pair such as Vec2FromAngle returns; x goes
			// into a local because the y line still needs the old self.x.
			float x = self.x * rotation.x - self.y * rotation.y;
			self.y = self.x * rotation.y + self.y * rotation.x;
			self.x = x;
		}

		public static Vector2 ToVector2(this Vector3 self)
		{
			return new Vector2(self.x, self.y);
		}

		public static Vector3 ToVector3(this Vector2 self)
		{
			return new Vector3(self.x, self.y, 0f);
		}

		public static Vector2 GetRightPerp(this Vector2 self)
		{
			return new Vector2(-self.y, self.x);
		}

		public static Vector2 GetLeftPerp(this Vector2 self)
		{
			return new Vector2(self.y, -self.x);
		}

		public static float Saturate(this float x)
		{
			return (x >= 0f) ? ((x <= 1f) ? x : 1f) : 0f;
		}

		public static float SmoothStep(float a, float b, float x)
		{
			// For a 0, b 2 and x 1, the ratio is 0.5 and the result is 0.25 * 2 = 0.5.
			x = MathUtils.Saturate((x - a) / (b - a));
			return x * x * (3f - 2f * x);
		}

		public static bool IsPointInPolygon(Vector2 point, List<Vector2> verts)
		{
			int i = 0;
			// index trails i, starting at the last vertex so the closing edge is tested; each edge
			// that a rightward ray from point crosses flips inside (the even-odd rule). The
			// straddle test keeps the division's denominator nonzero.
			int index = verts.Count - 1;
			bool inside = false;
			for (i = 0; i < verts.Count; i++)
			{
				if (verts[i].y > point.y != verts[index].y > point.y)
				{
					if (point.x < (verts[index].x - verts[i].x) * (point.y - verts[i].y) / (verts[index].y - verts[i].y) + verts[i].x)
					{
						inside = !inside;
					}
				}
				index = i;
			}
			return inside;
		}

		public static bool IsPointInAABB(Rect rect, Vector2 point)
		{
			// Points on the boundary count as outside.
			return point.x > rect.xMin && point.x < rect.xMax && point.y > rect.yMin && point.y < rect.yMax;
		}

		public static bool CrossOverCheck(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
		{
			float denominator = (b.x - a.x) * (d.y - c.y) - (b.y - a.y) * (d.x - c.x);
			float numeratorA = (a.y - c.y) * (d.x - c.x) - (a.x - c.x) * (d.y - c.y);
			float numeratorB = (a.y - c.y) * (b.x - a.x) - (a.x - c.x) * (b.y - a.y);
			// Parallel segments count as crossing only when both numerators are zero, which means
			// they are collinear. Otherwise both parameters must lie in [0,1], endpoints included.
			if (denominator == 0f)
			{
				return numeratorA == 0f && numeratorB == 0f;
			}
			float ratioA = numeratorA / denominator;
			float ratioB = numeratorB / denominator;
			return ratioA >= 0f && ratioA <= 1f && (ratioB >= 0f && ratioB <= 1f);
		}
	}
}
