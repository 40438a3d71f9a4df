// Stand-in for Unity's Collider and BoxCollider (UnityEngine): shapes that answer ray tests against their box; there is no physics simulation.
namespace UnityEngine
{
	public class Collider : Component
	{
		private bool mEnabled = true;

		public bool enabled
		{
			get { return mEnabled; }
			set { mEnabled = value; }
		}

		public bool isTrigger { get; set; }

		public Material sharedMaterial { get; set; }

		// The world-space box around the shape.
		public virtual Bounds bounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			float d;
			if (!mEnabled || !bounds.IntersectRay(ray, out d) || d > maxDistance)
			{
				return false;
			}
			hitInfo.point = ray.GetPoint(d);
			hitInfo.distance = d;
			hitInfo.collider = this;
			hitInfo.normal = -ray.direction;
			return true;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		private Vector3 mSize = Vector3.one;

		public Vector3 size
		{
			get { return mSize; }
			set { mSize = value; }
		}

		public override Bounds bounds
		{
			get
			{
				Transform t = transform;
				Bounds b = new Bounds(t.TransformPoint(center), Vector3.zero);
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = center + Vector3.Scale(mSize * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
					b.Encapsulate(t.TransformPoint(corner));
				}
				return b;
			}
		}
	}
}
