/*
 * Loads a model by appending ".fbx" to the URL, instantiates it at the origin as Root, and
 * registers it with the viewport on its culling layer. If the model carries LODObjects, each
 * listed texture is then requested and assigned to the renderer's material property when it
 * arrives.
 */
using System;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics.Display3D
{
	/// <summary>
	/// providing mesh interface over existing unity mesh
	/// </summary>
	public class GfxMesh : GfxDisplay3D
	{
        private const bool TintMips = true;

		public GfxMesh()
		{
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public void Load(string url, Call<GfxDisplay3D> callerOnLoad)
		{
			Singleton<DataManager>.Inst.Load(url + ".fbx", Call<object>.Make(OnLoad, url, callerOnLoad));
		}

		private void OnTextureHighLoaded(object obj, string texturePropertyName)
		{
            // Texture loads complete after OnLoad returns, so the mesh may be disposed by then.
            if (IsDisposed)
            {
                return;
            }
			if (obj != null)
			{
				Texture2D texture = obj as Texture2D;
				if (texture != null)
				{
					MeshRenderer renderer = Root.GetComponent<MeshRenderer>();
					if (renderer != null)
					{
						if(TintMips) renderer.material.SetTexture(texturePropertyName, texture);
					}
				}
			}
		}

		private void OnLoad(object o, string url, Call<GfxDisplay3D> callerOnLoad)
		{
			// On a null load result nothing is instantiated and callerOnLoad is never invoked.
			if (o != null)
			{
				Root = UnityEngine.Object.Instantiate((GameObject)o, new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
                Root.layer = Viewport.CullingLayer;
				Root.name = url;
				Root.SetActive(Visible);
				Viewport.AddUnityMesh(Root, true);

				LODObjects lod = Root.GetComponent<LODObjects>();
				if (lod != null)
				{
					foreach (var textureProperty in lod.TextureProperties)
					{
						Singleton<DataManager>.Inst.Load<string>(textureProperty.Url, OnTextureHighLoaded, textureProperty.Name);
					}
				}

				// This runs right after the texture requests start, so textures may still be
				// pending.
				if (callerOnLoad != null)
					callerOnLoad.Process(this);
			}
		}
	}
}
