// Stand-in for Unity's Ray, RaycastHit and Plane (UnityEngine): ray geometry with real math; no physics scene to hit.
using System;

namespace UnityEngine
{
	public struct Ray
	{
		private Vector3 mOrigin;
		private Vector3 mDirection;

		public Ray(Vector3 origin, Vector3 direction)
		{
			mOrigin = origin;
			mDirection = direction.normalized;
		}

		public Vector3 origin
		{
			get { return mOrigin; }
			set { mOrigin = value; }
		}

		public Vector3 direction
		{
			get { return mDirection; }
			set { mDirection = value.normalized; }
		}

		public Vector3 GetPoint(float distance)
		{
			return mOrigin + mDirection * distance;
		}

		public override string ToString()
		{
			return "Origin: " + mOrigin + ", Dir: " + mDirection;
		}
	}

	public struct RaycastHit
	{
		public Collider collider { get; set; }
	}

	public struct Plane
	{
		private Vector3 mNormal;
		private float mDistance;

		public Plane(Vector3 inNormal, float d)
		{
			mNormal = inNormal.normalized;
			mDistance = d;
		}

		// As Unity: false when the ray is parallel or points away; enter is the distance along the ray.
		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, mNormal);
			float ndot = -Vector3.Dot(ray.origin, mNormal) - mDistance;
			if (Math.Abs(vdot) < 1e-6f)
			{
				enter = 0f;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0f;
		}
	}
}
