/*
 * Works out rendering quality settings from the device when constructed and shares them with the
 * rest of the engine through the static Inst. The constructor looks up a per-model preset and
 * picks a platform tier from screen height, DPI and that preset. It then sets the memory level and
 * the tier-specific effect levels, in that order, because each step reads fields the step before
 * it wrote. Values that change the running engine (frame rate, vsync, antialiasing, render
 * resolution) are held until ApplySettings, which acts once per instance. QualitySettingsString
 * and QualitySettingsDictionary report the resulting state for logging or other reporting.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Logging;
using UnityEngine;

namespace Lib.Engine.Graphics
{
public class GfxQualitySettings : TaldevexObject
{
	public float ExtaMinZoomMultiplier = 1;	// makes the minimum zoom smaller by this amount. 0.5 makes it half as small, allowing us to see more of the level
	/// <summary>
	/// Fraction of the native resolution to render at; 1 keeps the native size, and ApplySettings
	/// only rescales when this is below 0.99.
	/// </summary>
	public float ScreenResolutionMultiplier = 1;
	
	public float FontSizeMultiplier = 1;
	
	/// <summary>
	/// Effect levels start at High, which the Desktop tier keeps; EvaluateQualityParameters lowers
	/// them for the tablet tiers.
	/// </summary>
	public Level ShieldMesh = Level.High;
	public Level FxEvents = Level.High;
	public Level FxWorldEvents = Level.High;
	public Level FxObjects = Level.High;
	public Level DynamicShield = Level.High;
	
	public Level MemoryLevel = Level.High;
	
	public GfxQualitySettings.Platform CurrentPlatform;
	public GfxQualitySettings.DeviceType CurrentDevice;
	
	/// <summary>
	/// Written to Shader.globalMaximumLOD at the end of EvaluateQualityParameters; Desktop keeps
	/// 1000, both tablet tiers get 200.
	/// </summary>
	public int MaxShaderLod = 1000;
	
	/// <summary>
	/// Refresh intervals per level; of the tiers, only TabletLow changes them, to 1, 3 and 5.
	/// </summary>
	public int ViewportRefreshHigh = 1;
	public int ViewportRefreshMedium = 1;
	public int ViewportRefreshLow = 1;
	/// <summary>
	/// Desktop keeps 3, TabletHigh sets 3 and TabletLow sets 5.
	/// </summary>
	public int NewTrailQuadRate = 3;
	
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GfxQualitySettings));
	/// <summary>
	/// Set at the end of the constructor, after every setting has been evaluated, so it holds the
	/// most recently constructed instance.
	/// </summary>
	public static GfxQualitySettings Inst = null;
	
	/// <summary>
	/// Culling threshold in pixels, set per tablet tier; it stays 0 on Desktop.
	/// </summary>
	public float MinSpriteScreenSize;
	public float BackdropSizeMultiplier = 1.0f;
	
	/// <summary>
	/// Null when the device model has no entry in mPresets.
	/// </summary>
	private GfxQualitySettings.Preset CurrentPreset = null;
	/// <summary>
	/// Keyed by the exact SystemInfo.deviceModel string, so matching is case-sensitive, which is
	/// why one model appears under two capitalisations. Entries without an initializer leave
	/// ScreenResolutionMultiplier at 0, and the computed multiplier is then kept.
	/// </summary>
	private Dictionary<string, GfxQualitySettings.Preset> mPresets = new Dictionary<string, GfxQualitySettings.Preset>() 
	{
		{"motorola Nexus 6", new Preset(Platform.TabletHigh) { ScreenResolutionMultiplier = 1.0f }},
		{"asus Nexus 7", new Preset(Platform.TabletLow) },
		{"Asus Nexus 7", new Preset(Platform.TabletLow) },
		{"htc Nexus 9", new Preset(Platform.TabletHigh) { ScreenResolutionMultiplier = 1.0f }},
		{"samsung Nexus 10", new Preset(Platform.TabletLow) { ScreenResolutionMultiplier = 0.6f }},
		{"samsung SM-T520", new Preset(Platform.TabletLow) { ScreenResolutionMultiplier = 0.7f }},
		{"NVIDIA SHIELD Tablet", new Preset(Platform.TabletHigh) { ScreenResolutionMultiplier = 1.0f }},
		{"LENOVO Lenovo S960", new Preset(Platform.TabletLow) },
		{"rockchip N90FHDRK", new Preset(Platform.TabletLow) },
		{"Sony C6602", new Preset(Platform.TabletLow) },
		{"Sony C6603", new Preset(Platform.TabletLow) },
		{"Sony D6603", new Preset(Platform.TabletLow) },
		{"Iriver tolino tab 8.9", new Preset(Platform.TabletLow) },
		{"HTC HTC6525LVW", new Preset(Platform.TabletLow) },
		{"samsung SM-N900P", new Preset(Platform.TabletLow) },
		{"samsung SM-N900V", new Preset(Platform.TabletLow) },
		{"iPad3,1", new Preset(Platform.TabletLow) { ScreenResolutionMultiplier = 0.75f }},
		{"iPad3,2", new Preset(Platform.TabletLow) { ScreenResolutionMultiplier = 0.75f }},
		{"iPad3,3", new Preset(Platform.TabletLow) { ScreenResolutionMultiplier = 0.75f }},
	};

	/// <summary>
	/// Per-model override; a ScreenResolutionMultiplier of 0.1 or less and a TargetFramerate of 0
	/// or less are treated as not set.
	/// </summary>
	private class Preset
	{
		public GfxQualitySettings.Platform Platform;
		public float ScreenResolutionMultiplier;
		public int TargetFramerate;
		
		public Preset(GfxQualitySettings.Platform platform)
		{
			this.Platform = platform;
		}
	}

	/// <summary>
	/// The numeric values are ascending so that comparisons such as MemoryLevel &lt;= Medium work;
	/// keep that order if levels are added.
	/// </summary>
	public enum Level
	{
		LowOnly = 0,
		Low = 1,
		Medium = 2,
		High = 3
	}
	
    public enum Platform
    {
        TabletLow,
        TabletHigh,
        Desktop
    }
    
    public enum DeviceType
    {
        Desktop,
        Tablet,
        Mobile
    }

	/// <summary>
	/// Despite its name, this holds the rounded screen diagonal in inches, computed in
	/// EstimateScreenDensityBasedParameters.
	/// </summary>
	int mScreenArea;
    /// <summary>
    /// Stays -1 until EstimateTargetFramerate runs, and reaches the engine only through
    /// ApplySettings.
    /// </summary>
    int TargetFramerate = -1;
    int SyncCount = 1;
    int Antialiasing = 2;
    /// <summary>
    /// Screen size and DPI are captured when the field initializers run, before the constructor
    /// body. This class never refreshes them, so ApplySettings always scales from these captured
    /// sizes.
    /// </summary>
    public int ScreenWidth = Screen.width;
    public int ScreenHeight = Screen.height;
    bool mSettingsApplied = false;
    float ScreenDPI = Screen.dpi;
	
	/// <summary>
	/// Compared against the integer mScreenArea, so a diagonal has to round to 8 or more to count
	/// as a tablet.
	/// </summary>
	public static float TABLET_SIZE_CUTOFF = 7.5f;
	
	public GfxQualitySettings()
	{
		// If we find a preset for our specific model, use that
		string model = SystemInfo.deviceModel;
	    // When the model is unknown, TryGetValue writes null into CurrentPreset.
	    mPresets.TryGetValue(model, out CurrentPreset);
	    
	    // The order matters: EvaluatePlatform fills the preset-driven values, EstimateMemoryLevel
	    // reads the CurrentPlatform assigned here, and EvaluateQualityParameters reads
	    // MemoryLevel.
	    CurrentPlatform = EvaluatePlatform();
	    EstimateMemoryLevel();
	    EvaluateQualityParameters(CurrentPlatform);
	    
	    log.Info(QualitySettingsString(), "\nModel: ", SystemInfo.deviceModel);
	    
	    Inst = this;
	}
	
	/// <summary>
	/// Desktop gets High. Both tablet tiers get Medium, lowered to Low when the data manager's
	/// platform token contains "_etc".
	/// </summary>
	private void EstimateMemoryLevel()
	{
		MemoryLevel = Level.High;
			
		if(CurrentPlatform == Platform.TabletHigh || CurrentPlatform == Platform.TabletLow)
		{
			MemoryLevel = Level.Medium;
			
			// ETC platform tokens
			if(Singleton<DataManager>.Inst.GetPlatformToken().Contains("_etc"))
				MemoryLevel = Level.Low;
		}
	}
	
	/// <summary>
	/// True for both tablet tiers, since EstimateMemoryLevel gives them Medium or Low; false for
	/// High.
	/// </summary>
	public bool IsLowMemoryDevice()
	{
		return MemoryLevel <= GfxQualitySettings.Level.Medium;
	}

    /// <summary>
    /// Pushes frame rate, vsync and antialiasing to the engine and lowers the render resolution
    /// when needed. The mSettingsApplied guard turns repeat calls into no-ops, which also stops the
    /// zoom compensation from compounding.
    /// </summary>
    public void ApplySettings()
    {
        if (mSettingsApplied == false)
        {
            mSettingsApplied = true;
            Application.targetFrameRate = TargetFramerate;
            QualitySettings.vSyncCount = SyncCount;
            QualitySettings.antiAliasing = Antialiasing;
            
            // Example: a 1600-pixel-high screen with multiplier 0.7 renders 1120 pixels high, and
            // ExtaMinZoomMultiplier is multiplied by about 1.43. The third argument, false,
            // requests a non-fullscreen mode.
            if(ScreenResolutionMultiplier < 0.99f)
            {
	            Screen.SetResolution((int)(ScreenWidth * ScreenResolutionMultiplier), (int)(ScreenHeight * ScreenResolutionMultiplier), false);
	             // make min cam zoom bigger to compensate for smaller screen size
	            ExtaMinZoomMultiplier *= 1.0f / ScreenResolutionMultiplier;
	        }
        }
    }
    
    /// <summary>
    /// Logged from the constructor, so it shows values from before ApplySettings; the rendering
    /// resolution is recomputed from the cached ScreenWidth and ScreenHeight and the multiplier.
    /// </summary>
    public string QualitySettingsString()
    {
    	return "\nScreen res: " + ScreenWidth + " x " + ScreenHeight + ", DPI: " + ScreenDPI + ", Area: " + mScreenArea
    		   +	" inches"	
            +    "\nRendering res: " + (int)(ScreenWidth * ScreenResolutionMultiplier) + " x " + (int)(ScreenHeight * ScreenResolutionMultiplier)
            +    "\nAntialiasing: " + Antialiasing
            +    "\nSyncCount: " + SyncCount
            +    "\nPlatform: " + CurrentPlatform
            +    "\nDevice: " + CurrentDevice
            +    "\nShieldMesh: " + ShieldMesh
            +    "\nDynamicShield: " + DynamicShield
            +    "\nFxEvents: " + FxEvents
            +    "\nFxWorldEvents: " + FxWorldEvents
            +    "\nFxObjects: " + FxObjects
            +    "\nMinSpriteScreenSize: " + MinSpriteScreenSize
            +    "\nExtraMinZoomMultiplier: " + ExtaMinZoomMultiplier
			+    "\nFontSizeMultiplier: " + FontSizeMultiplier
			+    "\nMaxShaderLod: " + MaxShaderLod
			+    "\nTargetFramerate: " + TargetFramerate
			+    "\nPlatformToken: " + Singleton<DataManager>.Inst.GetPlatformToken()
			+    "\nBackdropMultiplier: " + BackdropSizeMultiplier
			+    "\nMemoryLevel: " + MemoryLevel
			+    "\nNewTrailQuadRate: " + NewTrailQuadRate
			+    "\ngraphicsApi: " + Singleton<Services>.Inst.GraphicsDeviceVersion;
    }

	/// <summary>
	/// Holds the same data as QualitySettingsString in nested form, but the screen and rendering
	/// sizes read the live Screen.width, Screen.height and Screen.dpi instead of the cached fields.
	/// </summary>
	public Dictionary<string, object> QualitySettingsDictionary() 
	{
    	return new Dictionary<string, object>()
    	{
    		{"screen", new Dictionary<string, object>()
    			{
		            {"w", Screen.width},
		            {"h", Screen.height},
		            {"dpi", Screen.dpi},
		            {"area", mScreenArea}
	    		}
	    	},
    		{"rendering", new Dictionary<string, object>()
    			{
		            {"w", (int)(Screen.width * ScreenResolutionMultiplier)},
		            {"h", (int)(Screen.height * ScreenResolutionMultiplier)}
	    		}
	    	},
            {"antialiasing", Antialiasing},
            {"syncCount", SyncCount},
     
            {"currentPlatform", CurrentPlatform},
            {"currentDevice", CurrentDevice},
            {"platformToken", Singleton<DataManager>.Inst.GetPlatformToken()},
            
            {"shieldMesh", ShieldMesh},
            {"dynamicShieldMesh", DynamicShield},
            {"fxEvents", FxEvents},
            {"fxWorldEvents", FxWorldEvents},
            {"fxObjects", FxObjects},
            
            {"minSpriteScreenSize", MinSpriteScreenSize},
            {"extaMinZoomMultiplier", ExtaMinZoomMultiplier},
			{"fontSizeMultiplier", FontSizeMultiplier },
			{"maxShaderLod", MaxShaderLod },
			{"targetFramerate", TargetFramerate },
			
			{"backdropSizeMultiplier", BackdropSizeMultiplier },
			
			{"trailRate", NewTrailQuadRate },
			{"memLevel", MemoryLevel },
			
			{"graphicsApi", Singleton<Services>.Inst.GraphicsDeviceVersion}
    	};
	}
	
	/// <summary>
	/// Any frame rate other than exactly 60, including the unset -1, switches to 60 with vsync
	/// every frame; 60 switches to 30 with vsync every second frame.
	/// </summary>
	public void ToggleFps()
	{
		// toggle syncCount between 2 (30fps) and 1 (60fps)
        if (Application.targetFrameRate == 60)
        {
            QualitySettings.vSyncCount = 2;
            Application.targetFrameRate = 30;
        }
        else
        {
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 60;
        }
	}

    /// <summary>
    /// Starts from 30 and lets a preset override it; SyncCount becomes 2 only when the result stays
    /// 30, otherwise it keeps its initial 1.
    /// </summary>
    void EstimateTargetFramerate(Platform platform)
    {
    	// default to 30fps for all platforms
    	TargetFramerate = 30;
    	
    	// special cases first
    	if(CurrentPreset != null && CurrentPreset.TargetFramerate > 0)
    	{
			TargetFramerate = CurrentPreset.TargetFramerate;
    	}
    	
    	// handle default cases now
    	if(TargetFramerate == 30)
    		SyncCount = 2;
    }
    
    /// <summary>
    /// Picks the tier and adjusts resolution and antialiasing. Later height checks overwrite
    /// earlier ones, so the tallest threshold met wins: a 1536-pixel-high screen ends at 0.8. A
    /// matching preset then replaces the tier and, if its multiplier exceeds 0.1, the multiplier
    /// too. Density parameters and frame rate are evaluated before returning, while CurrentPlatform
    /// still holds its earlier value, because the caller assigns it afterwards.
    /// </summary>
    public GfxQualitySettings.Platform EvaluatePlatform()
    {
    	// default to desktop settings
        GfxQualitySettings.Platform platform = GfxQualitySettings.Platform.Desktop;	
		Antialiasing = 2;
        
        platform = GfxQualitySettings.Platform.TabletLow;
        
       	// will still be tablet low if on the upper edge of tablet range
       	// but if real high end, will override to high settings
        if(Screen.dpi > 250 && Screen.height > 1000)
        	platform = GfxQualitySettings.Platform.TabletHigh;
        
        if(Screen.height >= 1200)
        	ScreenResolutionMultiplier = 0.9f;
        
        if(Screen.height >= 1400)
        	ScreenResolutionMultiplier = 0.8f;
        
        if(Screen.height >= 1600)
        	ScreenResolutionMultiplier = 0.7f;
        
        // Antialiasing ends at 0 for every tier, since this overwrites the 2 assigned above.
        Antialiasing = 0;
        
        // If we found a specific preset for this model, override the defaults
        if(CurrentPreset != null)
        {
	        platform = CurrentPreset.Platform;
	        
	        if(CurrentPreset.ScreenResolutionMultiplier > 0.1f)
	        	ScreenResolutionMultiplier = CurrentPreset.ScreenResolutionMultiplier;
        }
        
        EstimateScreenDensityBasedParameters();
        EstimateTargetFramerate(platform);
        return platform;
    }
    
    
    /// <summary>
    /// DPI tiers: above 200 gives zoom 0.75, backdrop 0.8 and font 1.25; above 250 raises these to
    /// 0.5, 0.65 and 1.5; above 320 to 0.5, 0.65 and 2.0. Below 200 the field defaults stand.
    /// </summary>
    void EstimateScreenDensityBasedParameters()
    {
        // make icons a tiny bit larger on tablets with ultra-hi-res screens
        if (Screen.dpi > 200)
        {
            ExtaMinZoomMultiplier = 0.75f;
            BackdropSizeMultiplier = 0.8f;
            FontSizeMultiplier = 1.25f;
            
            if (Screen.dpi > 320)
            {
                ExtaMinZoomMultiplier = 0.5f;
                BackdropSizeMultiplier = 0.65f;
                FontSizeMultiplier = 2.0f;
            }
            else if (Screen.dpi > 250)
            {
                ExtaMinZoomMultiplier = 0.5f;
                BackdropSizeMultiplier = 0.65f;
                FontSizeMultiplier = 1.5f;
            }
        }
        
        // Example: at 300 dpi on a non-desktop platform, a zoom multiplier of 0.5 becomes 0.8.
        if(CurrentPlatform != Platform.Desktop)
        {
        	ExtaMinZoomMultiplier = ExtaMinZoomMultiplier * 1.6f;
        	
        }
	    
	    // Example: 1536 x 2048 at 264 dpi gives about 5.82 by 7.76 inches, a diagonal of about 9.7
	    // that rounds to 10, so the device counts as a tablet.
	    float widthInches = Screen.width / Screen.dpi;
	    float heightInches = Screen.height / Screen.dpi;
	    mScreenArea = Mathf.RoundToInt(Mathf.Sqrt((Mathf.Pow(widthInches,2) + Mathf.Pow(heightInches,2))));
	    
	    if(mScreenArea >= TABLET_SIZE_CUTOFF)
	    	CurrentDevice = DeviceType.Tablet;
	    else
			CurrentDevice = DeviceType.Mobile;
    }

    /// <summary>
    /// Desktop keeps the High defaults and MaxShaderLod 1000. TabletHigh drops effects to Medium
    /// and lowers DynamicShield only for low-memory devices. TabletLow drops most effects to Low
    /// and slows viewport refresh.
    /// </summary>
    public void EvaluateQualityParameters(Platform platform)
    {
        switch (platform)
        {
            case GfxQualitySettings.Platform.Desktop:
                
                break;
               
            case GfxQualitySettings.Platform.TabletHigh:

                FxEvents = Level.Medium;
                FxWorldEvents = Level.Medium;
                FxObjects = Level.Medium;
                
                MinSpriteScreenSize = 6;  // sprites will be culled when they're smaller than this many pixels
                
                // 1000 is the max quality level, 200 blends out low quality textures
                MaxShaderLod = 200;
                
                NewTrailQuadRate = 3;
                
                if(MemoryLevel == Level.Low)
                	DynamicShield = Level.Low;
                
                break;

            case GfxQualitySettings.Platform.TabletLow:

                ShieldMesh = Level.Low;
                FxEvents = Level.Low;
                FxWorldEvents = Level.Low;
                FxObjects = Level.Medium;
                
                MinSpriteScreenSize = 20;  // sprites will be culled when they're smaller than this many pixels
                
                // 1000 is the max quality level, 200 blends out low quality textures
                MaxShaderLod = 200;
                
                DynamicShield = Level.Low;

                ViewportRefreshHigh = 1;
                ViewportRefreshMedium = 3;
                ViewportRefreshLow = 5;
                
                NewTrailQuadRate = 5;
                
                break;
         }
					
        // Applied for every tier, Desktop included, so the global shader LOD matches MaxShaderLod
        // after this call.
        Shader.globalMaximumLOD = MaxShaderLod;
    }
}
}
