/*
 * Wraps a new GameObject with an optional MeshFilter and either a MeshRenderer or a
 * SkinnedMeshRenderer, and exposes its mesh, material and layer. RendererType None creates only
 * the GameObject, with a null Mesh. Mesh takes the filter's mesh. SkinnedMesh creates a separate
 * Mesh, which UpdateBoneData assigns as sharedMesh. Shadows are turned off, the object is parented
 * under goRoot when one is given, and it is reset to the origin. Dispose destroys both the mesh
 * and the GameObject.
 */
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// 	Encapsulate a GameObject with a renderer w/o a material with a texture.
	/// </summary>
	public class GfxPrimitive : Disposable 
	{
		protected static GameObject mRootGameObject;
            
	    protected string mName;
	    protected MeshFilter mMeshFilter;
	    protected Renderer mMeshRenderer;                      
	    protected GameObject mGameObject;
        public Mesh Mesh;

		public enum RendererType                                         
        {
            None, 
            Mesh,
            SkinnedMesh,
		}

        public GfxPrimitive(string name, bool dynamic, GameObject goRoot, RendererType rt)
		{    
			mName = name;

			mGameObject = new GameObject(name);
			if (rt != RendererType.None)
			{
				mMeshFilter = mGameObject.AddComponent<MeshFilter>();
			}
			if (rt == RendererType.Mesh)
			{
				mMeshRenderer = mGameObject.AddComponent<MeshRenderer>();
				// Reading MeshFilter.mesh gives this object its own mesh instance.
				Mesh = mMeshFilter.mesh;
			}
			else if (rt == RendererType.SkinnedMesh)
			{
				mMeshRenderer = mGameObject.AddComponent<SkinnedMeshRenderer>();
                // Skinning keeps updating even while the renderer is off-screen.
                SkinnedRenderer.updateWhenOffscreen = true;
				Mesh = new Mesh();
			}
			if (mMeshRenderer != null)
			{
				mMeshRenderer.castShadows = false;
				mMeshRenderer.receiveShadows = false;
			}
			if (goRoot != null)
			{
                mGameObject.transform.parent = goRoot.transform;
            }

			// Only a primitive that has a mesh can be marked dynamic.
			if (dynamic && Mesh != null)
			{
				Mesh.MarkDynamic();
			}

			mGameObject.transform.position = Vector3.zero;
			mGameObject.transform.rotation = Quaternion.identity;
		}

		public GameObject GetGameObject
		{
			get 
            {
                return mGameObject;
			}
		}

		public Renderer Renderer
		{
			get 
			{ 
				return mMeshRenderer; 				
			}
        }

		public SkinnedMeshRenderer SkinnedRenderer
		{
			get 
			{
				// Null unless the primitive was created as SkinnedMesh.
				return (mMeshRenderer as SkinnedMeshRenderer); 
			}
		}

		public override void Dispose()
		{
			base.Dispose();

			Material = null;
			if (Mesh != null)
			{
				// Destroying a GameObject does not destroy its meshes, so the mesh is destroyed
				// explicitly first.
				Object.Destroy(Mesh);
				Mesh = null;
			}
			Object.Destroy(mGameObject);
			mGameObject = null;
		}

		/// <summary>
		/// Calls are kept only in builds that define UNITY_EDITOR; the body does nothing.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		public void SetDynamicName(int renderOrder, int count)
		{
		}

		public void SetSkinQuality(SkinQuality quality)
		{
			if (SkinnedRenderer != null)
				SkinnedRenderer.quality = quality;
		}

		public int CullingLayer
		{
			set { mGameObject.layer = value; }
			get { return mGameObject.layer; }
		}

		public Material Material
		{
			// With no renderer, the getter returns null and the setter is ignored.
			get { return (mMeshRenderer == null) ? null : mMeshRenderer.material; }
			set
			{
				if (mMeshRenderer != null)
				{
					mMeshRenderer.material = value;
				}
			}
		}
	}
}
