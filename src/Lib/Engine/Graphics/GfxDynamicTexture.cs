using System;
using UnityEngine;

using Lib.Core.Process;

namespace Lib.Engine.Graphics
{

// Dispose() must be called to clean up resources.
public class GfxDynamicTexture : Disposable
{
	// This class double buffers textures internally so the GPU has a solid
	// chance to flush the old frame before we update this one.
	// This prevents weird graphical artifacts.
	private enum Constants
	{ NumTextures = 2 }
	private Texture2D[] mTextures;
	private int mCurrentTextureIndex;

	public Color32[] Data32;			// filled in by client
	public Color[] Data;				// Client uses this as an efficient buffer to compose pixels

	/// <summary>
	/// Only one pixel buffer is allocated, sized w * h; UploadData sends Data32 whenever it is
	/// non-null and otherwise Data.
	/// </summary>
	public GfxDynamicTexture(int w, int h, bool color32Format)
	{
		if (color32Format)
		{
			Data32 = new Color32[w * h];
		}
		else
		{
			Data = new Color[w * h];
		}
		mTextures = new Texture2D[ (int)Constants.NumTextures ];

		for (int i = 0; i < (int)Constants.NumTextures; ++i)
		{
			mTextures[i] = CreateTexture(w, h);
		}
	}

	public override void Dispose()
	{
		for (int i = 0; i < (int)Constants.NumTextures; ++i)
		{
			UnityEngine.Object.Destroy(mTextures[i]);
		}

		Data = null;
		Data32 = null;
		// Cleared because it points into mTextures, whose textures were just destroyed.
		CurrentTexture = null;
		mTextures = null;
		
		base.Dispose();
	}

	Texture2D CreateTexture(int w, int h)
	{		
		Texture2D tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
		return tex;
	}
	
	public void UploadData()
	{
		// Advance before writing, so the texture filled now is not the one handed out last frame;
		// with two textures the index alternates 0, 1, 0.
		mCurrentTextureIndex += 1;
		if (mCurrentTextureIndex >= (int)Constants.NumTextures)
		{
			mCurrentTextureIndex = 0;
		}

		CurrentTexture = mTextures[ mCurrentTextureIndex ];
		if (Data32 != null)
		{
			CurrentTexture.SetPixels32(Data32, 0);
		}
		else
		{
			CurrentTexture.SetPixels(Data, 0);
		}
		CurrentTexture.Apply(false /* don't update mipmaps */ );		
	}

	public Texture2D CurrentTexture;
}
}
