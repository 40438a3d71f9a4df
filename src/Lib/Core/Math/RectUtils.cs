/*
 * Extension helpers on UnityEngine.Rect for point tests, the centre and overlap, plus a parser for
 * "x,y,width,height" text.
 */
using System;
using UnityEngine;

namespace Lib.Core.Math
{
	public static class RectUtils
	{
		public static bool IsInside(this Rect rect, Vector2 p)
		{
			// Half-open test: the left and top edges are inside and the right and bottom edges are
			// not, so for (0,0,10,10) a point at x = 10 is outside.
			return p.x >= rect.x && p.y >= rect.y && p.x < rect.x + rect.width && p.y < rect.y + rect.height;
		}

		public static bool IsInside(this Rect rect, float px, float py)
		{
			return px >= rect.x && py >= rect.y && px < rect.x + rect.width && py < rect.y + rect.height;
		}

		public static Vector2 GetCenter(this Rect rect)
		{
			return new Vector2(rect.x + rect.width * 0.5f, rect.y + rect.height * 0.5f);
		}

		public static bool Intersects(this Rect rect, Rect other)
		{
			// Unlike IsInside, every edge is inclusive here, so (0,0,10,10) and (10,0,5,5), which
			// only touch, count as intersecting.
			return rect.x + rect.width >= other.x && rect.y + rect.height >= other.y && rect.x <= other.x + other.width && rect.y <= other.y + other.height;
		}

		public static Rect FromString(string pos)
		{
			float x = 0f;
			float y = 0f;
			float width = 0f;
			float height = 0f;
			if (pos != null)
			{
				string[] array = pos.Split(new char[]
				{
					','
				});
				// Null or any part count other than four gives a zero Rect; float.Parse uses the
				// current culture and throws on malformed numbers.
				if (array.Length == 4)
				{
					x = float.Parse(array[0]);
					y = float.Parse(array[1]);
					width = float.Parse(array[2]);
					height = float.Parse(array[3]);
				}
			}
			return new Rect(x, y, width, height);
		}
	}
}
