/*
 * Maps asset names to per-device replacements for the running device. GetOverrides reads the
 * current device type from the graphics quality settings, walks the Overrides array and, for each
 * item, picks the first non-empty candidate in a fixed precedence order for that device type. The
 * chosen value is stored under the item's Original key in a new dictionary on every call.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;

namespace Game.Descriptor
{
    public class DataManagerOverridesDescr : Descr
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DataManagerOverridesDescr));
        
        /// <summary>
        /// One override entry; only Original and the fields tested for the current device type are
        /// read by GetOverrides.
        /// </summary>
        public struct OverrideItem
        {
            public string Original;
            public string PC; // PC and Webplayer automatically get equal precedence
            public string Webplayer; // PC and Webplayer automatically get equal precedence
            public string Standalone;
            public string HandheldDevice;
            public string Mobile;
            public string AndroidMobile;
            public string IOSMobile;
            public string Tablet;
            public string AndroidTablet;
            public string IOSTablet;
            public string Android; // Specific for android
            public string IOS; // Specifically for IOS
        }

        public DataManagerOverridesDescr()
        {
            
        }
        
        /// <summary>
        /// Must be non-null when GetOverrides runs, because its Length is read without a check.
        /// </summary>
        public OverrideItem[] Overrides;

        public Dictionary<string, string> GetOverrides()
        {
            GfxQualitySettings.DeviceType deviceType 
                = Singleton<Lib.Engine.Graphics.Gfx>.Inst.QualitySettings.CurrentDevice;
           
            log.Info("Calculating Overrides: " + deviceType);
            
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Later items overwrite earlier ones that share the same Original key.
            for (int i = 0; i < Overrides.Length; i++)
            {
                OverrideItem item = Overrides[i];
                // Items with a null or empty Original are skipped entirely.
                if (!string.IsNullOrEmpty(item.Original))
                {
                    // Mobile precedence is AndroidMobile, then Android, then Mobile, then
                    // HandheldDevice; if all are empty, no entry is added. For example, with only
                    // Mobile="b" set, the result maps Original to "b".
                    if (deviceType == GfxQualitySettings.DeviceType.Mobile)
                    {
                        if (!string.IsNullOrEmpty(item.AndroidMobile))
                        {
                            result[item.Original] = item.AndroidMobile;
                        }
                        else if (!string.IsNullOrEmpty(item.Android))
                        {
                            result[item.Original] = item.Android;
                        }
                        else if (!string.IsNullOrEmpty(item.Mobile))
                        {
                            result[item.Original] = item.Mobile;
                        }
                        else if (!string.IsNullOrEmpty(item.HandheldDevice))
                        {
                            result[item.Original] = item.HandheldDevice;
                        }
                    }
                    else if (deviceType == GfxQualitySettings.DeviceType.Desktop)
                    {
                        // Desktop precedence is PC, then Webplayer, then Standalone, so PC wins
                        // when both PC and Webplayer are set.
                        if (!string.IsNullOrEmpty(item.PC))
                        {
                            result[item.Original] = item.PC;
                        }
                        else if (!string.IsNullOrEmpty(item.Webplayer))
                        {
                            result[item.Original] = item.Webplayer;
                        }
                        else if (!string.IsNullOrEmpty(item.Standalone))
                        {
                            result[item.Original] = item.Standalone;
                        }
                    }
                    else
                    {
                        // Any device type other than Mobile or Desktop uses tablet precedence:
                        // AndroidTablet, then Android, then Tablet, then HandheldDevice.
                        if (!string.IsNullOrEmpty(item.AndroidTablet))
                        {
                            result[item.Original] = item.AndroidTablet;
                        }
                        else if (!string.IsNullOrEmpty(item.Android))
                        {
                            result[item.Original] = item.Android;
                        }
                        else if (!string.IsNullOrEmpty(item.Tablet))
                        {
                            result[item.Original] = item.Tablet;
                        }
                        else if (!string.IsNullOrEmpty(item.HandheldDevice))
                        {
                            result[item.Original] = item.HandheldDevice;
                        }
                    }
                }
            }
            // Contains only originals that had a matching non-empty replacement, so lookups should
            // treat a missing key as no override.
            return result;
        }
    }
}
