using System.Collections.Generic;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// The frames of one image of a texture atlas (one frame, or the run of an animation), optionally mirrored.
	/// The frames are looked up when first needed, so an info asked for before its atlas arrived fills in once it has.
	/// An image the atlas does not have has one empty frame.
	/// </summary>
	public class GfxTextureAtlasInfo
	{
		private GfxTextureAtlas mAtlas;
		private string mKey;
		private bool mMirrored;
		private AtlasDescr.SpriteInfo[] mFrames;

		public GfxTextureAtlasInfo(GfxTextureAtlas atlas, string key, bool mirrored)
		{
			mAtlas = atlas;
			mKey = key;
			mMirrored = mirrored;
		}

		/// <summary>
		/// An info with fixed frames (an image cut out of the texture by area).
		/// </summary>
		public GfxTextureAtlasInfo(AtlasDescr.SpriteInfo frame)
		{
			mFrames = new AtlasDescr.SpriteInfo[] { frame };
		}

		private AtlasDescr.SpriteInfo[] Frames
		{
			get
			{
				if (mFrames == null)
				{
					AtlasDescr atlas = mAtlas != null ? mAtlas.AtlasBase : null;
					if (atlas == null)
					{
						return new AtlasDescr.SpriteInfo[1];
					}
					List<AtlasDescr.SpriteInfo> sequence = atlas.GetSequence(mKey);
					if (sequence.Count == 0)
					{
						sequence.Add(new AtlasDescr.SpriteInfo());
					}
					mFrames = sequence.ToArray();
					if (mMirrored)
					{
						for (int i = 0; i < mFrames.Length; i++)
						{
							mFrames[i] = Mirror(mFrames[i]);
						}
					}
				}
				return mFrames;
			}
		}

		public int Count
		{
			get { return Frames.Length; }
		}

		public AtlasDescr.SpriteInfo GetInfo(int frame)
		{
			AtlasDescr.SpriteInfo[] frames = Frames;
			return frames[Clamp(frame, frames.Length)];
		}

		/// <summary>
		/// Makes sure the frame is worked out (mirrored frames are flipped once, here, rather than on every draw).
		/// </summary>
		public void PreCalcSpriteInfo(int frame, bool mirrored)
		{
			if (mirrored != mMirrored && mFrames != null)
			{
				int i = Clamp(frame, mFrames.Length);
				mFrames[i] = Mirror(mFrames[i]);
			}
			else
			{
				GetInfo(frame);
			}
		}

		public void GetHotSpot(int frame, out float hotspotX, out float hotspotY)
		{
			AtlasDescr.SpriteInfo info = GetInfo(frame);
			hotspotX = info.HotspotX;
			hotspotY = info.HotspotY;
		}

		public void GetArea(int frame, out float hotspotX, out float hotspotY, out float width, out float height)
		{
			AtlasDescr.SpriteInfo info = GetInfo(frame);
			hotspotX = info.HotspotX;
			hotspotY = info.HotspotY;
			width = info.Width;
			height = info.Height;
		}

		private static int Clamp(int frame, int count)
		{
			if (frame < 0)
			{
				return 0;
			}
			return frame >= count ? count - 1 : frame;
		}

		private static AtlasDescr.SpriteInfo Mirror(AtlasDescr.SpriteInfo info)
		{
			float u = info.Umin;
			info.Umin = info.Umax;
			info.Umax = u;
			info.HotspotX = info.Width - info.HotspotX;
			return info;
		}
	}
}
