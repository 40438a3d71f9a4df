using UnityEngine;
using Game.Utils;

namespace Lib.Core.Utils
{
	// Box tests and the fire direction test of IntersectUtils (the line, circle and arc tests are
	// in the other part).
	public static partial class IntersectUtils
	{
		// Slab test of the segment (x,y)+(dispx,dispy)*t, 0 <= t < 1, against the box centred on
		// (aabbx,aabby) with half sizes extentx, extenty. t.x is where the line enters the box
		// (negative when the segment starts inside it), t.y where it leaves.
		public static bool LineAABBIntersect(
				float x, float y, float dispx, float dispy,
				float aabbx, float aabby,
				float extentx, float extenty,
				out Vector2 t)
		{
			float tmin = float.NegativeInfinity;
			float tmax = float.PositiveInfinity;
			t = Vector2.zero;

			if (!Slab(x - aabbx, dispx, extentx, ref tmin, ref tmax) ||
				!Slab(y - aabby, dispy, extenty, ref tmin, ref tmax))
			{
				return false;
			}
			// Rejects boxes wholly behind the start, boxes entered at or after the segment's end,
			// and cases where the two slabs do not overlap.
			if (tmax < 0 || tmin >= 1 || tmin > tmax)
			{
				return false;
			}
			t.x = tmin;
			t.y = tmax;
			return true;
		}

		// narrows [tmin, tmax] to where start + disp * t lies within [-extent, extent] on one axis
		private static bool Slab(float start, float disp, float extent, ref float tmin, ref float tmax)
		{
			// A near-zero displacement is treated as parallel to the slab. [tmin, tmax] is left
			// unchanged and the test passes only if the start already lies within the slab.
			if (Mathf.Abs(disp) < 0.0001f)
			{
				return start >= -extent && start <= extent;
			}
			float t0 = (-extent - start) / disp;
			float t1 = (extent - start) / disp;
			if (t0 > t1)
			{
				float tmp = t0;
				t0 = t1;
				t1 = tmp;
			}
			tmin = Mathf.Max(tmin, t0);
			tmax = Mathf.Min(tmax, t1);
			return tmin <= tmax;
		}

		// Direction from the arc to a target circle (x, y, radius), turned onto the nearer edge
		// when the target's centre lies outside the arc's angle. Returns the cosine between that
		// direction and the arc's facing, or 2 when the target cannot be hit from the arc.
		public static float GetFireDir(float x, float y, float radius, FireArc arc, out Vector2 fireDir)
		{
			fireDir.x = x - arc.x;
			fireDir.y = y - arc.y;
			float len = Mathf.Sqrt(fireDir.x * fireDir.x + fireDir.y * fireDir.y);
			// A target at the arc's own position takes the arc's facing as its direction.
			if (len < 0.001f)
			{
				fireDir.x = arc.dirx;
				fireDir.y = arc.diry;
			}
			else
			{
				fireDir.x /= len;
				fireDir.y /= len;
			}

			if (!CircleIntersectArc(x, y, radius, arc))
			{
				return 2f;
			}

			float d = FixFireDir(arc, fireDir);
			if (d == -2)
			{
				return 2f;
			}
			// A cosa at or below -0.999 is treated as an arc covering every direction, so no edge
			// clamping is done. Otherwise a direction outside the arc is replaced by whichever
			// edge has the larger dot product with it, which is the nearer edge.
			if (arc.cosa > -0.999f && fireDir.x * arc.dirx + fireDir.y * arc.diry < arc.cosa)
			{
				float l = arc.leftEdgeX * fireDir.x + arc.leftEdgeY * fireDir.y;
				float r = arc.rightEdgeX * fireDir.x + arc.rightEdgeY * fireDir.y;
				fireDir.x = l > r ? arc.leftEdgeX : arc.rightEdgeX;
				fireDir.y = l > r ? arc.leftEdgeY : arc.rightEdgeY;
			}
			return d;
		}
	}
}
