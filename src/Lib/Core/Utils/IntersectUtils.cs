using UnityEngine;
using Game.Utils;

namespace Lib.Core.Utils {
	public static partial class IntersectUtils {

		public static bool LineRoudedAABBIntersect(
				float x, float y, float dispx, float dispy,
				float aabbx, float aabby, float extentx, float extenty, float cornerRadius) {
			Vector2 t;
			return LineRoudedAABBIntersect(
				x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius,
				out t);
		}

		/// <summary>
		/// Intersects the segment from (x,y) along disp with a box whose corners are rounded by
		/// cornerRadius. t first holds the square box's entry and exit fractions of disp, and each
		/// is moved onto a corner arc when it falls in a corner.
		/// </summary>
		public static bool LineRoudedAABBIntersect(
				float x, float y, float dispx, float dispy,
				float aabbx, float aabby, float extentx, float extenty, float cornerRadius,
				out Vector2 t) {

			if (!LineAABBIntersect(x, y, dispx, dispy, aabbx, aabby, extentx, extenty, out t)) {
				return false;
			}

			float t0 = FixCornersIntersect(x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius, t.x);
			float t1 = FixCornersIntersect(x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius, t.y);

			// -2 from FixCornersIntersect means that hit lies in a corner region the rounded
			// corner does not reach; the box is missed only when both ends miss.
			if (t0 == -2 && t1 == -2) {
				return false;
			}

			if (t0 != -2) {
				t.x = t0;
			}
			if (t1 != -2) {
				t.y = t1;
			}

			return true;
		}

		public static bool LineAABBIntersect(
				float x, float y, float dispx, float dispy,
				float aabbx, float aabby,
				float extentx, float extenty) {
			Vector2 t;
			return LineAABBIntersect(
				x, y, dispx, dispy, aabbx, aabby, extentx, extenty,
				out t);
		}

		public static int LineCircleIntersect(
				float x, float y, float dispx, float dispy,
				float circlex, float circley, float radius) {
			Vector2 t;
			return LineCircleIntersect(
				x, y, dispx, dispy, circlex, circley, radius,
				out t);
		}

		/// <summary>
		/// Solves |start + t*disp - centre|^2 = radius^2 with b as half the linear term, so d is a
		/// quarter of the discriminant. Example: start (-2,0), disp (4,0), unit circle at origin
		/// gives a=16, b=-8, c=3, d=16, t=(0.25, 0.75), returning 1.
		/// </summary>
		public static int LineCircleIntersect(
				float x, float y, float dispx, float dispy,
				float circlex, float circley, float radius,
				out Vector2 t) {
			float deltax = x - circlex;
			float deltay = y - circley;
			float c = deltax * deltax + deltay * deltay;
			float a = dispx * dispx + dispy * dispy;

			t = Vector2.zero;

			// A near-zero displacement is treated as a point: 1 if it starts inside, with t left
			// at zero.
			if (a < 0.001f) {
				if (c < (radius * radius)) {
					return 1;
				} else {
					return 0;
				}
			}
			float b = deltax * dispx + deltay * dispy;
			c -= radius * radius;
			float d = b * b - a * c;

			if (d < 0) {
				return 0;
			}

			float d1 = Mathf.Sqrt(d);
			t.x = (-b - d1) / a;
			t.y = (-b + d1) / a;

			// Returns 1 when the entry lies in [0,1), and 0 when the circle is entered at or
			// beyond the end or lies wholly behind the start.
			if (t.x >= 0) {
				if (t.x < 1) {
					return 1;
				} else {
					return 0;
				}
			} else if (t.y > 0) {
				t.x = 0;
				if (b >= 0) {
					return -1;
				} else {
					return 1;
				}
			} else {
				return 0;
			}
		}

		/// <summary>
		/// Tests if a fire arc intersect a line and moves the line so the
		/// fire arc test is passed if posible. All vectors are NOT normalized.
		/// </summary>
		/// <returns>False if there is no intersect.</returns>
		/// <param name='x'>
		/// Start postion of the line in 2D.
		/// </param>
		/// <param name='y'>
		/// Start postion of the line in 2D.
		/// </param>
		/// <param name='dispx'>
		/// Displacment vector of the line in 2D.
		/// </param>
		/// <param name='dispy'>
		/// Displacment vector of the line in 2D.
		/// </param>
		/// <param name='arc'>
		/// A fire arc which contains a position+dir.
		/// </param>
		/// <param name='outt'>
		/// Fraction t of the displacment vector.
		/// x should be moved by x + dispx * t.
		/// y should be moved by y + dispy * t.
		/// </param>
		public static bool LineIntersectArc(float x, float y, float dispx, float dispy, FireArc arc, out Vector2 outt) {
			float t0;
			float t1;
			bool intersect1 = false, intersect2 = false;
			float x1, y1, x2, y2;
			outt.x = 0;
			outt.y = 1;

			// Both endpoints are inside the minRange hole, so nothing of the segment can be in the
			// arc.
			if ((arc.x - x) * (arc.x - x) + (arc.y - y) * (arc.y - y) < arc.minRange * arc.minRange &&
				(arc.x - (x + dispx)) * (arc.x - (x + dispx)) + (arc.y - (y + dispy)) * (arc.y - (y + dispy)) < arc.minRange * arc.minRange) {
				return false;
			}

			Vector2 t;
			if (LineCircleIntersect(x, y, dispx, dispy, arc.x, arc.y, arc.maxRange, out t) == 0) {
				return false;
			}

			t0 = Mathf.Max(t.x, 0); // 0 < t0 < 1
			x1 = x + dispx * t0;
			y1 = y + dispy * t0;

			if (CircleIntersectArc(x1, y1, 0.01f, arc)) { // Small circle so position is important.
				outt.x = t0;
				intersect1 = true;
			}

			// The exit fraction is capped at the segment end and only tested when the exit lies
			// ahead of the start.
			t1 = Mathf.Min(t.y, 1);
			if (t.y > 0) {
				x2 = x + dispx * t1;
				y2 = y + dispy * t1;
				if (CircleIntersectArc(x2, y2, 0.01f, arc)) {
					outt.y = t1;
				}
			}

			// With a hole, t is reused for the inner circle; intersect2 records that the entry
			// into the hole lies inside the arc.
			if (arc.minRange > 0) {
				if (LineCircleIntersect(x, y, dispx, dispy, arc.x, arc.y, arc.minRange, out t) != 0) {
					x1 = x + dispx * t.x;
					y1 = y + dispy * t.x;
					if (CircleIntersectArc(x1, y1, 0.01f, arc)) {
						intersect2 = true;
					}

					if (t.y < 1) {
						x2 = x + dispx * t.y;
						y2 = y + dispy * t.y;
						// We never use t1 again so doesn't need to be set.
					}
				}
			}
			// The segment is cut at the hole. A start inside the hole (t.x clamped to 0) moves the
			// start to the hole exit; otherwise the end is pulled back to the hole entry.
			if (intersect2) {
				DebugUtils.Assert(intersect1); // No point in testing t.y
				// Choose t0 or t1 as the intersect point
				if (t.x == 0) {
					outt.x = t.y;
				} else {
					outt.y = t.x;
				}
			}

			// If arc is not the entire circle, test against edges
			if (arc.leftEdgeX != arc.rightEdgeX || arc.leftEdgeY != arc.rightEdgeY) { // If the edges are the same it's the whole circle

				// Left edge
				x1 = arc.x + arc.leftEdgeX * arc.minRange;
				y1 = arc.y + arc.leftEdgeY * arc.minRange;
				// The edge runs from its minRange point to its maxRange point; x2,y2 is its
				// displacement, not its end point, as LineLineIntersect expects.
				x2 = arc.leftEdgeX * (arc.maxRange - arc.minRange);
				y2 = arc.leftEdgeY * (arc.maxRange - arc.minRange);

				// Only a crossing inside both segments, with each fraction in [0,1), narrows outt;
				// IsLeftSide on the start point chooses whether the start or the end is clipped.
				if (LineLineIntersect(x, y, dispx, dispy, x1, y1, x2, y2, out t) &&
					t.x >= 0 && t.x < 1 &&
					t.y >= 0 && t.y < 1) {

					// Fixup minmax, not correct, but results in easier contact normal.
					if (IsLeftSide(x2, y2, x - x1, y - y1)) {
						// t.x is on the correct side
						outt.x = Mathf.Max(outt.x, t.x);
					} else {
						// t.y is on the correct side
						outt.y = Mathf.Min(outt.y, t.y);
					}
				}

				// Right edge

				x1 = arc.x + arc.rightEdgeX * arc.minRange;
				y1 = arc.y + arc.rightEdgeY * arc.minRange;
				x2 = arc.rightEdgeX * (arc.maxRange - arc.minRange);
				y2 = arc.rightEdgeY * (arc.maxRange - arc.minRange);

				// Mirror of the left edge, with the sides swapped.
				if (LineLineIntersect(x, y, dispx, dispy, x1, y1, x2, y2, out t) &&
					t.x >= 0 && t.x < 1 &&
					t.y >= 0 && t.y < 1) {

					// Fixup minmax, not correct, but results in easier contact normal.
					if (IsLeftSide(x2, y2, x - x1, y - y1)) {
						// t.y is on the correct side
						outt.y = Mathf.Min(outt.y, t.y);
					} else {
						// t.x is on the correct side
						outt.x = Mathf.Max(outt.x, t.x);
					}
				}
			}
			return true;
		}

		// Returns true if an intersect was detected.
		public static bool LineLineIntersect(
				float l1x, float l1y, float ldisp1x, float ldisp1y,
				float l2x, float l2y, float ldisp2x, float ldisp2y,
				out Vector2 outt) {
			float d;
			float dx;
			float dy;
			float oneOverD;

			d = ldisp2x * ldisp1y - ldisp2y * ldisp1x;
			if (Mathf.Abs(d) > 0.001f) {
				dx = l2x - l1x;
				dy = l2y - l1y;
				oneOverD = 1.0f / d;
				outt.x = (ldisp2x * dy - ldisp2y * dx) * oneOverD;
				outt.y = (ldisp1x * dy - ldisp1y * dx) * oneOverD;

				return true;
			} else {
				outt = Vector2.zero;
				return false;
			}
		}

		// arc.leftEdgeX..arc.rightEdgeY Has be NORMALIZED.
		public static bool CircleIntersectArc(
				float targetx, float targety, float targetRad, FireArc arc) {

			// An empty or inverted range band contains nothing.
			if (arc.minRange >= arc.maxRange) {
				return false;
			}

			// distance to arc.pos
			float l = (targetx - arc.x) * (targetx - arc.x) + (targety - arc.y) * (targety - arc.y);

			if (l > (arc.maxRange + targetRad) * (arc.maxRange + targetRad)) {
				return false;
			}

			if (targetRad < arc.maxRange && l < (arc.minRange - targetRad) * (arc.minRange - targetRad)) {
				return false;
			}

			// Calculate l23, the distance to left and right ponts
			float edgex, edgey, edgex1, edgey1;

			// Set up left, mid, right points
			// Has to be true right means lookx.
			if (arc.leftEdgeX != arc.rightEdgeX || arc.leftEdgeY != arc.rightEdgeY) {

				// Depending on the edge order, the sector is either the intersection of the two
				// edge half-planes, where being outside either edge rejects, or, in the else
				// branch, their union.
				if (IsLeftSide(arc.rightEdgeX, arc.rightEdgeY, arc.leftEdgeX, arc.leftEdgeY)) {

					edgex = arc.x + arc.leftEdgeX * arc.minRange;
					edgey = arc.y + arc.leftEdgeY * arc.minRange;

					edgex1 = arc.x + arc.leftEdgeX * arc.maxRange;
					edgey1 = arc.y + arc.leftEdgeY * arc.maxRange;

					// point is left of left edge.
					l = SignedDistToEdge(targetx, targety, edgex, edgey, edgex1, edgey1);
					if (l < 0 && -l > targetRad) {
						return false;
					}

					edgex = arc.x + arc.rightEdgeX * arc.minRange;
					edgey = arc.y + arc.rightEdgeY * arc.minRange;

					edgex1 = arc.x + arc.rightEdgeX * arc.maxRange;
					edgey1 = arc.y + arc.rightEdgeY * arc.maxRange;

					// point is right of right edge.
					l = SignedDistToEdge(targetx, targety, edgex, edgey, edgex1, edgey1);
					if (l > 0 && l > targetRad) {
						return false;
					}
				} else {
					// If left is left of right we either have to pass left test or right test

					edgex = arc.x + arc.leftEdgeX * arc.minRange;
					edgey = arc.y + arc.leftEdgeY * arc.minRange;

					edgex1 = arc.x + arc.leftEdgeX * arc.maxRange;
					edgey1 = arc.y + arc.leftEdgeY * arc.maxRange;

					l = SignedDistToEdge(targetx, targety, edgex, edgey, edgex1, edgey1);
					// In the union case, rejection needs the target outside the left edge and,
					// below, outside the right edge.
					if (l < 0 && -l >= targetRad) {

						// Test right line
						edgex = arc.x + arc.rightEdgeX * arc.minRange;
						edgey = arc.y + arc.rightEdgeY * arc.minRange;

						edgex1 = arc.x + arc.rightEdgeX * arc.maxRange;
						edgey1 = arc.y + arc.rightEdgeY * arc.maxRange;

						// point is right of right edge.
						l = SignedDistToEdge(targetx, targety, edgex, edgey, edgex1, edgey1);
						if (l >= 0 && l >= targetRad) {
							return false;
						}							
					}
				}
			}
			return true;
		}

		private static float FixCornersIntersect(
				float x, float y, float dispx, float dispy,
				float aabbx, float aabby, float extentx, float extenty,
				float cornerRadius, float t) {

			// Hit point at fraction t, relative to the box centre.
			float cx = x + dispx * t - aabbx;
			float cy = y + dispy * t - aabby;

			// A hit counts as in a corner only when both coordinates lie past the straight part of
			// the sides; points within 0.1 of either centre axis never do.
			if (Mathf.Abs(cx) > 0.1f && Mathf.Abs(cx) > extentx - cornerRadius &&
				Mathf.Abs(cy) > 0.1f && Mathf.Abs(cy) > extenty - cornerRadius) {

				// Centre of the corner circle, inset by cornerRadius in the hit's quadrant.
				float ccx = cx < 0 ? aabbx - extentx + cornerRadius : aabbx + extentx - cornerRadius;
				float ccy = cy < 0 ? aabby - extenty + cornerRadius : aabby + extenty - cornerRadius;

				Vector2 ct;
				int r = LineCircleIntersect(x, y, dispx, dispy, ccx, ccy, cornerRadius, out ct);
				if (r == 0) {
					return -2;
				} else if (t < 0 && r == -1 && ct.x == 0) {
					return 0;
				}

				float ex, ey;
				if (ct.x >= 0) {
					ex = x + dispx * ct.x - aabbx;
					ey = y + dispy * ct.x - aabby;

					// ex < 0 == (cx < 0) parses as (ex < 0) == (cx < 0). The root must be in the
					// same quadrant and the same corner region as the box hit.
					if (ex < 0 == (cx < 0) && ey < 0 == (cy < 0) && Mathf.Abs(ex) > extentx - cornerRadius && Mathf.Abs(ey) > extenty - cornerRadius) {
						return ct.x;
					}
				}
				if (ct.y >= 0) {
					ex = x + dispx * ct.y - aabbx;
					ey = y + dispy * ct.y - aabby;

					if (ex < 0 == (cx < 0) && ey < 0 == (cy < 0) && Mathf.Abs(ex) > extentx - cornerRadius && Mathf.Abs(ey) > extenty - cornerRadius) {
						return ct.y;
					}
				}

				return -2;
			}

			// Not in a corner, so the square box's fraction stands.
			return t;
		}

		private static float FixFireDir(FireArc fireArc, Vector2 fireDir) {

			// Dot product of the arc direction and fireDir; cosa <= -0.999 is treated as a full
			// circle.
			float d = fireArc.dirx * fireDir.x + fireArc.diry * fireDir.y;
			if (fireArc.cosa <= -0.999) {
				return d; // Have problem here with cosa being less than -1... wtf
			}
			// Outside the arc: snap to the edge with the larger dot product. fireDir is a Vector2
			// struct copy, so the snap only changes d.
			if (d < fireArc.cosa) {
				float l = fireArc.leftEdgeX * fireDir.x + fireArc.leftEdgeY * fireDir.y;
				float r = fireArc.rightEdgeX * fireDir.x + fireArc.rightEdgeY * fireDir.y;

				if (l > r) {
					fireDir.x = fireArc.leftEdgeX;
					fireDir.y = fireArc.leftEdgeY;
				} else {
					fireDir.x = fireArc.rightEdgeX;
					fireDir.y = fireArc.rightEdgeY;
				}
				d = fireArc.dirx * fireDir.x + fireArc.diry * fireDir.y;
			}

			// -2 lies below any dot product of unit vectors and marks that no direction fits the
			// arc.
			if (d < fireArc.cosa) {
				return -2;
			} else {
				return d;
			}
		}

		public static bool IsLeftSide(float dispx, float dispy, float x, float y) {
			// Determine the sign of the z component of the cross product.
			// This is all we care about.
			float cross = -dispy * x + dispx * y;

			// Collinear points give a cross product of 0 and count as not left.
			return cross < 0;
		}

		// Positive distance means that the point x,y is to the right of the lines
		// edge1 edge2, where right is in the directions of going from edge2 to edge1.
		public static float SignedDistToEdge(float x, float y, float edge1x, float edge1y, float edge2x, float edge2y) {
			// Example: edge (0,0) to (0,2) and point (1,1) give side -1 and u 1, inside [0,2], so
			// the result is -1. Beyond either end, the distance to that end point is used with the
			// sign of side.
			float dirx = edge2x - edge1x;
			float diry = edge2y - edge1y;
			float dirlen = Mathf.Sqrt(dirx * dirx + diry * diry);

			if (dirlen > 0.001f) {
				dirx /= dirlen;
				diry /= dirlen;
			}

			float vectorx = x - edge1x;
			float vectory = y - edge1y;

			float side = -diry * vectorx + dirx * vectory;
			float u = dirx * vectorx + diry * vectory;

			if (u < 0) {
				// The base of the perpendicular intersection was outside the line segment on the left
				float d = Mathf.Sqrt(vectorx * vectorx + vectory * vectory);
				return side < 0 ? -d : d;
			} else if (u > dirlen) {
				// The base of the perpendicular intersection was outside the line segment on the right
				float d = Mathf.Sqrt((x - edge2x) * (x - edge2x) + (y - edge2y) * (y - edge2y));
				return (side < 0) ? -d : d;
			} else {
				return side;
			}
		}
	}
}
