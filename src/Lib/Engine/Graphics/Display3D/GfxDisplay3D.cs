/*
 * Ties a Unity GameObject root to a named viewport. Init looks up the viewport, either by name or
 * from visual params, and asserts that it exists. Visible switches the root's active state on and
 * off. Dispose removes the root mesh from the viewport before the GameObject itself is disposed.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics.Display3D
{
	public class GfxDisplay3D : Disposable
	{
		// Gameobject 
		public GameObject Root;
		public GfxViewport Viewport;
		protected VisualParams mVisualParams;

		private bool mVisible = true;

		//-------------------------
		#region GfxDisplay3D

		public GfxDisplay3D()
		{
		}

		public void Init(string viewportName)
		{
			Viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
			DebugUtils.Assert(Viewport != null, "GfxMesh: viewport " + viewportName + " doesn't exist");
		}

		public void Init(VisualParams visualParams)
		{
			mVisualParams = visualParams;
			Init(mVisualParams.Viewport);
		}

		public override void Dispose()
		{
			if (Viewport != null)
			{
				// This runs before SafeDisposeGameObject, so the viewport is handed the root while
				// it still exists.
				Viewport.RemoveUnityMesh(Root, true);
				Viewport = null;
			}

            SafeDisposeGameObject(ref Root);
            
			base.Dispose();
		}

		public void SetPosition(float x, float y)
		{
		}

		public bool Visible
		{
			get
			{
				return mVisible;
			}
			set
			{
				if (value != mVisible)
				{
					mVisible = value;

                    // The new value is stored even when Root is null, and this setter does not
                    // apply it to the root later.
                    if (Root != null)
                    {
				        Root.SetActive(mVisible);
                    }
				}
			}
		}

		#endregion
	}

}
