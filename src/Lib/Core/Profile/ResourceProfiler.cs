/*
 * Measures the runtime memory of every loaded texture, audio clip and material, using
 * Resources.FindObjectsOfTypeAll and Profiler.GetRuntimeMemorySize. Each list method rebuilds its
 * list, sorted by size, and overwrites that kind's static count and megabyte total. GetOverview
 * runs all three scans only on frames where the one-second flag is set; otherwise it formats the
 * totals from the last scan. It also appends the DataManager cache queue fill. LogOverview and
 * LogList send the results to the class logger.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;

namespace Lib.Core.Profile
{
    class ResourceProfiler
    {
        public class ResourceDetails
        {
            public string name;
            public int memSizeByte;
            public override string ToString()
            {
                // Example: 3,145,728 bytes / 1,048,576 prints "name size: 3.000MB".
                float sizeInMB = (float)memSizeByte / (1024.0f * 1024.0f);
                return name + " size: " + sizeInMB.ToString("0.000")+ "MB";
            }
        }

        /// <summary>
        /// Static totals shared by all callers; only the three list methods write them, and they
        /// read zero until the first scan.
        /// </summary>
        static float TotalTextureSizeMB = 0;
        static float TotalAudioSizeMB = 0;
        static float TotalMaterialSizeMB = 0;

        static int TotalMaterialCount = 0;
        static int TotalAudioCount = 0;
        static int TotalTextureCount = 0;

        static Logger log = Log.GetLoggerForClass(typeof(ResourceProfiler));


        /// <summary>
        /// Each element is logged through its ToString; for ResourceDetails that is the name and
        /// its size in MB.
        /// </summary>
        public static void LogList<T>(List<T> list) where T:class
        {
            foreach(T g in list)
            {
                log.Info(g.ToString());
            }
        }


        public static string GetOverview()
        {
            // On other frames the returned text uses the totals of the last scan, which can be up
            // to a second old.
            if(TimeManager.TimeOneSecondPassed)
            {
                GetLoadedTexturesList();
                GetLoadedAudioList();
                GetLoadedMaterialList();
            }

            string info = "Textures: " + TotalTextureSizeMB.ToString("0.000") + "MB (" + TotalTextureCount +
                          ")\nAudio: " + TotalAudioSizeMB.ToString("0.000") + "MB (" + TotalAudioCount
                          + ")\nMaterial: " + TotalMaterialSizeMB.ToString("0.000") + "MB ("+ TotalMaterialCount +
                          ")\nData Manager:\n\tNum Bundle Objects Cached:" + Singleton<DataManager>.Inst.CurrentCacheQueueCount + " / " + Singleton<DataManager>.Inst.MaxCacheQueueCount ;
            return info;
        }

        public static void LogOverview()
        {
            log.Info("TOTALS:");
            log.Info(GetOverview());
        }

        public static List<ResourceDetails> GetLoadedAudioList()
        {
            int count = 0;
            TotalAudioCount = 0;
            List<ResourceDetails> totals = new List<ResourceDetails>();
            // FindObjectsOfTypeAll returns all loaded objects of the type, including assets and
            // inactive objects that are not in the scene.
            UnityEngine.Object[] audioObjsArray = Resources.FindObjectsOfTypeAll(typeof(AudioClip));
            for (int i = 0; i < audioObjsArray.Length; i++)
            {
                ResourceDetails d = GetResourceDetail(audioObjsArray[i] as AudioClip);
                totals.Add(d);
                count += d.memSizeByte;
                TotalAudioCount++;
            }

            TotalAudioSizeMB = (float)count / (1024.0f * 1024.0f);
            // The sort is ascending, so the largest resources come last.
            totals.Sort((ResourceDetails emp1, ResourceDetails emp2) => emp1.memSizeByte.CompareTo(emp2.memSizeByte));

            return totals;
        }

        public static List<ResourceDetails> GetLoadedMaterialList()
        {
            int count = 0;
            TotalMaterialCount = 0;
            List<ResourceDetails> totals = new List<ResourceDetails>();
            UnityEngine.Object[] aObjsArray = Resources.FindObjectsOfTypeAll(typeof(Material));
            for (int i = 0; i < aObjsArray.Length; i++)
            {
                ResourceDetails d = GetResourceDetail(aObjsArray[i] as Material);
                totals.Add(d);
                count += d.memSizeByte;
                TotalMaterialCount++;
            }

            TotalMaterialSizeMB = (float)count / (1024.0f * 1024.0f);
            totals.Sort((ResourceDetails emp1, ResourceDetails emp2) => emp1.memSizeByte.CompareTo(emp2.memSizeByte));

            return totals;
        }

        public static List<ResourceDetails> GetLoadedTexturesList()
        {
            int count = 0;
            TotalTextureCount = 0;
            List<ResourceDetails> totals = new List<ResourceDetails>();
            // typeof(Texture) matches every Texture subclass, so render targets count alongside
            // ordinary textures.
            UnityEngine.Object[] tObjsArray = Resources.FindObjectsOfTypeAll(typeof(Texture));
            for (int i = 0; i < tObjsArray.Length; i++)
            {
                ResourceDetails d = GetResourceDetail(tObjsArray[i] as Texture);
                totals.Add(d);
                count += d.memSizeByte;
                TotalTextureCount++;
            }

            TotalTextureSizeMB = (float)count / (1024.0f * 1024.0f);

            totals.Sort((ResourceDetails emp1, ResourceDetails emp2) => emp1.memSizeByte.CompareTo(emp2.memSizeByte)); 

            return totals;
        }

        public static ResourceDetails GetResourceDetail(UnityEngine.Object t)
        {
            return new ResourceDetails(){ name = t.name, memSizeByte = Profiler.GetRuntimeMemorySize(t)};
        }
    }
}
