// Stand-in for Unity's Renderer, MeshRenderer and SkinnedMeshRenderer (UnityEngine): hold a material and bones; draw nothing.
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
		private Material mMaterial;
		private bool mOwnMaterial;

		public bool castShadows { get; set; }
		public bool receiveShadows { get; set; }

		public Material sharedMaterial
		{
			get { return mMaterial; }
			set
			{
				mMaterial = value;
				mOwnMaterial = false;
			}
		}

		// As Unity: reading material gives this renderer its own copy of the shared material.
		public Material material
		{
			get
			{
				if (!mOwnMaterial && mMaterial != null)
				{
					mMaterial = new Material(mMaterial);
					mMaterial.name += " (Instance)";
					mOwnMaterial = true;
				}
				return mMaterial;
			}
			set
			{
				mMaterial = value;
				mOwnMaterial = true;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; }
		public SkinQuality quality { get; set; }
		public bool updateWhenOffscreen { get; set; }
	}
}
