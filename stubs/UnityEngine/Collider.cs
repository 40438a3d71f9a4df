// Stand-in for Unity's Collider and BoxCollider (UnityEngine): shapes with a world-space box around them; there is no physics simulation.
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

		// The world-space box around the shape.
		public virtual Bounds bounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		// Unity's default box size; nothing in the game changes it.
		private readonly Vector3 mSize = Vector3.one;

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
