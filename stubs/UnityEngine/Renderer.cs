// Stand-in for Unity's Renderer, MeshRenderer and SkinnedMeshRenderer (UnityEngine): hold materials, visibility and bones; draw nothing.
namespace UnityEngine
{
	public enum SkinQuality
	{
		Auto = 0,
		Bone1 = 1,
		Bones2 = 2,
		Bones4 = 4
	}

	public class Renderer : Component
	{
		private Material[] mMaterials = new Material[0];
		private bool mOwnMaterial;
		private bool mEnabled = true;

		public bool enabled
		{
			get { return mEnabled; }
			set { mEnabled = value; }
		}

		public bool castShadows { get; set; }
		public bool receiveShadows { get; set; }

		public Material sharedMaterial
		{
			get { return mMaterials.Length > 0 ? mMaterials[0] : null; }
			set
			{
				mMaterials = new Material[] { value };
				mOwnMaterial = false;
			}
		}

		// As Unity: reading material gives this renderer its own copy of the shared material.
		public Material material
		{
			get
			{
				if (mMaterials.Length == 0)
				{
					return null;
				}
				if (!mOwnMaterial && mMaterials[0] != null)
				{
					mMaterials[0] = new Material(mMaterials[0]);
					mMaterials[0].name += " (Instance)";
					mOwnMaterial = true;
				}
				return mMaterials[0];
			}
			set
			{
				mMaterials = new Material[] { value };
				mOwnMaterial = true;
			}
		}

		// The world box around the mesh of this object, from its MeshFilter if there is one.
		public virtual Bounds bounds
		{
			get
			{
				MeshFilter f = GetComponent<MeshFilter>();
				return WorldBounds(f == null ? null : f.sharedMesh);
			}
		}

		internal Bounds WorldBounds(Mesh mesh)
		{
			Transform t = transform;
			if (mesh == null)
			{
				return new Bounds(t.position, Vector3.zero);
			}
			Bounds local = mesh.bounds;
			Bounds b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
				b.Encapsulate(t.TransformPoint(corner));
			}
			return b;
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; }
		public Transform rootBone { get; set; }
		public SkinQuality quality { get; set; }
		public bool updateWhenOffscreen { get; set; }

		public override Bounds bounds
		{
			get { return WorldBounds(sharedMesh); }
		}
	}
}
