/*
 * A per-camera render step that owns an ordered list of viewports and renders them through Render,
 * which takes the frame delta time from its caller. Viewports are registered with the Gfx
 * singleton when created, and deregistered when removed or when Reset clears them. Start builds a
 * tree of performance samples under the global render-actions sample, and Render uses it, so Start
 * must run first. Unity's OnPreRender and OnPostRender hooks add an optional background blit and
 * debug drawing.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Profile;
using Lib.Engine.Graphics.Debug;

namespace Lib.Engine.Graphics
{
public class GfxRenderAction : MonoBehaviour
{
    public string Name;
	public bool PreserveConstantScale;
	public RenderTexture BlitRT = null;
	public bool DefaultVisible = true;
	
	/// <summary>
	/// Copied from the camera's depth whenever Camera is set; later changes to the depth are not
	/// picked up.
	/// </summary>
	public float Order { get; private set; }
	
    protected List<GfxViewport> mViewports = new List<GfxViewport>();
    
    public GfxLighting Lighting = new GfxLighting();	// tricks the renderer into thinking that it's dealing 
														// with lit materials even when it isn't
	public GfxViewFrustum ViewFrustum = new GfxViewFrustum();
	
    protected Camera mCamera;
	public Camera Camera { get { return mCamera; } set { mCamera = value; Order = mCamera.depth;} }
	
	// Performance profiling members
	public PerformanceSample mPerformanceRenderAction = null;
	public PerformanceSample mPerformanceSprite = null;
    public PerformanceSample mPerformanceMesh = null;
    public PerformanceSample mPerformanceShape = null;
    public PerformanceSample mPerformanceFx = null;
    public PerformanceSample mPerformanceFxMath = null;
    public PerformanceSample mPerformanceFont = null;

	protected GfxRenderActionDebug mRenderActionDebug;
	public GfxRenderActionDebug Debug
	{
		get
		{
			if(mRenderActionDebug == null)
				mRenderActionDebug = new GfxRenderActionDebug();
		
			return mRenderActionDebug;
		}
	}

	private GameObject mDebuggingGameObject = null;
	/// <summary>
	/// Created on first access and parented under a scene object named "RenderActions", which must
	/// already exist, since the lookup otherwise returns null.
	/// </summary>
	public GameObject DebuggingGameObject
	{
		get
		{
			if(mDebuggingGameObject == null)
			{
				mDebuggingGameObject = new GameObject(Name);
				
				var go = GameObject.Find("RenderActions");
	            mDebuggingGameObject.transform.parent = go.transform;
			}
			
			return mDebuggingGameObject;
		}
	}
	
    /// <summary>
    /// The samples nest: Sprite, Mesh, Shape, Fx and Font sit under this action's sample, and
    /// FxMath sits under Fx.
    /// </summary>
    void Start ()
    {
    	// Performance tracking setups
		mPerformanceRenderAction = Singleton<PerformanceManager>.Inst.CreatePerformanceSample(
			"RenderAction: " + Name, Singleton<Gfx>.Inst.mRenderActionsPerformanceSample);
			
		mPerformanceSprite = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Sprite: ",mPerformanceRenderAction);
		mPerformanceMesh = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Mesh: ",mPerformanceRenderAction);
		mPerformanceShape = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Shape: ",mPerformanceRenderAction);
		mPerformanceFx = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Fx: ",mPerformanceRenderAction);
		mPerformanceFxMath = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("FxMath: ",mPerformanceFx);
		mPerformanceFont = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Font: ",mPerformanceRenderAction);
	}
    
    /// <summary>
    /// Removes the child samples before the parent sample.
    /// </summary>
    void OnDestroy()
    {
    	Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceSprite);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceMesh);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceShape);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFx);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFxMath);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFont);
		Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceRenderAction);
    }
    
    
	/// <summary>
	/// Copies BlitRT into the active render target before the camera draws, so it serves as a
	/// background.
	/// </summary>
	void OnPreRender() 
	{
		if(BlitRT != null)
			UnityEngine.Graphics.Blit(BlitRT, RenderTexture.active);
	}
	
	/// <summary>
	/// Defaults: a zero depth range, no material, appended at the back, refreshed every frame.
	/// </summary>
	public GfxViewport CreateViewport(string name, int cullingLayer)
	{
		return CreateViewport(name, cullingLayer, 0, 0, null, false, 1);
	}
	
	public GfxViewport CreateViewport(string name, int cullingLayer, float depthNear, float depthFar, Material viewportMaterial = null, bool atFront = false, int refreshFrequency = 1)
	{
		var vp = new GfxViewport(this, name, cullingLayer, depthNear, depthFar, viewportMaterial, refreshFrequency);
		
		vp.Visible = DefaultVisible;
		
		Singleton<Gfx>.Inst.RegisterViewport(vp);
		
		AddViewport(vp, atFront);
		
		return vp; 
	}
	
	/// <summary>
	/// Viewports at the front render first and get the lowest render-order band.
	/// </summary>
	public void AddViewport(GfxViewport v, bool atFront)
	{
		if(atFront)
			mViewports.Insert(0, v);
		else
			mViewports.Add(v);
	}
	
	/// <summary>
	/// Unlike Reset, this does not dispose the viewport, so the caller keeps it.
	/// </summary>
	public void RemoveViewport(GfxViewport vp)
	{
		Singleton<Gfx>.Inst.DeRegisterViewport(vp);
		mViewports.Remove(vp);
	}
	
		
    public void Render (float dt)
    {
    	mPerformanceRenderAction.Start();
    	
    	if(Camera != null)
    	{
			// Makes the camera's visible height in world units equal RenderHeight.
			if(PreserveConstantScale)
			{
				float height = Singleton<Gfx>.Inst.RenderHeight;
				Camera.orthographicSize = height / 2;
			}
			
            // Build the view frustum for this camera
            ViewFrustum.Update(Camera, this);
		}
        
        // Each viewport starts its band at 1000 times its index, so the third starts at 2000. The
        // value is passed by ref so the viewport can advance it while it draws.
        int vpRenderOrder = 0;
        for (int i = 0; i < mViewports.Count; i++)
        {
        	vpRenderOrder = 1000 * i;
            mViewports[i].Render(this, ref vpRenderOrder, dt);
        }
        
        mPerformanceRenderAction.Stop();
    }
    
    void OnPostRender()
    {
    	// Draws only once Debug has been accessed, since that getter creates the helper lazily.
    	if(mRenderActionDebug != null)
		{
			mRenderActionDebug.Render();
		}
    }
        
    /// <summary>
    /// Deregisters and disposes every viewport, then clears the list and drops the blit source.
    /// </summary>
    public void Reset()
    {
    	BlitRT = null;
    	
    	for(int vpIdx=0; vpIdx<mViewports.Count; vpIdx++)
    	{
    		Singleton<Gfx>.Inst.DeRegisterViewport(mViewports[vpIdx]);
    		mViewports[vpIdx].Dispose();
    	}
    	mViewports.Clear();
    }
}
}
