/*
 * Integer 2D point with conversions to and from UnityEngine.Vector2 and a "(X,Y)" string form.
 */
using UnityEngine;

namespace Lib.Core.Math
{
	public struct Vec2
	{
		public static Vec2 zero
		{
			get
			{
				return new Vec2(0, 0);
			}
		}

        public static Vec2 one
        {
            get
            {
                return new Vec2(1, 1);
            }
        }

		public int X;

		public int Y;

		/// <summary>
		/// Both parameters default to 0, so Vec2(5) is (5, 0).
		/// </summary>
		public Vec2 (int x = 0, int y = 0)
		{
			X = x;
			Y = y;
		}

		public Vec2(Vector2 vector)
		{
			// The casts truncate toward zero, so (1.7, -1.7) becomes (1, -1).
			X = (int)vector.x;
			Y = (int)vector.y;
		}

		public Vector2 ToVector2()
		{
			return new Vector2((float)X, (float)Y);
		}

		public override string ToString ()
		{
			return string.Format("({0},{1})", X, Y);
		}
	}
}
