using System.Collections.Generic;
using Lib.Core.Data;
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// A texture atlas: the texture (Url) and the named images in it (Frames, pixel rectangles with a hot spot).
	/// Animated images are a run of frames named key0, key1, ... (or key_0, key_1, ...).
	/// After loading, each frame becomes a SpriteInfo with its texture coordinates (U left to right, V top to bottom).
	/// </summary>
	public class AtlasDescr : Descr
	{
		/// <summary>
		/// One image of the atlas as the atlas file gives it, in pixels.
		/// </summary>
		public struct Frame : ISerializable
		{
			public string Name;
			public int X;
			public int Y;
			public int W;
			public int H;
			public float HotspotX;
			public float HotspotY;

			public void Serialize(ISerializer serializer)
			{
				Name = serializer.SerializeString(Name);
				X = serializer.SerializeInt(X);
				Y = serializer.SerializeInt(Y);
				W = serializer.SerializeInt(W);
				H = serializer.SerializeInt(H);
				HotspotX = serializer.SerializeFloat(HotspotX);
				HotspotY = serializer.SerializeFloat(HotspotY);
			}
		}

		/// <summary>
		/// One image ready to draw: size and hot spot in pixels, texture coordinates 0..1.
		/// </summary>
		public struct SpriteInfo : ISerializable
		{
			public string Name;
			public float Width;
			public float Height;
			public float HotspotX;
			public float HotspotY;
			public float Umin;
			public float Vmin;
			public float Umax;
			public float Vmax;

			public void Serialize(ISerializer serializer)
			{
				Name = serializer.SerializeString(Name);
				Width = serializer.SerializeFloat(Width);
				Height = serializer.SerializeFloat(Height);
				HotspotX = serializer.SerializeFloat(HotspotX);
				HotspotY = serializer.SerializeFloat(HotspotY);
				Umin = serializer.SerializeFloat(Umin);
				Vmin = serializer.SerializeFloat(Vmin);
				Umax = serializer.SerializeFloat(Umax);
				Vmax = serializer.SerializeFloat(Vmax);
			}
		}

		public string Url;
		public int Width;
		public int Height;
		public Frame[] Frames = new Frame[0];

		private Texture mTexture;
		private Dictionary<string, SpriteInfo> mSprites = new Dictionary<string, SpriteInfo>();

		public AtlasDescr() : base()
		{
		}

		public Texture Texture
		{
			get { return mTexture; }
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Url = serializer.SerializeString(Url);
			Width = serializer.SerializeInt(Width);
			Height = serializer.SerializeInt(Height);
			Frames = serializer.SerializeArrayOfStructs(Frames);
		}

		public override void AfterLoad(string parentUrl)
		{
			BuildSprites();
			if (!string.IsNullOrEmpty(Url))
			{
				DescrManager.Inst.LoadChild(parentUrl, Url, Call<Descr>.Make(OnTextureLoaded));
			}
		}

		private void OnTextureLoaded(Descr texture)
		{
			TextureDescr t = texture as TextureDescr;
			mTexture = t != null ? t.Texture : null;
			if (mTexture != null && (Width <= 0 || Height <= 0))
			{
				Width = mTexture.width;
				Height = mTexture.height;
				BuildSprites();
			}
		}

		private void BuildSprites()
		{
			mSprites.Clear();
			float w = Width > 0 ? Width : 1f;
			float h = Height > 0 ? Height : 1f;
			for (int i = 0; i < Frames.Length; i++)
			{
				Frame f = Frames[i];
				SpriteInfo si = new SpriteInfo();
				si.Name = f.Name;
				si.Width = f.W;
				si.Height = f.H;
				si.HotspotX = f.HotspotX;
				si.HotspotY = f.HotspotY;
				si.Umin = f.X / w;
				si.Umax = (f.X + f.W) / w;
				si.Vmin = f.Y / h;
				si.Vmax = (f.Y + f.H) / h;
				if (f.Name != null)
				{
					mSprites[f.Name] = si;
				}
			}
		}

		public bool TryGetSprite(string name, out SpriteInfo info)
		{
			return mSprites.TryGetValue(name, out info);
		}

		/// <summary>
		/// The frames of an image: the image itself, or the numbered run key0.. / key_0.. of an animation.
		/// </summary>
		public List<SpriteInfo> GetSequence(string key)
		{
			List<SpriteInfo> result = new List<SpriteInfo>();
			SpriteInfo info;
			if (mSprites.TryGetValue(key, out info))
			{
				result.Add(info);
				return result;
			}
			string[] patterns = new string[] { key, key + "_" };
			for (int p = 0; p < patterns.Length && result.Count == 0; p++)
			{
				for (int i = 0; mSprites.TryGetValue(patterns[p] + i, out info); i++)
				{
					result.Add(info);
				}
			}
			return result;
		}

		/// <summary>
		/// An image made of a rectangle (pixels) of the texture.
		/// </summary>
		public SpriteInfo MakeSprite(string name, UnityEngine.Rect area)
		{
			float w = Width > 0 ? Width : 1f;
			float h = Height > 0 ? Height : 1f;
			SpriteInfo si = new SpriteInfo();
			si.Name = name;
			si.Width = area.width;
			si.Height = area.height;
			si.Umin = area.x / w;
			si.Umax = (area.x + area.width) / w;
			si.Vmin = area.y / h;
			si.Vmax = (area.y + area.height) / h;
			return si;
		}
	}
}
