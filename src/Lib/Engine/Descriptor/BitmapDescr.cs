using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// A single bitmap (sprite) out of a texture atlas. Url names the sprite as "atlasUrl:spriteKey".
	/// </summary>
	public class BitmapDescr : DisplayDescr
	{
		public string Url;
		public string Viewport;
		public float Depth = -1f;
		public Lib.Core.Data.Rect Area;
		public Lib.Core.Data.Vector2 HotSpot;

		protected string mUrl;
		private AtlasDescr mAtlas;

		public BitmapDescr() : base()
		{
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Url = serializer.SerializeString(Url);
			Viewport = serializer.SerializeString(Viewport);
			Depth = serializer.SerializeFloat(Depth);
			Area.Val = serializer.SerializeRect(Area.Val);
			HotSpot.Val = serializer.SerializeVec2(HotSpot.Val);
		}

		public override void AfterLoad(string parentUrl)
		{
			base.AfterLoad(parentUrl);
			// The sprite id the display is built from: the explicit Url, or the descriptor's own url.
			mUrl = string.IsNullOrEmpty(Url) ? parentUrl : Url;
			// The atlas (the part of the sprite id before ':') is loaded with the descriptor.
			int split = mUrl.IndexOf(':');
			if (split > 0)
			{
				DescrManager.Inst.LoadChild(parentUrl, mUrl.Substring(0, split), Call<Descr>.Make(OnAtlasLoaded));
			}
		}

		private void OnAtlasLoaded(Descr atlas)
		{
			mAtlas = atlas as AtlasDescr;
		}

		/// <summary>
		/// The atlas the sprite is drawn from, once loaded.
		/// </summary>
		public AtlasDescr Atlas
		{
			get { return mAtlas; }
		}

		public override GfxDisplay CreateDisplay(string viewport = null, bool mirrored = false)
		{
			GfxSprite sprite = new GfxSprite();
			sprite.IsMirrored = mirrored;
			sprite.Init(viewport, mUrl, null, this);
			return sprite;
		}
	}
}
