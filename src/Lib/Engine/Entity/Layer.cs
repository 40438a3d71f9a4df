/*
 * Entity layer that can join the Gfx layer list, either through the constructor flag or when built
 * from a descriptor of class LayerGfx. On Dispose it leaves the list only if it joined. It never
 * reports itself as a hit target. When it has a render action, it converts screen coordinates to
 * game coordinates through the current view before searching its children. A layer with id dialog
 * is sized to the full screen on Init.
 */
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Game.Entity;
using UnityEngine;

namespace Lib.Engine.Entity
{
	public class Layer : Entity
	{
		bool mRegisteredForGfxUpdate = false;	// Unsubscribe on destruction
		protected GfxRenderAction mRenderAction = null;

		public Layer() : base() 
		{
			// Nothing
		}

		public Layer(string name, bool registerForGfxUpdate = false) : base() 
		{ 
			Id = name;
			if (registerForGfxUpdate) {
				RegisterForGfxUpdate();
			}
		}
		
		public GfxRenderAction RenderAction {
			get { return mRenderAction; }
			set { mRenderAction = value; }
		}

		public override string ToString()
		{
			return "LayerName: " + (string.IsNullOrEmpty(Id) ? "<noname>" : Id);
		}
		
		public override void Construct(Lib.Engine.Descriptor.Descr descr)
		{
			base.Construct(descr);
			// EntityManager maps both Layer and LayerGfx to this type, so only the descriptor's
			// class string marks a graphics layer.
			if (((Lib.Engine.Descriptor.EntityDescr)descr).Class == "LayerGfx")
			{
				RegisterForGfxUpdate();
			}
		}

		public override void Init()
		{
			base.Init();
			UpdateSize();
		}
		
		public void RegisterForGfxUpdate() {
			Singleton<Gfx>.Inst.AddLayerGfx(this);
			mRegisteredForGfxUpdate = true;
		}
		
		public override void Dispose() {
			if (mRegisteredForGfxUpdate) {
				Singleton<Gfx>.Inst.RemoveLayerGfx(this);
			}
			base.Dispose();
		}

		public override Entity FindThisAt(Vector2 pos)
		{
			// Returning null keeps the layer itself out of hit tests while its children can still
			// be found through FindAt.
			return null;
		}
		
		private void UpdateSize() {
			// Get game dims
			if (Id == "dialog") {
				Area = new Rect(0,0,Screen.width, Screen.height);
			}
		}
		
		public override Entity FindAt(float x, float y) {
			// Without a render action the coordinates pass to the base search unchanged.
			if (mRenderAction != null && Singleton<RootView>.Inst.CurrentController != null) {
				float newx, newy;
				Singleton<RootView>.Inst.CurrentView.ScreenToGamePos(x, y, mRenderAction.camera, out newx, out newy);
				x = newx;
				y = newy;
			}
			
			return base.FindAt(x, y);
		}
	}
}
