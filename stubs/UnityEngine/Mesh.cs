// Stand-in for Unity's Mesh, MeshFilter and BoneWeight (UnityEngine): meshes hold their vertex data and compute their bounds; nothing is uploaded.
namespace UnityEngine
{
	public struct BoneWeight
	{
		public int boneIndex0;
		public int boneIndex1;
		public int boneIndex2;
		public int boneIndex3;
		public float weight0;
		public float weight1;
		public float weight2;
		public float weight3;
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
		public int subMeshCount { get; set; }

		public Vector2[] uv1
		{
			get { return uv2; }
			set { uv2 = value; }
		}

		public int vertexCount
		{
			get { return vertices == null ? 0 : vertices.Length; }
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
			subMeshCount = 1;
		}

		public void MarkDynamic()
		{
			// Only a hint for the GPU upload.
		}

		public void RecalculateBounds()
		{
			if (vertices == null || vertices.Length == 0)
			{
				bounds = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			Vector3 min = vertices[0];
			Vector3 max = vertices[0];
			foreach (Vector3 v in vertices)
			{
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			Bounds b = new Bounds();
			b.SetMinMax(min, max);
			bounds = b;
		}
	}

	public sealed class MeshFilter : Component
	{
		private Mesh mMesh;

		public Mesh sharedMesh
		{
			get { return mMesh; }
			set { mMesh = value; }
		}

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
