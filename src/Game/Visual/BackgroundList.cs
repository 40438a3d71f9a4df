/*
 * Keeps a fixed number of background slots, each pairing a mesh-atlas background instance with its
 * viewports, camera and viewport settings. The owner sizes the list in the constructor, then calls
 * InitGfx for each slot, which finds or creates the viewports and starts an asynchronous
 * descriptor load; OnBackgroundLoaded later builds the mesh and attaches it. Update animates the
 * slots that have loaded, and Refresh tears the meshes down and reloads them from the stored urls.
 * Dispose releases meshes and viewports and nulls the list, so no other method can run after it.
 */
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using UnityEngine;
using Lib.Core;

namespace Game.Visual
{
	public class BackgroundList : Disposable, IUEditRegisterable
    {		
		#region Public Visible
		/// <summary>
		/// State for one slot; backgroundInstance stays null until its descriptor has loaded, and
		/// Update and the teardown loops skip such slots.
		/// </summary>
		public class BackgroundInfo
		{
			public GfxMeshAtlasInstanceBackground backgroundInstance;
			public string url;
			public GfxViewport viewportBackgroundGame;
			public GfxViewport viewportBackground;
			public Camera mBackgroundCamera;
			public BackgroundSystemDescr.BackgroundViewport mBackgroundViewport;
		}

		public List<BackgroundInfo> Backgrounds;
		public bool IsPlanet;
		public CommonView View;
		#endregion

        public BackgroundList(CommonView view, int count, bool isPlanet)
        {
			View = view;
			IsPlanet = isPlanet;
			Backgrounds = new List<BackgroundInfo>();

			// Slots start empty and InitGfx fills them by index, so that index must stay below
			// count.
			for (int i = 0 ; i < count ; ++i)
			{				
				Backgrounds.Add(new BackgroundInfo());
			}
        }

		public override void Dispose()
        {			
            for (int i = 0; i < Backgrounds.Count; i++)
            {
                BackgroundInfo info = Backgrounds[i];
                if (info.backgroundInstance != null)
                {
                    // The mesh is removed from its viewport before it is disposed, so the viewport
                    // never holds a disposed instance.
                    info.viewportBackground.RemoveMeshAtlasInstance(info.backgroundInstance);
                    info.backgroundInstance.Dispose();
                    info.backgroundInstance = null;
                }

				if (info.viewportBackgroundGame != null)
				{
					Singleton<Gfx>.Inst.DeRegisterViewport(info.viewportBackgroundGame);
				}
				
				if (info.viewportBackground != null)
				{
					Singleton<Gfx>.Inst.DeRegisterViewport(info.viewportBackground);
				}							
            }

			Backgrounds = null;
			View = null;

			base.Dispose();
        }

		public void Refresh()
		{			
			for (int i = 0; i < Backgrounds.Count; i++)
            {												
                BackgroundInfo info = Backgrounds[i];
                if (info.backgroundInstance != null)
                {
					info.viewportBackground.RemoveMeshAtlasInstance(info.backgroundInstance);
					info.backgroundInstance.Dispose();
					info.backgroundInstance = null;
                }
			}
			
			// The reload is asynchronous: each slot gets its mesh back only when
			// OnBackgroundLoaded runs for that slot's index.
			for (int i = 0; i < Backgrounds.Count; i++)
            {
				Singleton<DescrManager>.Inst.Load(Backgrounds[i].url, Call<Descr>.Make<int, GfxViewport, GfxViewport>(OnBackgroundLoaded, i, Backgrounds[i].viewportBackgroundGame, Backgrounds[i].viewportBackground));
			}
		}

		public void InitGfx(int index, BackgroundSystemDescr.BackgroundViewport backgroundViewport, GfxRenderAction ra, Camera backgroundCamera, string viewportName, string dynamicViewportName, CommonView.CullingLayer cl)
        {		
			GfxViewport dynamicViewport = null;
            // The dynamic viewport is optional; an empty name leaves it null for this slot.
            if (!string.IsNullOrEmpty(dynamicViewportName))
            {
                dynamicViewport = Singleton<Gfx>.Inst.GetViewport(dynamicViewportName);
                if (dynamicViewport == null)
					dynamicViewport = ra.CreateViewport(dynamicViewportName, (int)cl, 0f, 0f, null, true);
            }

			// Viewports are looked up by name first, so anything sharing a name reuses one
			// viewport instead of creating a second.
			GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
            if (viewport == null)
            {
                viewport = ra.CreateViewport(viewportName, (int)cl, 0f, 0f);
            }

			Backgrounds[index].viewportBackground = viewport;
			Backgrounds[index].viewportBackgroundGame = dynamicViewport;
			Backgrounds[index].url = backgroundViewport.Url;
			Backgrounds[index].mBackgroundCamera = backgroundCamera;
			Backgrounds[index].mBackgroundViewport = backgroundViewport;
			
			// The slot index and both viewports are bound into the callback now, so the load can
			// finish later and still reach this slot.
			Singleton<DescrManager>.Inst.Load(backgroundViewport.Url, Call<Descr>.Make<int, GfxViewport, GfxViewport>(OnBackgroundLoaded, index, dynamicViewport, viewport));
		}

		private void OnBackgroundLoaded(Descr descr, int index, GfxViewport viewportBackgroundGame, GfxViewport viewportBackground)
		{		
			// A descriptor of another type, or a mesh instance that is not a background instance,
			// leaves the slot empty and logs nothing.
			BackgroundMeshDescr bmd = descr as BackgroundMeshDescr;
			if (bmd != null)
			{
				GfxMeshAtlasInstanceBackground bMeshInstance = bmd.CreateMeshInstance() as GfxMeshAtlasInstanceBackground;
                if (bMeshInstance != null)
                {
                    bMeshInstance.Init(Backgrounds[index].mBackgroundViewport);
                    viewportBackground.AddMeshAtlasInstance(bMeshInstance);
                    Backgrounds[index].backgroundInstance = bMeshInstance;
                }
            }
		}

        public void Update(float dt, Camera gameCamera)
        {			
            for (int i = 0; i < Backgrounds.Count; i++)
            {
                BackgroundInfo info = Backgrounds[i];
                if (info.backgroundInstance != null)
                {
                    info.backgroundInstance.Update(dt, info.mBackgroundCamera, gameCamera, info.mBackgroundViewport.AnimatedTextureCount,
                        info.mBackgroundViewport.AnimatedTextureSpeed);
                }
            }
        }
    }
}
