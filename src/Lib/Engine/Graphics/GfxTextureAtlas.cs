using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// A texture atlas as the renderer uses it: the loaded AtlasDescr (texture and images) under its url, and the
	/// frame lists of its images. Shared between all instances through Gfx.GetTextureAtlas.
	/// </summary>
	public class GfxTextureAtlas
	{
		private static Logger log = Log.GetLoggerForClass(typeof(GfxTextureAtlas));

		private string mName;
		private AtlasDescr mAtlasBase;
		private bool mLoading;
		private bool mCached;
		private Dictionary<string, GfxTextureAtlasInfo> mInfos = new Dictionary<string, GfxTextureAtlasInfo>();
		private Dictionary<string, GfxTextureAtlasInfo> mMirroredInfos = new Dictionary<string, GfxTextureAtlasInfo>();

		/// <param name="name">url of the atlas descriptor</param>
		/// <param name="descr">the descriptor that asked for the atlas (may be null)</param>
		public GfxTextureAtlas(string name, AtlasBaseDescr descr)
		{
			mName = name;
			// the descriptor loaded its atlas with itself (AtlasBaseDescr.AfterLoad), though the atlas may have left the cache
			mAtlasBase = descr != null && descr.AtlasUrl == name ? descr.Atlas : null;
			if (mAtlasBase == null)
			{
				Load();
			}
		}

		public string Name
		{
			get { return mName; }
		}

		/// <summary>
		/// The atlas descriptor, null until it has loaded.
		/// </summary>
		public AtlasDescr AtlasBase
		{
			get { return mAtlasBase; }
		}

		/// <summary>
		/// A cached atlas stays in memory when its users unload it.
		/// </summary>
		public bool Cached
		{
			get { return mCached; }
			set { mCached = value; }
		}

		public float TextureWidthInv
		{
			get { return mAtlasBase != null && mAtlasBase.Width > 0 ? 1f / mAtlasBase.Width : 0f; }
		}

		public float TextureHeightInv
		{
			get { return mAtlasBase != null && mAtlasBase.Height > 0 ? 1f / mAtlasBase.Height : 0f; }
		}

		private void Load()
		{
			mAtlasBase = Singleton<DescrManager>.Inst.GetDescriptorIfLoaded(mName) as AtlasDescr;
			if (mAtlasBase == null && !mLoading)
			{
				mLoading = true;
				Singleton<DescrManager>.Inst.Load(mName, Call<Descr>.Make(OnLoaded));
			}
		}

		private void OnLoaded(Descr descr)
		{
			mLoading = false;
			mAtlasBase = descr as AtlasDescr;
			if (mAtlasBase == null)
			{
				log.Error("[", mName, "] is not an atlas descriptor");
			}
		}

		/// <summary>
		/// Used again after an unload: loads the atlas if it is gone.
		/// </summary>
		public void Reload()
		{
			if (mAtlasBase == null || mAtlasBase.Texture == null)
			{
				Load();
			}
		}

		/// <summary>
		/// A user is done with the atlas: unless cached, it leaves the descriptor cache so that its texture can go once no one holds it.
		/// </summary>
		public void Unload()
		{
			if (!mCached)
			{
				Singleton<DescrManager>.Inst.RemoveFromCache(mName);
			}
		}

		public GfxTextureAtlasInfo GetInfo(string key)
		{
			return GetInfo(key, false);
		}

		public GfxTextureAtlasInfo GetInfo(string key, bool mirrored)
		{
			Dictionary<string, GfxTextureAtlasInfo> infos = mirrored ? mMirroredInfos : mInfos;
			GfxTextureAtlasInfo info;
			if (!infos.TryGetValue(key, out info))
			{
				info = new GfxTextureAtlasInfo(this, key, mirrored);
				infos[key] = info;
			}
			return info;
		}

		/// <summary>
		/// An image cut out of the texture: area in pixels, relative to the named image when the atlas has it.
		/// </summary>
		public GfxTextureAtlasInfo GetInfo(string key, Rect area)
		{
			Rect cut = area;
			AtlasDescr.SpriteInfo sprite;
			if (mAtlasBase != null && mAtlasBase.TryGetSprite(key, out sprite))
			{
				cut.x += sprite.Umin * mAtlasBase.Width;
				cut.y += sprite.Vmin * mAtlasBase.Height;
			}
			AtlasDescr.SpriteInfo info = mAtlasBase != null ? mAtlasBase.MakeSprite(key, cut) : new AtlasDescr.SpriteInfo();
			return new GfxTextureAtlasInfo(info);
		}
	}
}
