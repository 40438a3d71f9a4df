/*
 * Central graphics singleton that owns the registries for viewports, render actions, fonts, weakly
 * held texture atlases, layers and cached shaders, and builds shapes and displays asynchronously
 * through DescrManager callbacks. Each frame, Render measures the world size of one screen pixel
 * and resets the static draw counters. It then advances every frequency bucket, updates the
 * registered layers, then the FX manager, then each render action in ascending Order. Init must
 * run before Render, because Render starts and stops the performance samples that Init creates.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Logging;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Params;
using Lib.Engine.Event;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;

namespace Lib.Engine.Graphics
{
public class Gfx : Singleton<Gfx>, IKeyboardEvent
{
	public enum AlphaBlend
	{
		None = 0,
		Lerp,
		Add
	};

	[Flags]
	public enum DebugRender
	{
		None				= 0,
		BoundingBoxDisplay	= 0x1,
		BoundingBoxEntity	= 0x2,
		BoundingBoxText		= 0x4,
		BoundingBoxFx		= 0x8,
		ViewFrustum			= 0x10,
		ShieldTextures		= 0x20,
		RadarTextures		= 0x40,
		UiFxTextures		= 0x80,
		BackdropTexture		= 0x100
	}

	public DebugRender DebugRendering { get { return DebugRender.None; } set {} }

	public Dictionary<string, GfxViewport> GetViewports()
	{
		return mViewports;
	}

	public List<GfxRenderAction> GetRenderActions()
	{
		return mRenderActions;
	}

	public FxManager FxManager { get { return mFxManager; } }

	public GfxQualitySettings QualitySettings;

	/// <summary>
	/// Groups callers that share an update frequency: Sequence advances once per Render and
	/// AvailableIndex once per handed-out slot, and both wrap to 0 at Frequency.
	/// </summary>
	public class FrequencyUpdateBucket
	{
		public int Sequence;
		public int AvailableIndex;
		public int Frequency = 1;

		public FrequencyUpdateBucket(int frequency)
		{
			Frequency = frequency;
		}

		/// <summary>
		/// Wraps each counter to 0 once it reaches Frequency; with Frequency 3, a Sequence of 2
		/// plus 1 becomes 3 and resets to 0, and a Frequency of 1 or less holds both at 0.
		/// </summary>
		public void Update(int sequenceIncrement, int availableIndexIncrement)
		{
			Sequence += sequenceIncrement;
			if (Sequence >= Frequency)
				Sequence = 0;
			
			AvailableIndex += availableIndexIncrement;
			if (AvailableIndex >= Frequency)
				AvailableIndex = 0;
		}
	}

	public Gfx()
	{
		QualitySettings = new GfxQualitySettings();
		mFxManager = new FxManager();
	}

	List<FrequencyUpdateBucket> mFrequencyUpdateBuckets = new List<FrequencyUpdateBucket>();
	protected GameObject mRenderActionsGameObject;
	protected FxManager mFxManager;

	private static Logger log = Log.GetLoggerForClass(typeof(Gfx));

	public static bool MinimizeHardwareLoad = false;

	/// <summary>
	/// The three samples are nested under GfxRender, so its timing contains the layer update, FX
	/// update and render action sections.
	/// </summary>
	public void Init(PerformanceSample parentPerformanceSample)
	{	
		Singleton<InputManager>.Inst.RegisterKeyboard(this);

		// performance samples
		mGfxRenderPerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("GfxRender", parentPerformanceSample);
		mLayerUpdatePerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("EntityLayers Update", mGfxRenderPerformanceSample);
		mFxUpdatePerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("FxUpdate", mGfxRenderPerformanceSample);
		mRenderActionsPerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("RenderActions", mGfxRenderPerformanceSample);
	}

	/// <summary>
	/// Hands out slot numbers round-robin: for a new frequency-3 bucket, successive calls return 0,
	/// 1, 2, 0. Since Render moves Sequence through 0..2, each slot number matches Sequence once
	/// every third frame.
	/// </summary>
	public FrequencyUpdateBucket GetFrequencyUpdateBucket(int frequency, out int bucketSequenceNumber)
	{
		FrequencyUpdateBucket bucket = null;
		// The loop keeps the last match, but a bucket is only added when none matches, so each
		// frequency has at most one bucket.
		for (int i = 0; i < mFrequencyUpdateBuckets.Count; ++i)
		{
			if (mFrequencyUpdateBuckets[i].Frequency == frequency)
				bucket = mFrequencyUpdateBuckets[i];
		}

		if (bucket == null)
		{
			bucket = new FrequencyUpdateBucket(frequency);
			mFrequencyUpdateBuckets.Add(bucket);
		}
		bucketSequenceNumber = bucket.AvailableIndex;
		// Advances AvailableIndex on every bucket, not only the one returned, so calls for other
		// frequencies also shift where the next slot lands.
		UpdateFrequencyBuckets(0, 1);
		return bucket;
	}

	private void UpdateFrequencyBuckets(int sequenceIncrement, int availableIndexIncrement)
	{
		for (int i = 0; i < mFrequencyUpdateBuckets.Count; ++i)
			mFrequencyUpdateBuckets[i].Update(sequenceIncrement, availableIndexIncrement);
	}
	
	public bool OnKeyDown(KeyboardEvent k)
	{	
		return false;	
	}
	public bool OnKeyUp(KeyboardEvent k)
	{		
		return false;
	}
	
	public int RenderWidth	{ get { return Screen.width; } }
	public int RenderHeight { get { return Screen.height; } }
	
	public void ToggleFullScreen()
	{
		SetFullscreenEnabled(!Screen.fullScreen);
	}
	
	/// <summary>
	/// Does nothing when already in the requested mode; going fullscreen re-applies the current
	/// desktop resolution rather than keeping the window size.
	/// </summary>
	public void SetFullscreenEnabled(bool enabled)
	{
		if (Screen.fullScreen == enabled)
			return;
			
		if (!enabled)
		{
			log.Info("Gfx.SetFullscreenEnabled, switching to windowed mode");
			Screen.fullScreen = false;
		}
		else
		{
			log.Info("Gfx.SetFullscreenEnabled, switching to fullscreen mode");
			Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);		
		}
	}
	
	public void AddLayerGfx(Layer layer)
	{
		mLayers.Add(layer);
	}
	
	public void RemoveLayerGfx(Layer layer)
	{
		mLayers.Remove(layer);
	}

	public void RegisterFont(string fontName, string url, float fontSize)
	{
		GfxFont f = new GfxFont(fontName.ToLower(), url, fontSize);

		mFonts.Add(f);
	}

	/// <summary>
	/// Picks the font with the same lowercased name whose size is nearest: for registered sizes 12
	/// and 20, a request for 15 gets 12. With no name match it falls back to the first registered
	/// font, and indexing throws if none is registered.
	/// </summary>
	public GfxFont GetFont(string fontName, float fontSize)
	{
		GfxFont closest = null;
		fontName = fontName.ToLower();
		float closestDist = 99999;
		for (int i = 0, c = mFonts.Count; i < c; ++i)
		{
			GfxFont font = mFonts[i];
			if (font.Name == fontName)
			{
				float dist = Mathf.Abs(fontSize - font.Size);
				if (dist < closestDist)
				{
					closest = font;
					closestDist = dist;
				}
			}
		}

		if (closest == null)
			closest = mFonts[0]; // Use default font

		return closest;
	}

	/// <summary>
	/// Writes the enum's numeric value into the material's _ZTest float, which the shader has to
	/// read for it to take effect.
	/// </summary>
	public static void SetMaterialZTest(Material material, UnityEngine.Rendering.CompareFunction cf)
	{
		material.SetFloat("_ZTest", (float)cf);
	}
	
	public bool FontHasUnicode(char unicodeChar)
	{
		return true;
	}
	
	/// <summary>
	/// Add sums the source scaled by alpha onto the destination, Lerp mixes by alpha, and None lets
	/// the source replace the destination.
	/// </summary>
	public static void SetMaterialAlphaBlendMode(Material material, AlphaBlend ab)
	{
		if (ab == AlphaBlend.Add)
		{
            material.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.One);
		}
		else if (ab == AlphaBlend.Lerp)
		{
            material.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
		}
		else if (ab == AlphaBlend.None)
		{
            material.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            material.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        }
	}

    public GfxRenderAction GetRenderAction(string name)
    {
        // Returns the first action with that name, or null.
        return mRenderActions.Find((ra) => ra.Name == name);
    }

    /// <summary>
    /// The list is re-sorted after every add, so Render visits actions in ascending Order.
    /// </summary>
    public void RegisterRenderAction(GfxRenderAction ra)
    {
        DebugUtils.Assert(mRenderActions.Find(item => item == ra) == null);
        mRenderActions.Add(ra);

        mRenderActions.Sort((x, y) => {
            return x.Order < y.Order ? -1 : 1;
        });
    }
	
	public void DeRegisterRenderAction(GfxRenderAction ra)
	{
		bool r = mRenderActions.Remove(ra);
		DebugUtils.Assert(r);
	}
	
	public void RegisterViewport(GfxViewport vp)
	{
		// Dictionary.Add throws on a duplicate name regardless of the assertion.
		DebugUtils.Assert(!mViewports.ContainsKey(vp.Name), "Viewport is already registered: " + vp.Name);
		mViewports.Add(vp.Name, vp);
	}
	
	public void DeRegisterViewport(GfxViewport vp)
	{
		// Removes by name, so whichever viewport holds that name is dropped.
		mViewports.Remove(vp.Name);
	}
	
	public GfxViewport GetViewport(string name)
	{
		GfxViewport ret;
		// Returns null for an unknown name.
		mViewports.TryGetValue(name, out ret);
		return ret;
	}

	public void AddToShaderCache(Shader shader)
	{
		// Keeps a reference to each shader used by a loaded material template.
		mShaderCache[shader] = shader;
	}

	public Material GetMaterialTemplate(string name)
	{
		// If the resource is missing or not a Material, material is null and reading its shader
		// throws.
		Material material = Resources.Load(name) as Material;
		AddToShaderCache(material.shader);
		return material;
	}

	public void CreateShape(string url, string viewport, Call<GfxShape> call, int shapeShareId = 0)
	{
		Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make<Call<GfxShape>, string, int>(OnShapeLoad, call, viewport, shapeShareId));
	}

	void OnShapeLoad(Descr descr, Call<GfxShape> call, string viewport, int shapeShareId)
	{
		// A disposed requester gets nothing: no shape is built and the callback is not processed.
		if (call.IsCallbackTargetDisposed())
		{
			return; 
		}          
		GfxShape shape = new GfxShape();
		shape.Init(descr as ShapeDescr, viewport, shapeShareId);
		call.Process(shape);
	}
	
	public GfxText CreateText(TextVisualDescr descr, string fontName, float fontSize, string viewportName)
	{
		// Sizes are scaled by quality first: 12 at a 1.5 multiplier asks for 18, and if the
		// nearest font is 16 the text is scaled by 18/16 = 1.125.
		fontSize = fontSize * Singleton<Gfx>.Inst.QualitySettings.FontSizeMultiplier;
		GfxFont font = GetFont(fontName, fontSize);
		DebugUtils.Assert(font != null, "Failed to get font ", fontName);
		GfxText text = new GfxText(descr, fontSize / font.Size);
		text.Init(font, viewportName);
		text.Scale = fontSize / font.Size;
		return text;
	}

	/// <summary>
	/// Only clears the weak map; atlases still referenced elsewhere stay alive, but the next lookup
	/// builds a new one.
	/// </summary>
	public void UnloadTextures()
	{
		mTextureAtlases.Clear();
	}
	
	public GfxTextureAtlas GetTextureAtlas(string name, AtlasBaseDescr abDescr)
	{
		string key = name;
		// Anything after the first colon names a sub-texture, so "ui:button" shares the "ui"
		// atlas; a leading colon keeps the whole name as the key.
		int subTextureIndex = key.IndexOf(":");
		if (subTextureIndex > 0)
		{
			key = name.Substring(0, subTextureIndex);
		}
		
		GfxTextureAtlas ta = null;
		WeakReference wr;
		mTextureAtlases.TryGetValue(key, out wr);
		// A collected atlas leaves a dead entry, which is removed so a fresh atlas can be added
		// under the same key; a live atlas is reloaded on every lookup.
		if (wr != null)
		{
			ta = wr.Target as GfxTextureAtlas;
			if (ta == null)
			{
				mTextureAtlases.Remove(key);
			}
			else
			{
				ta.Reload();
			}
		}
		
		// abDescr is only used when a new atlas is built here.
		if (ta == null)
		{
			ta = new GfxTextureAtlas(key, abDescr);
			mTextureAtlases.Add(key, new WeakReference(ta));
		}
		return ta;
	}
	
	public void createInstance3D(string url, VisualParams visualParams, Call<GfxDisplay3D> call)
	{
		GfxMesh mesh = new GfxMesh();
		mesh.Init(visualParams);
		mesh.Load(url, call);
	}
	
	public void createInstance(string url, Call<GfxDisplay> call)
	{
		string ext = System.IO.Path.GetExtension(url);
		// For any other extension nothing is loaded and the callback is never invoked.
		if (ext == ".txt" || ext == ".json")
		{
			Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make<Call<GfxDisplay>>(OnLoad, call));
		}
	}

	void OnLoad(Descr descr, Call<GfxDisplay> call)
	{
		if (call.IsCallbackTargetDisposed())
		{
			return; 
		}          
		
		GfxDisplay display = descr.CreateDisplay(null, false);
		display.InitDisplay();
		call.Process(display);
	}
	
	/// <summary>
	/// Returns false while MinimizeHardwareLoad is set, finding the RenderActions object by name on
	/// first use and switching its active state only when it differs.
	/// </summary>
	bool ShouldRender()
	{
		bool retVal = !MinimizeHardwareLoad;
		
		// Enable or disable the RenderAction game object if we're minimizing hardware load.
		if (mRenderActionsGameObject == null)
			mRenderActionsGameObject = GameObject.Find("RenderActions");
		
		if (mRenderActionsGameObject != null && mRenderActionsGameObject.activeSelf != retVal)
			mRenderActionsGameObject.SetActive(retVal);
			
		return retVal;
	}
	
	public void Render(float dt)
	{
		mGfxRenderPerformanceSample.Start();

		// Calculate screen to world ratios
		Vector3 org = Camera.main.ScreenToWorldPoint(new Vector3(0, 0, 0));
		Vector3 p = Camera.main.ScreenToWorldPoint(new Vector3(1, 1, 0));
		ScreenToWorldX = p.x - org.x;
		ScreenToWorldY = Mathf.Abs(p.y - org.y);

		FrameIndex++;
		RenderCallCount = 0;
		FxSpritesRenderedCount = 0;
		SpritesRenderedCount = 0;
		ShapesRenderedCount = 0;
		FontsRenderedCount = 0;

		// Moves every bucket's Sequence one step per frame.
		UpdateFrequencyBuckets(1, 0);

		ShouldRender();

		mLayerUpdatePerformanceSample.Start();
		for (int i = 0; i < mLayers.Count; i++)
		{
			Layer l = mLayers[i];
			l.GfxUpdate(0, 0);
		}
		mLayerUpdatePerformanceSample.Stop();

		mFxUpdatePerformanceSample.Start();
		mFxManager.Update(dt);
		mFxUpdatePerformanceSample.Stop();

		mRenderActionsPerformanceSample.Start();
		for (int i = 0; i < mRenderActions.Count; ++i)
			mRenderActions[i].Render(dt);
		mRenderActionsPerformanceSample.Stop();
		
		mGfxRenderPerformanceSample.Stop();
	}
	
	protected Dictionary<Shader, Shader> mShaderCache = new Dictionary<Shader, Shader>();
	protected Dictionary<string, GfxViewport> mViewports = new Dictionary<string, GfxViewport>();
	/// <summary>
	/// Atlases are held weakly so an atlas no longer referenced elsewhere can be collected;
	/// GetTextureAtlas then removes its entry.
	/// </summary>
	protected Dictionary<string, WeakReference> mTextureAtlases = new Dictionary<string, WeakReference>();
	protected List<GfxFont> mFonts = new List<GfxFont>();
	protected List<GfxRenderAction> mRenderActions = new List<GfxRenderAction>();
	protected List<Layer> mLayers = new List<Layer>();
	public int FrameIndex;
	/// <summary>
	/// These static counters are reset at the start of every Render and incremented by renderers
	/// such as GfxFontInstance.Render.
	/// </summary>
	public static int RenderCallCount = 0;
	public static int FxSpritesRenderedCount = 0;
	public static int SpritesRenderedCount = 0;
	public static int ShapesRenderedCount = 0;
	public static int FontsRenderedCount = 0;

	public float ScreenToWorldX = 0;
	public float ScreenToWorldY = 0;

	private PerformanceSample mLayerUpdatePerformanceSample;
	private PerformanceSample mFxUpdatePerformanceSample;
	public PerformanceSample mRenderActionsPerformanceSample;
	private PerformanceSample mGfxRenderPerformanceSample;

}

}
