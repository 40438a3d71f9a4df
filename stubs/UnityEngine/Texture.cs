// Stand-in for Unity's Texture, Texture2D and RenderTexture (UnityEngine): textures hold their pixels in memory; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB4444 = 2,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5,
		RGB565 = 7,
		DXT1 = 10,
		DXT5 = 12,
		RGBA4444 = 13,
		BGRA32 = 14
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		Depth = 1,
		ARGBHalf = 2,
		RGB565 = 4,
		ARGB4444 = 5,
		Default = 7
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1
	}

	public class Texture : Object
	{
		internal int mWidth;
		internal int mHeight;

		public virtual int width
		{
			get { return mWidth; }
			set { mWidth = value; }
		}

		public virtual int height
		{
			get { return mHeight; }
			set { mHeight = value; }
		}

		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; }
	}

	public class Texture2D : Texture
	{
		private Color32[] mPixels;
		private bool mMipmap;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			mWidth = Math.Max(1, width);
			mHeight = Math.Max(1, height);
			this.format = format;
			mMipmap = mipmap;
			filterMode = FilterMode.Bilinear;
			mPixels = new Color32[mWidth * mHeight];
			Color32 blank = new Color32(205, 205, 205, 205);
			for (int i = 0; i < mPixels.Length; i++)
			{
				mPixels[i] = blank;
			}
		}

		public TextureFormat format { get; private set; }

		public int mipmapCount
		{
			get
			{
				if (!mMipmap)
				{
					return 1;
				}
				int n = 1;
				for (int s = Math.Max(mWidth, mHeight); s > 1; s >>= 1)
				{
					n++;
				}
				return n;
			}
		}

		public override int width
		{
			get { return mWidth; }
			set { throw new UnityException("Can't set width of a Texture2D; use Resize"); }
		}

		public override int height
		{
			get { return mHeight; }
			set { throw new UnityException("Can't set height of a Texture2D; use Resize"); }
		}

		internal override Object CloneAsset()
		{
			Texture2D t = (Texture2D)ShallowCopy();
			t.mPixels = (Color32[])mPixels.Clone();
			return t;
		}

		/// <summary>
		/// The new pixel array is left all zero (transparent black) here; Unity leaves the contents
		/// undefined after a resize.
		/// </summary>
		public bool Resize(int width, int height)
		{
			mWidth = Math.Max(1, width);
			mHeight = Math.Max(1, height);
			mPixels = new Color32[mWidth * mHeight];
			return true;
		}

		private int Index(int x, int y)
		{
			if (wrapMode == TextureWrapMode.Repeat)
			{
				x = ((x % mWidth) + mWidth) % mWidth;
				y = ((y % mHeight) + mHeight) % mHeight;
			}
			else
			{
				x = Mathf.Clamp(x, 0, mWidth - 1);
				y = Mathf.Clamp(y, 0, mHeight - 1);
			}
			return y * mWidth + x;
		}

		public Color GetPixel(int x, int y)
		{
			return mPixels[Index(x, y)];
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < mWidth && y < mHeight)
			{
				mPixels[y * mWidth + x] = color;
			}
		}

		public Color GetPixelBilinear(float u, float v)
		{
			float fx = u * mWidth - 0.5f;
			float fy = v * mHeight - 0.5f;
			int x0 = (int)Math.Floor(fx);
			int y0 = (int)Math.Floor(fy);
			float tx = fx - x0;
			float ty = fy - y0;
			Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
			Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
			return Color.Lerp(a, b, ty);
		}

		public Color[] GetPixels()
		{
			return GetPixels(0);
		}

		/// <summary>
		/// miplevel is ignored, so every level gives the full-size level-0 pixels; Unity returns
		/// the smaller array of the requested mip level.
		/// </summary>
		public Color[] GetPixels(int miplevel)
		{
			Color[] c = new Color[mPixels.Length];
			for (int i = 0; i < c.Length; i++)
			{
				c[i] = mPixels[i];
			}
			return c;
		}

		/// <summary>
		/// miplevel is ignored here as well, unlike Unity, which returns the requested level.
		/// </summary>
		public Color32[] GetPixels32(int miplevel)
		{
			return (Color32[])mPixels.Clone();
		}

		/// <summary>
		/// miplevel is ignored and the pixels always land in level 0; Unity writes the requested
		/// mip level, whose size is smaller.
		/// </summary>
		public void SetPixels(Color[] colors, int miplevel)
		{
			if (colors.Length < mPixels.Length)
			{
				throw new ArgumentException("Array size must be at least width*height");
			}
			for (int i = 0; i < mPixels.Length; i++)
			{
				mPixels[i] = colors[i];
			}
		}

		public void SetPixels32(Color32[] colors, int miplevel)
		{
			if (colors.Length < mPixels.Length)
			{
				throw new ArgumentException("Array size must be at least width*height");
			}
			Array.Copy(colors, mPixels, mPixels.Length);
		}

		public void Apply()
		{
			Apply(true, false);
		}

		public void Apply(bool updateMipmaps)
		{
			Apply(updateMipmaps, false);
		}

		/// <summary>
		/// makeNoLongerReadable has no effect here, so GetPixels keeps working; in Unity passing
		/// true drops the CPU copy and later pixel reads fail.
		/// </summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
		{
			// There is no GPU copy to update: the pixels in memory are the texture.
		}

		// Copies pixels from the active RenderTexture (or the screen, which shows nothing but black) into this texture at (destX, destY).
		public void ReadPixels(Rect source, int destX, int destY)
		{
			ReadPixels(source, destX, destY, false);
		}

		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture rt = RenderTexture.active;
			for (int j = 0; j < (int)source.height; j++)
			{
				for (int i = 0; i < (int)source.width; i++)
				{
					int sx = (int)source.x + i;
					int sy = (int)source.y + j;
					Color32 c = rt != null ? rt.GetPixel32(sx, sy) : new Color32(0, 0, 0, 255);
					SetPixel(destX + i, destY + j, c);
				}
			}
		}

		public byte[] EncodeToPNG()
		{
			return Png.Encode(mPixels, mWidth, mHeight);
		}

		// Decodes a PNG; other data leaves the texture as Unity's 8x8 placeholder and returns false.
		public bool LoadImage(byte[] data)
		{
			int w;
			int h;
			Color32[] px = Png.Decode(data, out w, out h);
			if (px == null)
			{
				Resize(8, 8);
				for (int i = 0; i < mPixels.Length; i++)
				{
					mPixels[i] = new Color32(255, 0, 255, 255);
				}
				return false;
			}
			mWidth = w;
			mHeight = h;
			mPixels = px;
			format = TextureFormat.RGBA32;
			return true;
		}
	}

	public class RenderTexture : Texture
	{
		private static List<RenderTexture> sPool = new List<RenderTexture>();
		private Color32[] mPixels;
		private bool mCreated;

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			mWidth = width;
			mHeight = height;
			this.depth = depth;
			this.format = format;
		}

		public static RenderTexture active { get; set; }

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public bool isPowerOfTwo { get; set; }
		public bool useMipMap { get; set; }

		public bool Create()
		{
			mPixels = new Color32[Math.Max(1, mWidth) * Math.Max(1, mHeight)];
			mCreated = true;
			return true;
		}

		public bool IsCreated()
		{
			return mCreated;
		}

		public void Release()
		{
			mPixels = null;
			mCreated = false;
		}

		// A camera rendering into this texture clears it to its background; nothing else is drawn.
		internal void Clear(Color32 c)
		{
			if (!mCreated)
			{
				Create();
			}
			for (int i = 0; i < mPixels.Length; i++)
			{
				mPixels[i] = c;
			}
		}

		// Scaled copy of a render texture's or a texture's pixels.
		internal void CopyFrom(Texture src)
		{
			RenderTexture rt = src as RenderTexture;
			Texture2D tex = src as Texture2D;
			for (int y = 0; y < mHeight; y++)
			{
				for (int x = 0; x < mWidth; x++)
				{
					Color32 c = new Color32(0, 0, 0, 255);
					if (rt != null)
					{
						c = rt.GetPixel32(x * rt.mWidth / mWidth, y * rt.mHeight / mHeight);
					}
					else if (tex != null)
					{
						c = tex.GetPixel(x * tex.width / mWidth, y * tex.height / mHeight);
					}
					mPixels[y * mWidth + x] = c;
				}
			}
		}

		internal Color32 GetPixel32(int x, int y)
		{
			if (mPixels == null || x < 0 || y < 0 || x >= mWidth || y >= mHeight)
			{
				return new Color32(0, 0, 0, 255);
			}
			return mPixels[y * mWidth + x];
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
		{
			foreach (RenderTexture rt in sPool)
			{
				if (rt.mWidth == width && rt.mHeight == height && rt.depth == depthBuffer && rt.format == format)
				{
					sPool.Remove(rt);
					return rt;
				}
			}
			RenderTexture t = new RenderTexture(width, height, depthBuffer, format);
			t.Create();
			return t;
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp != null && !sPool.Contains(temp))
			{
				sPool.Add(temp);
			}
		}
	}
}
