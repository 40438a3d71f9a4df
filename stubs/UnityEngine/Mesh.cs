// Stand-in for Unity's Mesh, MeshFilter and BoneWeight (UnityEngine): meshes hold their vertex data and compute their bounds; nothing is uploaded.
namespace UnityEngine
{
	public struct BoneWeight
	{
	}

	public sealed class Mesh : Object
	{
		public Mesh()
		{
			Clear();
		}

		public Vector3[] vertices { get; set; }
		public Vector3[] normals { get; set; }
		public Vector4[] tangents { get; set; }
		public Vector2[] uv { get; set; }
		public Vector2[] uv2 { get; set; }
		public Color[] colors { get; set; }
		public Color32[] colors32 { get; set; }
		public int[] triangles { get; set; }
		public BoneWeight[] boneWeights { get; set; }
		public Matrix4x4[] bindposes { get; set; }
		public Bounds bounds { get; set; }

		public Vector2[] uv1
		{
			get { return uv2; }
			set { uv2 = value; }
		}

		internal override Object CloneAsset()
		{
			Mesh m = (Mesh)ShallowCopy();
			m.vertices = Copy(vertices);
			m.normals = Copy(normals);
			m.tangents = Copy(tangents);
			m.uv = Copy(uv);
			m.uv2 = Copy(uv2);
			m.colors = Copy(colors);
			m.colors32 = Copy(colors32);
			m.triangles = Copy(triangles);
			m.boneWeights = Copy(boneWeights);
			m.bindposes = Copy(bindposes);
			return m;
		}

		private static T[] Copy<T>(T[] a)
		{
			return a == null ? null : (T[])a.Clone();
		}

		public void Clear()
		{
			Clear(true);
		}

		public void Clear(bool keepVertexLayout)
		{
			vertices = new Vector3[0];
			normals = new Vector3[0];
			tangents = new Vector4[0];
			uv = new Vector2[0];
			uv2 = new Vector2[0];
			colors = new Color[0];
			colors32 = new Color32[0];
			triangles = new int[0];
			boneWeights = new BoneWeight[0];
			bindposes = new Matrix4x4[0];
			bounds = new Bounds(Vector3.zero, Vector3.zero);
		}

		public void MarkDynamic()
		{
			// Only a hint for the GPU upload.
		}
	}

	public sealed class MeshFilter : Component
	{
		private Mesh mMesh;

		// Unity gives each filter its own mesh on first access (a new empty one when none is set).
		public Mesh mesh
		{
			get
			{
				if (mMesh == null)
				{
					mMesh = new Mesh();
				}
				return mMesh;
			}
			set { mMesh = value; }
		}
	}
}
