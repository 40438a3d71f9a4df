/*
 * Renders a radar view from a dedicated camera into a 255×255 temporary render texture. The
 * constructor sets up the camera, render action and viewport. Init copies pose and clip planes
 * from the game camera. Each Update releases the previous texture, takes a new one, targets the
 * camera at it and applies Zoom as orthographic size. The radar camera copies the game camera's
 * position only on the first Update.
 */
using UnityEngine;

using Game.Entity;

using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Core.Data;

namespace Game.Visual {
public class RadarDisplay : Disposable
{
	public RadarDisplay()
	{
		var quality = Gfx.Inst.QualitySettings;
		CommonView.SetupRenderAction("_RadarCamera", out mRadarCamera, out mRadarRenderAction);
		mViewport = mRadarRenderAction.CreateViewport("radarships",
													  11,
													  0,
													  0,
													  null,
													  false,
													  quality.ViewportRefreshMedium);
	}

	public Camera RadarCamera
	{
		get { return mRadarCamera; }
	}

	/// <summary>
	/// The returned texture is released on the next Update, so it should not be kept across frames.
	/// </summary>
	public RenderTexture renderTexture
	{
		get
		{
			return mRTRadar;
		}
	}

	public Camera TargetCamera
	{
		get { return mTargetCamera; }
	}

	public Vector3 CameraPos
	{
		get { return mTargetCamera == null ? Vector3.zero : mTargetCamera.transform.position; }
	}

	public float CameraSize
	{
		get { return mTargetCamera == null ? 0.0f : mTargetCamera.orthographicSize; }
	}

	// constants
	public float Zoom = MIN_ZOOM;
	/// <summary>
	/// Zoom starts at MIN_ZOOM; nothing in this class clamps it to these bounds.
	/// </summary>
	public const float MIN_ZOOM = 2300.0f;
	public const float MAX_ZOOM = 4000.0f;
	
	public void Init(Camera gameCamera)
	{
		mTargetCamera = gameCamera;

		mRadarCamera.transform.position = gameCamera.transform.position;
		mRadarCamera.transform.rotation = gameCamera.transform.rotation;
		mRadarCamera.farClipPlane = gameCamera.farClipPlane; 
		mRadarCamera.nearClipPlane = gameCamera.nearClipPlane;
		mRadarCamera.enabled = true;
		mRadarCamera.aspect = Mathf.Sqrt(2.0f);
	}

	/// <summary>
	/// Releases the texture before deregistering the render action.
	/// </summary>
	public override void Dispose()
	{
		ReleaseRTs();
		mRadarCamera.enabled = false;
		mViewport = null;
		mRadarRenderAction.Reset();
		Gfx.Inst.DeRegisterRenderAction(mRadarRenderAction);
		base.Dispose();
	}

	public void Update(Camera gameCamera)
	{
		UpdateRendering(gameCamera);
	}

	private void ReleaseRTs()
	{
		// Unity's object bool conversion is false for both null and destroyed textures.
		if (mRTRadar)
		{
			RenderTexture.ReleaseTemporary(mRTRadar);
			mRTRadar = null;
		}
	}

	private void UpdateRendering(Camera gameCamera)
	{
		ReleaseRTs();

		if (mTargetCamera != gameCamera)
		{
			mTargetCamera = gameCamera;
		}

		int width = 255;
		int height = 255;
		this.mRTRadar = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.Default);
		this.mRadarCamera.targetTexture = this.mRTRadar;
		// After this first copy, the radar camera keeps its position even as the game camera
		// moves.
		if (!once)
		{
			this.mRadarCamera.transform.position = gameCamera.transform.position;
			once = true;
		}
		this.mRadarCamera.orthographicSize = this.Zoom;
	}

	private bool once = false;

	public void DisplayTexture()
	{
	}

	protected GfxRenderAction mRadarRenderAction;
	protected Camera mRadarCamera;
	protected RenderTexture mRTRadar; // 3D render target
	private GfxViewport mViewport;


	private Camera mTargetCamera; // target camera for projection
}

} // end namespace game
