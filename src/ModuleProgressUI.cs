using System;
using UnityEngine;
using Lib.Engine.Graphics;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Graphics.Display;

public class ModuleProgressUI : Disposable
{
	GfxShape mBackgroundBar;
	GfxShape mProgressBar;
	GfxText mProgressLabel;

	public Color mBarColour = new Color(1.0f, 0.6f, 0.0f);
	public float OffsetX = 0.0f;
	public float OffsetY = -16.0f;
	public float BarWidth = 72.0f;
	public float BarHeight = 2.0f;
	public float Padding = 1.0f;

	private bool mIsLoaded = false;
	private float mWidth, mHeight;
	private Vector3 mPos;
	private bool mVisible;
	public bool Visible { get { return mVisible; } set { mVisible = value; } }

	public ModuleProgressUI()
	{ }

	public override void Dispose()
	{
		base.Dispose();

		SafeDispose(ref mBackgroundBar);
		SafeDispose(ref mProgressBar);
		SafeDispose(ref mProgressLabel);
	}

	// Methods
	public void Init()
	{
		// An Init after the bar already exists counts as loaded and creates nothing new.
		mIsLoaded = (mProgressBar != null);

		// Set visibility to false in the beginning
		this.Visible = false;

		if (mProgressBar == null)
		{
			// The shape loads through a callback. mIsLoaded stays false until OnLoadProgressBar
			// gets a non-null shape, so UpdateProgress draws no bars before then.
			Singleton<Gfx>.Inst.CreateShape("ui/shapes/shiphealth/smallhealth.txt", "ui1", Call<GfxShape>.Make(OnLoadProgressBar), 0);

			mProgressLabel = Singleton<Gfx>.Inst.CreateText(null, "Scriber Bold", 18.0f, "ui1");
			if (mProgressLabel != null)
			{
				mProgressLabel.Visible = mVisible;
				mProgressLabel.Color = Color.white;
				mProgressLabel.SetText(String.Empty);
			}
		}
	}

	private void OnLoadProgressBar(GfxShape shape)
	{
		if (shape != null)
		{
			mProgressBar = shape;
			// The background is a clone on the "ui" layer. Dispose releases it separately from the
			// bar.
			mBackgroundBar = shape.Clone("ui");

			// Set colour
			mBackgroundBar.SetColorIgnoreAlpha(Color.black);
			mProgressBar.SetColorIgnoreAlpha(mBarColour);

			// Set visibility because objects are already created by now
			mBackgroundBar.Visible = mVisible;
			mProgressBar.Visible = mVisible;

			mIsLoaded = true;
		}
	}

	public void SetPos(Vector2 worldPos)
	{
		mPos = worldPos;
	}

	public void SetSize(Vector2 size)
	{
		// If there is offset it'll be from the center so only include width off it
		mWidth = (size.x * 0.85f);
		// For example, a size of (100, 40) gives a bar 85 wide, centred 20 below mPos.
		mHeight = size.y;
	}

	public void UpdateProgress(float progress, string timeStr)
	{
		// Set visibility here so that it doesn't have to be checked later on always.
		if (mBackgroundBar != null && mBackgroundBar.Visible != mVisible) mBackgroundBar.Visible = mVisible;
		// Visibility is synced even before loading, so the label follows Visible while the bars
		// are pending.
		if (mProgressBar != null && mProgressBar.Visible != mVisible) mProgressBar.Visible = mVisible;
		if (mProgressLabel != null && mProgressLabel.Visible != mVisible) mProgressLabel.Visible = mVisible;

		// Check that the objects have been loaded before proceeding and check it's visible
		if (mVisible && mIsLoaded)
		{
			float screenScaleX = Singleton<Gfx>.Inst.ScreenToWorldX;
			float screenScaleY = Singleton<Gfx>.Inst.ScreenToWorldY;

			float backgroundOffset = (Padding * screenScaleX);
			float backgroundOffsetY = (Padding * screenScaleY);

			float barWidth = mWidth;
			float barHeight = BarHeight * screenScaleY;

			Vector3 vec = mPos;
			vec.y -= (mHeight / 2.0f); // Move down to be below the center of the building
			vec.y += OffsetY;
			vec.x -= (barWidth / 2.0f); // Move left to be on left edge of the building

			float startX = vec.x;
			float startY = vec.y;

			float endX = startX + barWidth;
			float endY = startY;

			// Set background width
			float bgBarHeight = barHeight + backgroundOffsetY * 3.0f;
			// The background is the bar thickness plus three paddings, offset so that one padding
			// shows below and two above. With a thickness of 2 and padding 1, the bar spans
			// startY-1 to +1 and the background spans -2 to +3.
			mBackgroundBar.SetWidth(bgBarHeight);
			float bgCenterY = startY - (backgroundOffsetY * 2.0f) + bgBarHeight / 2.0f;
			float bgStartX = startX - backgroundOffset;
			mBackgroundBar.SetLine(bgStartX, bgCenterY, endX + backgroundOffset, bgCenterY);

			// progress is used unclamped. 0.5 fills half of barWidth.
			endX = startX + barWidth * progress;

			mProgressBar.SetWidth(barHeight);
			mProgressBar.SetLine(startX, startY, endX, endY);

			if (mProgressLabel != null)
			{
				mProgressLabel.SetText(timeStr);

				// Set the position slightly below the bar
				float width = mProgressLabel.Width / 2.0f; 
				// Centres the label horizontally on the bar, 20 screen units below it, scaled to
				// world units.
				mProgressLabel.SetPosition(startX + barWidth / 2.0f - width, startY - (20.0f * screenScaleY));
				mProgressLabel.Scale = screenScaleX;
			}
		}
	}
}
