/*
 * Loads game data by URL and delivers it through callbacks. Load records a request, merging repeat
 * requests for one URL into a single request, and Update, called repeatedly, drains the queues.
 * Each pending request is first matched against a downloaded bundle manifest, then tried from
 * Unity Resources, and otherwise polled as a WWW download; assets inside a bundle are extracted
 * once the bundle arrives. Text descriptors are served from binary packs, each an index of
 * URL-to-offset entries plus a data section; packs are cached by name and dropped after idle time
 * on low-memory devices. Init must run before Load so the base path, HTTP mode and manifest
 * download are set up.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine;
using Lib.Engine.Graphics;

using Context = Lib.Engine.GameData.Context;

namespace Lib.Core.Data
{
    /// <summary>
    /// Singleton that owns every request queue and cache; callers hand it a URL and a callback, and
    /// Update must be called each frame for anything queued to complete.
    /// </summary>
    public class DataManager : Singleton<DataManager>
    {
        /// <summary>
        /// One loaded descriptor pack: an index from descriptor URL to offset, plus the data
        /// section behind it, kept open in a stream and Reader so it can be read many times.
        /// </summary>
        private class BinaryDescriptorPack
        {
            /// <summary>
            /// Offsets are relative to Data, the bytes that follow the index, not to the start of
            /// the pack file.
            /// </summary>
            public Dictionary<string, int> DescriptorsUrlToDataPosition;
            public byte[] Data;
            public MemoryStream MemStream;
            public Reader Reader;
            /// <summary>
            /// Set by ProcessDescriptorPack and compared against the clock by
            /// UpdateDescriptorPackCache; it stays -1 until the pack is first used.
            /// </summary>
            public float LastAccessedTime;

            public BinaryDescriptorPack()
            {
                LastAccessedTime = -1f;
            }
        }

        /// <summary>
        /// Both values must equal the first two int32 fields of a pack for ReadPackHeader to accept
        /// it.
        /// </summary>
        public static int PACK_VERSION_NUMBER = 60;
        public static int PACK_HEADER_MAGIC = 721077;
        public static string PACK_EXTENSION = ".bytes";
        public static string MASTER_PACK_FILENAME = "descriptorsinfo";
        public static string GAME_STATE_PACK_FILENAME = "gamestate";

        /// <summary>
        /// Upper bound on the loop index of UpdatePendingRequests in a single call.
        /// </summary>
        private const int MAX_REQUESTS = 20000;

        private static Logger log = Log.GetLoggerForClass(typeof(DataManager));

        private static bool DEBUG = false;

        /// <summary>
        /// True when the base path contains a scheme separator; this switches on bundle downloads
        /// and the manifest gate.
        /// </summary>
        private bool mHttpRequests;
        private string mBasePath;
        /// <summary>
        /// Bundle base path: the base path with its last character replaced by an underscore.
        /// Bundle file names are appended to it with slashes turned into underscores.
        /// </summary>
        private string mBasePathBundle;
        /// <summary>
        /// Prefix for every Unity Resources lookup, also used as a second key form in the caches.
        /// </summary>
        private static string mResourcePath = "data/";
        /// <summary>
        /// Computed lazily by CalcAndroidCompressionFormat and then reused; null until the first
        /// query.
        /// </summary>
        private string mAndroidTextureFormat = null;

        public static string AUDIO_FILE_EXTENSION = ".wav";
        private static string UI_DIR = "ui";
        private static string TEMP_EDITOR_BUNDLES_DIR = "Assets/Bundles/";
        private static string PRIORITY_SORT_KEY_DESCRIPTORS = "descriptors";
        private static string PRIORITY_SORT_KEY_MIP = "mips";
        private static string MID_LEVEL_TEXTURE_DIR = "lodmedium";

        /// <summary>
        /// Maps each URL to the request currently collecting callbacks for it. AddPendingCallback
        /// adds the entry and ProcessPendingCallbacks removes it, so repeat Loads of one URL share
        /// a single request.
        /// </summary>
        private Dictionary<string, URLRequest> mPendingSearch = new Dictionary<string, URLRequest>();
        /// <summary>
        /// Requests waiting for UpdatePendingRequests to try bundles or Resources.
        /// </summary>
        private List<URLRequest> mPendingRequests = new List<URLRequest>();
        /// <summary>
        /// Requests that fell through to WWW polling or, outside play mode, to direct file reads.
        /// </summary>
        private List<URLRequest> mRequests = new List<URLRequest>();

        /// <summary>
        /// Active bundle downloads; UpdateBundlePendingRequests fills this list to at most eight.
        /// </summary>
        private List<URLRequest> mBundleRequests = new List<URLRequest>();
        /// <summary>
        /// Bundle requests not yet started, sorted by priority on each update.
        /// </summary>
        private List<URLRequest> mBundlePendingRequests = new List<URLRequest>();

        /// <summary>
        /// Set from Application.isPlaying in Init; text descriptors are read from packs only when
        /// it is true.
        /// </summary>
        private bool mLoadBinaryDescriptors;
        /// <summary>
        /// Loaded packs, keyed by the pack name from GetPackName or from the caller of
        /// SerializeDescriptorPack.
        /// </summary>
        private Dictionary<string, BinaryDescriptorPack> mDescriptorPacks = new Dictionary<string, BinaryDescriptorPack>();

        public readonly int MAX_ASSET_QUEUE_SIZE = 64;
        /// <summary>
        /// Readonly and false, so AssetBundleObjectLoaded does not add bundle objects to the asset
        /// cache.
        /// </summary>
        public readonly bool mCacheBundleObjects = false;

        /// <summary>
        /// FIFO of cached assets; AddToCache keeps its length at MAX_ASSET_QUEUE_SIZE.
        /// </summary>
        private Queue<CacheObjectInfo> mAssetCacheQueue = new Queue<CacheObjectInfo>();
        /// <summary>
        /// Maps each lowercased, extension-free URL to its cache entry, kept in step with the
        /// queue.
        /// </summary>
        private Dictionary<string, CacheObjectInfo> mUrlToAssetCache = new Dictionary<string, CacheObjectInfo>();
        /// <summary>
        /// Maps each lowercased asset name to the bundle that contains it, filled from the
        /// manifest. All assets of one bundle share a single AssetBundleInfo.
        /// </summary>
        private Dictionary<string, AssetBundleInfo> mUrlToAssetBundleInfo = new Dictionary<string, AssetBundleInfo>();
        private string BUNDLE_MANIFEST_FILE = "manifest.unity3d";

        /// <summary>
        /// False until the manifest callback has run, whether it succeeded or not. While it is
        /// false in HTTP mode, only the manifest request leaves the pending queue.
        /// </summary>
        private bool mManifestDownloaded;

        /// <summary>
        /// Maps a requested URL to a replacement URL, applied at the start of Load.
        /// </summary>
        private Dictionary<string, string> mDataOverrides;

        /// <summary>
        /// URLs served from Resources with a type other than GameObject or Component; only these
        /// may enter mResourceAssetCache.
        /// </summary>
        private Dictionary<string, bool> mResourceAssetUrls = new Dictionary<string, bool>();
        /// <summary>
        /// Objects registered through AddResourceToCache; ClearCache unloads them with
        /// Resources.UnloadAsset.
        /// </summary>
        private Dictionary<string, UnityEngine.Object> mResourceAssetCache = new Dictionary<string, UnityEngine.Object>();

        public delegate byte[] ReadFileCallback(string path);
        public ReadFileCallback ReadFileDelegate = null;
        public int CurrentCacheQueueCount
        {
            get
            {
                return mAssetCacheQueue.Count;
            }
        }

        /// <summary>
        /// True once LoadResourceFile has served this exact URL with a type other than GameObject
        /// or Component.
        /// </summary>
        public bool WasUrlLoadedFromResources(string url)
        {
            return mResourceAssetUrls.ContainsKey(url);
        }

        /// <summary>
        /// Only clears the caller's reference; the texture object itself is not destroyed here.
        /// </summary>
        public void UnloadTexture(string url, ref UnityEngine.Texture texture)
        {
            texture = null;
        }

        /// <summary>
        /// Inserts a mips folder and a _2 suffix. With forward-slash separators, textures/rock.png
        /// becomes textures/mips/rock_2.png.
        /// </summary>
        public string GetMipUrl(string url)
        {
            string retUrl = Path.GetDirectoryName(url) + "/mips/" + Path.GetFileNameWithoutExtension(url) + "_2" + Path.GetExtension(url);
            return retUrl;
        }

        /// <summary>
        /// Example: textures/rock.png becomes textures/lodmedium/rock_lodmedium.png.
        /// </summary>
        public string GetMidLevelTextureUrl(string url)
        {
            string retUrl = Path.GetDirectoryName(url) + "/" + MID_LEVEL_TEXTURE_DIR + "/" + Path.GetFileNameWithoutExtension(url) + "_" + MID_LEVEL_TEXTURE_DIR + Path.GetExtension(url);
            return retUrl;
        }

        public int MaxCacheQueueCount
        {
            get
            {
                return MAX_ASSET_QUEUE_SIZE;
            }
        }

        /// <summary>
        /// True only for HTTP loading on a device whose compression format resolved to etc; the
        /// format is computed and logged on first use.
        /// </summary>
        public bool LoadMidLevelTextures
        {
            get
            {
                if (mHttpRequests)
                {
                    if (string.IsNullOrEmpty(mAndroidTextureFormat))
                    {
                        mAndroidTextureFormat = CalcAndroidCompressionFormat();
                        log.Info("Android texture format:", mAndroidTextureFormat);
                    }

                    if (mAndroidTextureFormat == "etc")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns apk_ plus the device compression format, for example apk_etc, and computes that
        /// format on the first call.
        /// </summary>
        public string GetPlatformToken()
        {
            if (string.IsNullOrEmpty(mAndroidTextureFormat))
            {
                mAndroidTextureFormat = CalcAndroidCompressionFormat();
                log.Info("Android texture format:", mAndroidTextureFormat);
            }

            string platformToken = "apk_" + mAndroidTextureFormat;
            return platformToken;
        }

        /// <summary>
        /// Asks a Java helper class for the GL extension string and takes the first match in the
        /// order atc, pvr, dxt, etc. Only a null or empty string keeps the astc default; a
        /// non-empty string with none of the listed extensions also yields etc.
        /// </summary>
        private string CalcAndroidCompressionFormat()
        {
            string devFormat = "astc"; //default

            log.Info("Unity GL Extensions");
            // The using block disposes the Java class handle once the string has been read.
            using (UnityEngine.AndroidJavaClass glExtensionsClassName = new UnityEngine.AndroidJavaClass("com.belvora.openglextensions.OpenGLExtensions"))
            {
                string extensionsStr = glExtensionsClassName.CallStatic<string>("GetExtensions");
                if (!string.IsNullOrEmpty(extensionsStr))
                {
                    if (extensionsStr.Contains("GL_ATI_texture_compression_atitc") || extensionsStr.Contains("GL_AMD_compressed_ATC_texture"))
                    {
                        devFormat = "atc";
                    }
                    else if (extensionsStr.Contains("GL_IMG_texture_compression_pvrtc"))
                    {
                        devFormat = "pvr";
                    }
                    else if (extensionsStr.Contains("GL_EXT_texture_compression_s3tc"))
                    {
                        devFormat = "dxt";
                    }
                    else if (extensionsStr.Contains("GL_OES_compressed_ETC1_RGB8_texture"))
                    {
                        devFormat = "etc";
                    }
                    else
                    {
                        devFormat = "etc";
                    }

                    log.Info(extensionsStr);
                }
            }
            log.Info("Android texture format:", devFormat);

            return devFormat;
        }

        /// <summary>
        /// Must run before any Load. In play mode with a URL-style base path, it derives the bundle
        /// path and queues the manifest download; outside play mode, pack loading stays off.
        /// </summary>
        public void Init(string basePath)
        {
            mBasePath = basePath;

            mLoadBinaryDescriptors = UnityEngine.Application.isPlaying;
            // A scheme separator marks a remote base path; a plain file path leaves HTTP mode off.
            mHttpRequests = (mBasePath.IndexOf("://") >= 0);

            if (mHttpRequests && UnityEngine.Application.isPlaying)
            {
                mBasePathBundle = mBasePath;
                // Drops the final character, the trailing slash of a base path such as data/, so
                // that base becomes data_ and bundle names are appended directly after the
                // underscore.
                mBasePathBundle = mBasePathBundle.Remove(mBasePathBundle.Length - 1);
                mBasePathBundle += "_";

                StartManifestDownload();
            }
        }

        /// <summary>
        /// Synchronous path used by Load for URLs under platformoverrides. The pack is taken from
        /// the cache or read from Resources, and the descriptor is delivered to onLoad before this
        /// returns. If no pack is found, onLoad is not called.
        /// </summary>
        public void LoadDescriptorImmediately(URLRequest urlRequest, Call<object> onLoad)
        {
            // GetPackName needs urlPathTokens, which Load fills for text URLs before calling here.
            string name = GetPackName(urlRequest);
            string fileName = GetDescriptorPackUrl(name);

            BinaryDescriptorPack pack = null;
            if (!mDescriptorPacks.TryGetValue(name, out pack))
            {
                byte[] bytes = LoadBinaryDataFromResources(fileName);
                if (bytes != null)
                {
                    pack = SerializeDescriptorPack(bytes, name);
                }
            }

            if (pack != null)
            {
                // A fresh request carries only onLoad, so ProcessPendingCallbacks runs just this
                // callback.
                URLRequest request = new URLRequest();
                request.url = urlRequest.url;
                AddPendingCallback(request, onLoad);
                ProcessDescriptorPack(pack, request);
            }
        }

        public void SetDataOverrides(Dictionary<string, string> dataOverrides)
        {
            mDataOverrides = dataOverrides;
        }

        /// <summary>
        /// Stores obj only for URLs that LoadResourceFile recorded, so ClearCache unloads nothing
        /// that came from a bundle or a GameObject load.
        /// </summary>
        public void AddResourceToCache(UnityEngine.Object obj, string url)
        {
            if (mResourceAssetUrls.ContainsKey(url))
            {
                mResourceAssetCache[url] = obj;
            }
        }

        /// <summary>
        /// Sum of all four queues; zero means nothing is waiting on downloads or bundle work.
        /// </summary>
        public int PendingCount
        {
            get
            {
                return mPendingRequests.Count + mRequests.Count + mBundleRequests.Count + mBundlePendingRequests.Count;
            }
        }

        public void DebugPrintPending()
        {
            for (int i = 0; i < mPendingRequests.Count; ++i)
            {
                UnityEngine.Debug.Log("pending url=" + mPendingRequests[i].url);
            }
            for (int i = 0; i < mRequests.Count; ++i)
            {
                UnityEngine.Debug.Log("requests url=" + mRequests[i].url);
            }
            for (int i = 0; i < mBundleRequests.Count; ++i)
            {
                UnityEngine.Debug.Log("bundle requests url=" + mBundleRequests[i].url);
            }
            for (int i = 0; i < mBundlePendingRequests.Count; ++i)
            {
                UnityEngine.Debug.Log("bundle pending requests url=" + mBundlePendingRequests[i].url);
            }
        }

        /// <summary>
        /// Unloads the registered Resources assets and empties both caches; queued requests and
        /// descriptor packs are kept.
        /// </summary>
        public void ClearCache()
        {
            foreach (KeyValuePair<string, UnityEngine.Object> kvp in mResourceAssetCache)
            {
                UnityEngine.Resources.UnloadAsset(kvp.Value);
            }
            mResourceAssetCache.Clear();
            mAssetCacheQueue.Clear();
            mUrlToAssetCache.Clear();
        }

        /// <summary>
        /// Replaces the pending and WWW lists, the descriptor packs, the asset cache index and the
        /// manifest mapping with new empty ones, and clears URL merging.
        /// </summary>
        public void Reset()
        {
            mPendingRequests = new List<URLRequest>();
            mRequests = new List<URLRequest>();
            mPendingSearch.Clear();

            mDescriptorPacks = new Dictionary<string, BinaryDescriptorPack>();
            mUrlToAssetCache = new Dictionary<string, CacheObjectInfo>();
            mUrlToAssetBundleInfo = new Dictionary<string, AssetBundleInfo>();
        }

        public void ForceLoadBinaryDescriptors()
        {

        }

        public List<URLRequest> PendingRequests
        {
            get
            {
                return mPendingRequests;
            }
        }

        public List<URLRequest> Requests
        {
            get
            {
                return mRequests;
            }
        }

        /// <summary>
        /// Loads data/ plus the URL without its extension as a TextAsset and returns its bytes, or
        /// null when no such resource exists. For example, descriptors/ui/ui.bytes is looked up as
        /// data/descriptors/ui/ui.
        /// </summary>
        private byte[] LoadBinaryDataFromResources(string url)
        {
            string resourceName = mResourcePath + StripExtension(url);
            UnityEngine.Object obj = UnityEngine.Resources.Load(resourceName, typeof(UnityEngine.TextAsset));
            if (obj != null)
            {
                UnityEngine.TextAsset txAsset = obj as UnityEngine.TextAsset;
                if (txAsset != null)
                {
                    return txAsset.bytes;
                }
            }

            return null;
        }

        /// <summary>
        /// On low-memory devices in play mode, drops every pack not processed within the last 7
        /// seconds. Keys are collected first because a dictionary cannot be changed while it is
        /// enumerated. A dropped pack is read again on its next request.
        /// </summary>
        private void UpdateDescriptorPackCache()
        {
            if (mLoadBinaryDescriptors && Singleton<Gfx>.Inst.QualitySettings.IsLowMemoryDevice())
            {
                List<string> removeItems = new List<string>();
                foreach (var kvp in mDescriptorPacks)
                {
                    float timeDifference = TimeManager.GetTimeSeconds() - kvp.Value.LastAccessedTime;
                    if (timeDifference > 7.0f)
                    {
                        removeItems.Add(kvp.Key);
                    }
                }

                for (int count = 0; count < removeItems.Count; ++count)
                {
                    mDescriptorPacks.Remove(removeItems[count]);
                }
            }
        }

        /// <summary>
        /// Seeks the pack's shared stream to the URL's offset and reads a flag: true means a
        /// serialized Descr object follows, false means a byte array. The result goes to every
        /// callback of urlRequest. Returns false when the URL is not indexed or nothing could be
        /// read.
        /// </summary>
        private bool ProcessDescriptorPack(BinaryDescriptorPack pack, URLRequest urlRequest)
        {
            // Refreshed before the lookup, so even a miss keeps the pack alive for
            // UpdateDescriptorPackCache.
            pack.LastAccessedTime = TimeManager.GetTimeSeconds();

            string url = urlRequest.url;
            int startDataPos = 0;

            if (pack.DescriptorsUrlToDataPosition.TryGetValue(url, out startDataPos))
            {
                // The position must be set before each read because every earlier read through
                // this Reader moved the same stream.
                pack.MemStream.Position = startDataPos;

                Reader read = pack.Reader;

                if ( read != null )
                {
                    bool isDescriptor = read.SerializeBool ( false );

                    if (isDescriptor == true)
                    {
                        Descr child = (Descr)read.SerializeClass ( null );
                        if (child != null)
                        {
                            ProcessPendingCallbacks<Descr>(urlRequest, child);
                            return true;
                        }
                    }
                    else
                    {
                        byte[] childBytes = read.SerializeArrayOfBytes ( null );
                        if (childBytes != null)
                        {
                            ProcessPendingCallbacks<byte[]>(urlRequest, childBytes);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The pack name is the first path token, except under ui, where the second token is
        /// appended: ui/hud/x.json maps to ui_hud and units/tank.json maps to units. This needs
        /// urlPathTokens, which Load fills only for Text requests.
        /// </summary>
        private string GetPackName(URLRequest urlRequest)
        {
            string name = urlRequest.urlPathTokens[0];
            if (name == UI_DIR)
            {
                name = name + "_" + urlRequest.urlPathTokens[1];
            }

            return name;
        }

        /// <summary>
        /// Returns true when a pack load was started or the descriptor was delivered. A false
        /// return sends the request on to mRequests for WWW polling.
        /// </summary>
        private bool LoadDescriptor(URLRequest urlRequest)
        {
            bool didLoad = false;

            if ( mLoadBinaryDescriptors )
            {
                string name = GetPackName(urlRequest);

                BinaryDescriptorPack pack = null;
                if ( !mDescriptorPacks.TryGetValue( name, out pack ) )
                {
                    // Starts an asynchronous Load of the pack; OnDescriptorPackLoaded delivers the
                    // descriptor later, so this counts as loaded.
                    LoadDescriptorPack( name, urlRequest );
                    didLoad = true;
                }

                if ( pack != null )
                {
                    didLoad = ProcessDescriptorPack( pack, urlRequest );
                }
            }
            return didLoad;
        }

        /// <summary>
        /// Reads the magic number, then the version. Returns false, after an assertion, as soon as
        /// either one differs from its expected constant.
        /// </summary>
        private bool ReadPackHeader( BinaryReader br )
        {
            System.Int32 magicNum = br.ReadInt32 ();
            DebugUtils.Assert( magicNum == PACK_HEADER_MAGIC, "invalid descriptor data, please run jam!" );

            if (magicNum != PACK_HEADER_MAGIC)
            {
                return false;
            }

            System.Int32 version = br.ReadInt32();
            DebugUtils.Assert( version == PACK_VERSION_NUMBER, "invalid descriptor version, please run jam!" );
            if (version != PACK_VERSION_NUMBER)
            {
                return false;
            }

            return true;
        }

        public void RemoveDescriptorPack( string name )
        {
            if ( mDescriptorPacks != null )
            {
                mDescriptorPacks.Remove( name );
            }
        }

        /// <summary>
        /// Builds descriptors/&lt;name&gt;/&lt;name&gt;_&lt;platform&gt;.bytes. For units with
        /// platform apk_etc that gives descriptors/units/units_apk_etc.bytes; with no platform
        /// token it gives descriptors/units/units_.bytes.
        /// </summary>
        public string GetDescriptorPackUrl( string packName )
        {
            string platform = string.Empty;

            // The platform token is used only when loading over HTTP or when the config flag asks
            // to wait for a CDN path.
            if (mHttpRequests || Singleton<Game.Config>.Inst.WEBPLAYER_WAIT_FOR_CDN_PATH)
            {
                platform = GetPlatformToken();

            }
            string retUrl = "descriptors/" + packName + "/" + packName + "_" + platform + PACK_EXTENSION;
            return retUrl;
        }

        /// <summary>
        /// Any .bytes text is removed from the name before the URL is built. The pack name and the
        /// original request are passed on to the completion callback.
        /// </summary>
        private void LoadDescriptorPack(string filename, URLRequest urlRequest)
        {
            string packName = filename.Replace( PACK_EXTENSION, string.Empty );
            string url = GetDescriptorPackUrl( packName );
            Load(url, Call<object>.Make<string, URLRequest>(OnDescriptorPackLoaded, packName, urlRequest));
        }

        /// <summary>
        /// obj is the raw pack bytes. The cache is checked again because another request may have
        /// loaded the same pack while this download was in flight, and mDescriptorPacks.Add would
        /// throw on a duplicate name.
        /// </summary>
        private void OnDescriptorPackLoaded(object obj, string packName, URLRequest urlRequest)
        {
            if (obj != null)
            {
                BinaryDescriptorPack file = null;
                if ( !mDescriptorPacks.TryGetValue( packName, out file ) )
                {
                    byte[] bytes = obj as byte[];
                    file = SerializeDescriptorPack( bytes, packName );
                }

                if ( file != null )
                {
                    ProcessDescriptorPack( file, urlRequest );
                }
            }
        }

        /// <summary>
        /// Pack layout: int32 magic, int32 version and int32 entry count, then for each entry a
        /// length-prefixed string URL and an int32 offset, then the data section. The index is
        /// read, the remaining bytes are copied into Data, and the pack is stored under packName.
        /// Returns null when bytes is null.
        /// </summary>
        private BinaryDescriptorPack SerializeDescriptorPack( byte[] bytes, string packName )
        {
            if (bytes != null)
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        BinaryDescriptorPack pack = new BinaryDescriptorPack();
                        ReadPackHeader(br);
                        int numObjects = br.ReadInt32();

                        pack.DescriptorsUrlToDataPosition = new Dictionary<string, int>(numObjects);

                        for (int count = 0; count < numObjects; ++count)
                        {
                            string url = br.ReadString();
                            int dataPosition = br.ReadInt32();

                            // When a URL appears twice, the first offset is kept.
                            if (!pack.DescriptorsUrlToDataPosition.ContainsKey(url))
                            {
                                pack.DescriptorsUrlToDataPosition.Add(url, dataPosition);
                            }
                        }

                        // Everything after the index is the data section, and the offsets in the
                        // index point into this copy.
                        System.Int64 dataSizeRemaining = ms.Length - ms.Position;
                        pack.Data = new byte[dataSizeRemaining];
                        ms.Read(pack.Data, 0, (int)dataSizeRemaining);

                        pack.MemStream = new MemoryStream(pack.Data);
                        pack.Reader = new Reader(pack.MemStream);

                        // Add throws if packName is already present, so callers look the name up
                        // first.
                        mDescriptorPacks.Add(packName, pack);
                        return pack;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the flag that holds back other requests in UpdatePendingRequests, then queues the
        /// manifest bundle through the normal Load path.
        /// </summary>
        private void StartManifestDownload()
        {
            mManifestDownloaded = false;

            Load(BUNDLE_MANIFEST_FILE, Call<object>.Make(OnManifestDownloaded));
        }

        private void OnManifestDownloaded(object obj)
        {
            if (obj != null)
            {
                UnityEngine.AssetBundle bundle = (obj as UnityEngine.WWW).assetBundle;
                UnityEngine.Object[] objs = bundle.LoadAll();

                // read the manifest
                byte[] bytes = (objs[0] as UnityEngine.TextAsset).bytes;
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        while (ms.Position < ms.Length)
                        {
                            string bundleName = br.ReadString();
                            uint bundleCrc = br.ReadUInt32();
                            int numObjects = br.ReadInt32();

                            AssetBundleInfo info = new AssetBundleInfo();
                            info.url = bundleName;
                            info.crc = bundleCrc;
                            for (int count = 0; count < numObjects; ++count)
                            {
                                string name = br.ReadString().ToLower();
                                if (!mUrlToAssetBundleInfo.ContainsKey(name))
                                {
                                    mUrlToAssetBundleInfo.Add(name, info);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                log.Error("error loading manifest");
            }

            mManifestDownloaded = true;
        }

        /// <summary>
        /// Cuts at the last dot anywhere in the string: a/b.c.png gives a/b.c, and a URL with no
        /// dot is returned unchanged.
        /// </summary>
        private string StripExtension(string url)
        {
            string retVal = url;
            int dotPos = retVal.LastIndexOf('.');
            if (dotPos >= 0)
            {
                retVal = retVal.Substring(0, dotPos);
            }

            return retVal;
        }

        /// <summary>
        /// Adds obj under url unless that URL is already cached. Eviction follows insertion order:
        /// the 65th entry pushes out the oldest, whose URL is then removed from the index.
        /// lastCachedTime plays no part in eviction.
        /// </summary>
        private void AddToCache(string url, UnityEngine.Object obj)
        {
            if (MAX_ASSET_QUEUE_SIZE > 0 && !mUrlToAssetCache.ContainsKey(url))
            {
                CacheObjectInfo cacheInfo = new CacheObjectInfo();
                cacheInfo.obj = obj;
                cacheInfo.lastCachedTime = -1f;
                cacheInfo.url = url;

                mAssetCacheQueue.Enqueue(cacheInfo);

                if (mAssetCacheQueue.Count > MAX_ASSET_QUEUE_SIZE)
                {
                    // there's more items than we want to cache, dequeue the extras
                    CacheObjectInfo itemToRemove = mAssetCacheQueue.Dequeue();
                    mUrlToAssetCache.Remove(itemToRemove.url);
                }

                mUrlToAssetCache[url] = cacheInfo;
            }
        }

        /// <summary>
        /// Text and bundle requests are never served from the cache. Other requests are looked up
        /// by lowercased URL without extension, then with the data/ prefix; a hit calls the
        /// callback at once and stamps the entry's time.
        /// </summary>
        private bool LoadFromCache(URLRequest request, Call<object> callback)
        {
            if (request.resourceType != ResourceType.Text && request.resourceType != ResourceType.UnityAssetBundle)
            {
                string url = StripExtension(request.url).ToLower();
                CacheObjectInfo objInfo;

                if (mUrlToAssetCache.TryGetValue(url, out objInfo))
                {
                    objInfo.lastCachedTime = TimeManager.GetTimeSeconds();
                    callback.Process(objInfo.obj);
                    return true;
                }

                string urlResource = mResourcePath + url;
                if (mUrlToAssetCache.TryGetValue(urlResource, out objInfo))
                {
                    objInfo.lastCachedTime = TimeManager.GetTimeSeconds();
                    callback.Process(objInfo.obj);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Callback from the bundle WWW request. A null result marks the bundle NONE and removes
        /// its waiting requests from mPendingSearch, so a later Load creates a fresh request. On
        /// success, every waiting request is served from the downloaded bundle.
        /// </summary>
        public void OnBundleDownloaded(object www, URLRequest request, AssetBundleInfo bundleInfo)
        {
            if (www == null)
            {
                bundleInfo.status = AssetBundleDownloadStatus.NONE;
                foreach (URLRequest pending in bundleInfo.pendingRequests)
                {
                    mPendingSearch.Remove(pending.url);
                }
                bundleInfo.pendingRequests.Clear();
                return;
            }
            bundleInfo.status = AssetBundleDownloadStatus.DOWNLOADED;
            StartProcessingBundleRequests(bundleInfo, (UnityEngine.WWW)www);
        }

        /// <summary>
        /// Maps a resource type to the Unity type used for loading; Mesh maps to GameObject just as
        /// Prefab does, and any other type asserts and yields null.
        /// </summary>
        private System.Type ResourceTypeToSystemType(ResourceType resourceType)
        {
            switch (resourceType)
            {
                case ResourceType.Image:
                    return typeof(UnityEngine.Texture2D);
                case ResourceType.Prefab:
                    return typeof(UnityEngine.GameObject);
                case ResourceType.Mesh:
                    return typeof(UnityEngine.GameObject);
                case ResourceType.Audio:
                    return typeof(UnityEngine.AudioClip);
                case ResourceType.Material:
                    return typeof(UnityEngine.Material);
                case ResourceType.BinaryDescriptorPack:
                    return typeof(UnityEngine.TextAsset);
            }

            DebugUtils.Assert(false, "DataManager.ResourceTypeToSystemType - Unsupported resource type");
            return null;
        }

        /// <summary>
        /// Replaces a material's shader with the one Shader.Find returns for the same name and
        /// registers it in the graphics shader cache. Non-materials and unresolved names are left
        /// untouched.
        /// </summary>
        private void FixupMaterialShaders(UnityEngine.Object obj)
        {
            UnityEngine.Material tempMat = obj as UnityEngine.Material;
            if (tempMat != null)
            {
                string shaderName = tempMat.shader.name;
                UnityEngine.Shader shader = UnityEngine.Shader.Find(shaderName);
                if (shader != null)
                { 
                    Gfx.Inst.AddToShaderCache(shader);
                    tempMat.shader = shader; 
                }
            }
        }

        /// <summary>
        /// Unloads the bundle with Unload(false), which keeps objects already loaded from it, then
        /// disposes the WWW and nulls the caller's reference. The bundle is touched only when the
        /// download reported no error.
        /// </summary>
        private void CleanupWWW(ref UnityEngine.WWW www)
        {
            if (www != null)
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    UnityEngine.AssetBundle assetBundle = www.assetBundle;
                    if (assetBundle != null)
                    {
                        assetBundle.Unload(false);
                    }
                }
                www.Dispose();
                www = null;
            }
        }

        private URLRequest GetPendingRequest(string url)
        {
            URLRequest request = null;
            mPendingSearch.TryGetValue(url, out request);
            return request;
        }

        /// <summary>
        /// Appends the callback and registers request as the one that future Loads of the same URL
        /// will merge into.
        /// </summary>
        private void AddPendingCallback(URLRequest request, Call<object> callback)
        {
            request.pendingOnLoads.Add(callback);
            mPendingSearch[request.url] = request;
        }

        /// <summary>
        /// Invokes every queued callback with obj, then releases the URL so the next Load of it
        /// starts a new request.
        /// </summary>
        private void ProcessPendingCallbacks<T>(URLRequest request, T obj)
        {
            foreach (var callback in request.pendingOnLoads)
            {
                callback.Process(obj);
            }
            mPendingSearch.Remove(request.url);
        }

        /// <summary>
        /// Shader fixup runs before the callbacks, so receivers see the resolved shader.
        /// </summary>
        private void AssetBundleObjectLoaded(UnityEngine.Object obj, URLRequest request)
        {
            FixupMaterialShaders(obj);

            string url = StripExtension(request.url).ToLower();

            ProcessPendingCallbacks<UnityEngine.Object>(request, obj);

            if (mCacheBundleObjects)
            {
                AddToCache(url, obj);
            }
        }

        /// <summary>
        /// Sorts queued bundle requests by ascending priority (0 descriptors, 1 mips, 2 others),
        /// fills the active list up to eight, and polls each active request. A finished request
        /// frees its slot at once and the head of the queue takes it; because that request is
        /// appended at the end, it is polled in the same pass.
        /// </summary>
        private void UpdateBundlePendingRequests()
        {
            mBundlePendingRequests.Sort(( a, b ) =>
                                              {
                                                  if (a.priority < b.priority) return -1;
                                                  if (a.priority > b.priority) return 1;  
                                                  return 0;
                                              } );
            
            // Cap on concurrent bundle downloads.
            int maxAssetBundleRequests = 8;
            for (int count = 0; count < mBundlePendingRequests.Count && mBundleRequests.Count < maxAssetBundleRequests; ++count)
            {
                URLRequest request = mBundlePendingRequests[count];
                // count-- keeps the index on the element that slid into this slot after the
                // removal.
                mBundlePendingRequests.RemoveAt(count--);
                mBundleRequests.Add(request);
            }

            for (int count = 0; count < mBundleRequests.Count; ++count)
            {
                URLRequest request = mBundleRequests[count];
                if (LoadFromWWW(request))
                {
                    mBundleRequests.RemoveAt(count--);

                    // start loading the next bundle
                    if (mBundlePendingRequests.Count > 0)
                    {
                        URLRequest nextRequest = mBundlePendingRequests[0];
                        mBundlePendingRequests.RemoveAt(0);
                        mBundleRequests.Add(nextRequest);
                    }
                }
            }
        }

        /// <summary>
        /// Each waiting request asks the bundle for the asset named by its URL's file name without
        /// directory or extension, so units/tank.prefab loads tank. TextAssets deliver their bytes;
        /// other objects go through AssetBundleObjectLoaded. The waiting list is then cleared and
        /// the bundle is unloaded.
        /// </summary>
        private void StartProcessingBundleRequests(AssetBundleInfo bundleInfo, UnityEngine.WWW www)
        {
            for (int i = 0; i < bundleInfo.pendingRequests.Count; i++)
            {                
                URLRequest request = bundleInfo.pendingRequests[i];

                int lastSlashPos = request.url.LastIndexOf("/");
                string name = StripExtension(request.url.Substring(lastSlashPos + 1));

                UnityEngine.AssetBundle bundle = www.assetBundle;
                UnityEngine.Object obj = bundle.Load(name);
                if (obj != null)
                {
                    UnityEngine.TextAsset txAsset = obj as UnityEngine.TextAsset;
                    if (txAsset != null)
                    {
                        ProcessPendingCallbacks<byte[]>(request, txAsset.bytes);
                    }
                    else
                    {
                        AssetBundleObjectLoaded(obj, request);
                    }
                }
            }
            bundleInfo.pendingRequests.Clear();

            CleanupWWW(ref www);
        }

        private void AddPendingRequest(URLRequest request)
        {
            mPendingRequests.Add(request);
        }

        private void AddPendingBundleRequests(URLRequest request)
        {
            mBundlePendingRequests.Add(request);
        }

        private AssetBundleInfo GetBundleInfo(string url)
        {
            AssetBundleInfo bundleInfo;
            string urlLower = url.ToLower();
            string resourceUrl = mResourcePath + urlLower;

            if (mUrlToAssetBundleInfo.TryGetValue(urlLower, out bundleInfo) ||
                mUrlToAssetBundleInfo.TryGetValue(resourceUrl, out bundleInfo))
            {
                return bundleInfo;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the manifest lists the URL, after attaching the request to that
        /// bundle's waiting list. A download is started unless one is already running, so a bundle
        /// in NONE or DOWNLOADED state is fetched again.
        /// </summary>
        private bool LoadBundle(URLRequest request)
        {
            AssetBundleInfo bundleInfo = GetBundleInfo(request.url);
            if (bundleInfo != null)
            {
                // Set from the newest request: an audio request clears it and any other request
                // sets it.
                bundleInfo.keepInCache = request.resourceType != ResourceType.Audio;
                bundleInfo.pendingRequests.Add(request);

                if (bundleInfo.status != AssetBundleDownloadStatus.DOWNLOAD_STARTED)
                {
                    bundleInfo.status = AssetBundleDownloadStatus.DOWNLOAD_STARTED;

                    // The request that starts the download carries the bundle CRC, which
                    // LoadFromWWW uses as version and checksum.
                    request.crc = bundleInfo.crc;
                    InternalLoadBundle<URLRequest, AssetBundleInfo>(bundleInfo.url, bundleInfo.crc, OnBundleDownloaded, request, bundleInfo);
                }
                return true;
            }
            return false;
        }

        private bool LoadFromCacheOrPending(URLRequest request)
        {
            return false;
        }

        /// <summary>
        /// Strips the extension; a URL whose only dot is at index 0, or that has no dot, returns
        /// null. It then tries Resources with data/name, then name, then data/data/name, then name
        /// again. On success the callbacks receive the object, and URLs of types other than
        /// GameObject or Component are recorded so AddResourceToCache and ClearCache may later
        /// unload them.
        /// </summary>
        private UnityEngine.Object LoadResourceFile<T>(URLRequest request) where T : UnityEngine.Object
        {
            int dotLocation = request.url.LastIndexOf(".");
            if (dotLocation > 0)
            {
                string name = request.url.Substring(0, dotLocation);
                string path = mResourcePath + name;

                UnityEngine.Object obj = null;
                try
                {
                    if (obj == null)
                    {
                        obj = UnityEngine.Resources.Load(path, typeof(T));
                        if (obj == null)
                        {
                            obj = UnityEngine.Resources.Load(name, typeof(T));
                        }

                        if (obj == null)
                        {
                            path = mResourcePath + path;
                            obj = UnityEngine.Resources.Load(path, typeof(T));
                            if (obj == null)
                            {
                                obj = UnityEngine.Resources.Load(name, typeof(T));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A load exception is reported remotely and treated as not found, so the
                    // request falls through to mRequests.
                    log.Remote( "CRITICAL.DataManager.LoadResourceFile", "Failed loading resource. ResourceName: ", path, ", Name: ", name, ". Exception: ", e );
                    obj = null;
                }

                if (obj != null)
                {
                    T unityObj = obj as T;
                    if (unityObj != null)
                    {
                        ProcessPendingCallbacks<T>(request, unityObj);

                        if ( typeof( T ) != typeof( UnityEngine.GameObject ) && 
                             typeof( T ) != typeof( UnityEngine.Component ) )
                        {
                            mResourceAssetUrls [ request.url ] = true;
                        }

                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves queued requests along. Outside play mode, all of them go to mRequests for file
        /// reads; in HTTP mode, non-manifest requests wait until the manifest has arrived. A
        /// non-bundle request is then routed to its bundle if the manifest names one, otherwise
        /// loaded from Resources by type, and anything still not loaded is appended to mRequests.
        /// </summary>
        private void UpdatePendingRequests()
        {
            for ( int count = 0; count < mPendingRequests.Count && count < MAX_REQUESTS; ++count )
            {
                URLRequest request = mPendingRequests[count];

                if ( UnityEngine.Application.isPlaying == false )
                {
                    mPendingRequests.RemoveAt( count-- );
                    mRequests.Add( request );
                    continue;
                }

                if (mHttpRequests && !mManifestDownloaded && !request.isManifest)
                {
                    // continue without removal leaves the request queued for a later Update.
                    continue;
                }

                // Removal comes before routing; count-- keeps the loop on the element that moved
                // into this index.
                mPendingRequests.RemoveAt( count-- );

                bool isBundle = request.resourceType == ResourceType.UnityAssetBundle;

                if ( !isBundle && LoadBundle( request ) )
                {
                    continue;
                }

                // Bundle files over HTTP skip Resources entirely and go straight to WWW polling.
                bool resourceHttpWebPlayerZero = mHttpRequests && isBundle;

                bool loaded = false;

                if ( !resourceHttpWebPlayerZero )
                {
                    if (request.resourceType == ResourceType.Image)
                    {
                        loaded = LoadResourceFile<UnityEngine.Texture2D>(request) != null;
                    }
                    else if ( request.resourceType == ResourceType.Prefab ||
                              request.resourceType == ResourceType.Mesh )
                    {
                        loaded = LoadResourceFile<UnityEngine.GameObject>(request) != null;
                    }
                    else if (request.resourceType == ResourceType.Audio)
                    {
                        // Audio loaded from Resources also enters the FIFO asset cache, keyed by
                        // its lowercased, extension-free URL.
                        UnityEngine.Object obj = LoadResourceFile<UnityEngine.AudioClip>(request);
                        loaded = obj != null;
                        if (loaded)
                        {
                            string url = StripExtension(request.url).ToLower();
                            AddToCache(url, obj);
                        }
                    }
                    else if (request.resourceType == ResourceType.Material)
                    {
                        loaded = LoadResourceFile<UnityEngine.Material>(request) != null;
                    }
                    else if (request.resourceType == ResourceType.Text)
                    {
                        loaded = LoadDescriptor(request);
                    }
                    else if ( request.resourceType == ResourceType.BinaryDescriptorPack )
                    {
                        byte[] bytes = LoadBinaryDataFromResources(request.url);
                        if (bytes != null)
                        {
                            ProcessPendingCallbacks<byte[]>(request, bytes);
                            loaded = true;
                        }
                    }
                }

                if (!loaded)
                {
                    mRequests.Add(request);
                }
            }
        }

        public void ClearUnusedCache()
        {
         
        }

        /// <summary>
        /// URLs unknown to the manifest count as present. Bundle-backed URLs are checked in Unity's
        /// cache using the same path and CRC version that LoadFromWWW uses.
        /// </summary>
        public bool IsFileOnDisk(string url)
        {
            AssetBundleInfo bundleInfo = GetBundleInfo(url);
            if (bundleInfo != null)
            {
                string path = mBasePathBundle + bundleInfo.url.Replace("/", "_");
                return UnityEngine.Caching.IsVersionCached(path, (int)bundleInfo.crc);
            }

            return true;
        }


        /// <summary>
        /// Returns true when the request is finished, whether it succeeded or not, and may be
        /// removed from its list. In HTTP mode a bundle request gets its WWW on the first call: the
        /// manifest is fetched directly, and other bundles go through LoadFromCacheOrDownload with
        /// the CRC as both version and checksum. A request that has no WWW returns false and stays
        /// queued.
        /// </summary>
        private bool LoadFromWWW(URLRequest request)
        {
            UnityEngine.WWW www = request.www;
            if ( (mHttpRequests ) && 
                 (request.resourceType == ResourceType.UnityAssetBundle) && (www == null) )
            {
                // Slashes become underscores, so units/tank.unity3d is requested as the bundle
                // base path followed by units_tank.unity3d.
                string u = request.url.Replace("/", "_");

                if (request.isManifest)
                {
                    www = new UnityEngine.WWW(mBasePathBundle + u);
                }
                else
                {
                    www = UnityEngine.WWW.LoadFromCacheOrDownload(mBasePathBundle + u, (int)request.crc, request.crc);
                }

                request.www = www;
            }

            if (www != null && www.isDone)
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    if (www.assetBundle != null)
                    {
                        ProcessPendingCallbacks<UnityEngine.WWW>(request, www);
                    }
                    else
                    {
                        // When the result holds no bundle, the WWW is released without running the
                        // callbacks.
                        CleanupWWW(ref request.www);
                    }

                    return true;
                }
                else
                {
                    // Post-decrement: with numErrorRetryRemaining at 2 the request retries twice
                    // (the values 2 and 1 pass the test) and fails on the third error. Clearing
                    // request.www makes the next poll create a fresh download.
                    if (request.numErrorRetryRemaining-- > 0)
                    {
                        OnWarning(request);
                        CleanupWWW(ref request.www);
                        return false;
                    }

                    OnError(request);
                    // Callbacks receive null, so OnBundleDownloaded resets the bundle and releases
                    // its waiting requests.
                    ProcessPendingCallbacks<object>(request, null);
                    CleanupWWW(ref request.www);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// In play mode, each request is polled through LoadFromWWW and dropped once it finishes.
        /// Outside play mode, every request is handled synchronously in this call: images get a
        /// blank 4x4 texture, and other types are read from the base path on disk and delivered as
        /// bytes.
        /// </summary>
        private void UpdateRequests()
        {
            for (int count = 0; count < mRequests.Count; ++count)
            {
                URLRequest request = mRequests[count];

                if ( UnityEngine.Application.isPlaying)
                {
                    if (LoadFromWWW( request ) == true)
                    {
                        mRequests.RemoveAt(count--);
                    }
                }
                else
                {
                    mRequests.RemoveAt(count--);

                    if ( !UnityEngine.Application.isPlaying && 
                        request.resourceType == ResourceType.Image )
                    {
                        UnityEngine.Texture2D texture = new UnityEngine.Texture2D(4, 4);
                        ProcessPendingCallbacks<UnityEngine.Texture2D>(request, texture);
                    }
                    else
                    {
                        byte[] fileData = null;

                        // The URL is appended to the base path with no separator, so the base path
                        // must end with one.
                        fileData = File.ReadAllBytes(mBasePath + request.url);
                        if (fileData != null)
                        {
                            if (request.resourceType != ResourceType.Image )
                            {
                                ProcessPendingCallbacks<byte[]>(request, fileData);
                            }
                            else
                            {
                                UnityEngine.Texture2D texture = new UnityEngine.Texture2D(4, 4);
                                texture.LoadImage(fileData);
                                ProcessPendingCallbacks<UnityEngine.Texture2D>(request, texture);
                            }
                        }
                        else
                        {
                            if (!UnityEngine.Application.isPlaying)
                            {
                                throw new Exception("Error: Unable to load:" + request.url);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Reads the message from request.www unless an override is given, so without an override
        /// www must be set.
        /// </summary>
        private void OnError(URLRequest request, string errorOverride = null)
        {
            log.Error("Error Loading [", request.url, "] ErrorMessage:", errorOverride == null ? request.www.error : errorOverride);
        }

        private void OnWarning(URLRequest request, string errorOverride = null)
        {
            log.Warn("Unable to load [", request.url, "], retrying. ErrorMessage:", errorOverride == null ? request.www.error : errorOverride);
        }

        /// <summary>
        /// Per-frame driver. This order lets requests that UpdatePendingRequests moves to mRequests
        /// be polled in the same frame, and bundle downloads it queues are started at the end.
        /// </summary>
        public void Update()
        {
            UpdatePendingRequests();
            UpdateRequests();
            UpdateBundlePendingRequests();
            UpdateDescriptorPackCache();
		}

        /// <summary>
        /// Logs the count and URLs of the pending and WWW lists only; the bundle queues are not
        /// included.
        /// </summary>
        public void LogPendingRequests()
        {
            List<URLRequest> pendingRequests = PendingRequests;
            List<URLRequest> httpRequests = Requests;

            log.Info("DataManager pending requests: ", (httpRequests.Count + pendingRequests.Count));
            foreach (URLRequest request in httpRequests)
            {
                log.Info("url:", request.url);
            }

            foreach (URLRequest request in pendingRequests)
            {
                log.Info("url:", request.url);
            }
        }

        /// <summary>
        /// Queues a bundle download or, if a request for url is already pending, adds onLoad to it.
        /// Priority comes from the URL: one containing descriptors gets 0, one containing mips gets
        /// 1, any other gets 2, and lower values start first.
        /// </summary>
        private void InternalLoadBundle(string url, uint crc, Call<object> onLoad)
        {
            URLRequest request = new URLRequest();
            request.url = url;
            request.resourceType = ResourceType.UnityAssetBundle;

            URLRequest existingRequest = GetPendingRequest(url);
            if (existingRequest != null)
            {
                AddPendingCallback(existingRequest, onLoad);
            }
            else
            {
                request.www = null;
                request.isManifest = url == BUNDLE_MANIFEST_FILE ;
                request.crc = crc;
                if ( url.Contains( PRIORITY_SORT_KEY_DESCRIPTORS ) )
                {
                    request.priority = 0;
                }
                else if ( url.Contains( PRIORITY_SORT_KEY_MIP ) )
                {
                    request.priority = 1;
                }
                else
                {
                    request.priority = 2;
                }

                AddPendingCallback(request, onLoad);

                AddPendingBundleRequests(request);
            }
        }

        /// <summary>
        /// Classifies by lowercased extension: .PNG gives Image, .json gives Text and .fbx gives
        /// Mesh; unlisted extensions give None.
        /// </summary>
        private ResourceType GetResourceType(string url)
        {
            string fileExt = Path.GetExtension(url).ToLower();
            switch (fileExt)
            {
                case ".png":
                case ".tga":
                case ".gif":
                    return ResourceType.Image;
                case ".txt":
                case ".json":
                    return ResourceType.Text;
                case ".prefab":
                    return ResourceType.Prefab;
                case ".bytes":
                    return ResourceType.BinaryDescriptorPack;
                case ".unity3d":
                    return ResourceType.UnityAssetBundle;
                case ".wav":
                    return ResourceType.Audio;
                case ".fbx":
                    return ResourceType.Mesh;
                case ".mat":
                    return ResourceType.Material;
            }

            return ResourceType.None;
        }

        /// <summary>
        /// Entry point for all loads. The URL is first replaced by any override, then it is served
        /// from the asset cache, merged into an existing pending request, or registered as a new
        /// request for Update to process. Text URLs whose first path segment is platformoverrides
        /// are instead loaded synchronously from a descriptor pack in Resources.
        /// </summary>
        public void Load(string url, Call<object> onLoad)
        {
            if (mDataOverrides != null && mDataOverrides.ContainsKey(url))
            {
                log.Info("Dialog Override: ", url, " -> ", mDataOverrides[url]);
                url = mDataOverrides[url];
            }

            URLRequest urlRequest = new URLRequest();
            urlRequest.url = url;
            urlRequest.resourceType = GetResourceType(url);

            if (LoadFromCache(urlRequest, onLoad))
            {
                return;
            }

            URLRequest existingRequest = GetPendingRequest(url);
            if (existingRequest != null)
            {
                AddPendingCallback(existingRequest, onLoad);
            }
            else
            {
                urlRequest.www = null;
                urlRequest.url = url;
                urlRequest.isManifest = url == BUNDLE_MANIFEST_FILE;

                if (urlRequest.resourceType == ResourceType.Text)
                {
                    // Backslashes are normalized so GetPackName sees the same tokens whatever
                    // separator is used; ui\hud\a.json splits into ui, hud and a.json.
                    urlRequest.urlPathTokens = url.Replace("\\", "/").Split('/');
                    if (urlRequest.urlPathTokens[0] == "platformoverrides")
                    {
                        LoadDescriptorImmediately(urlRequest, onLoad);
                        return;
                    }
                }

                AddPendingCallback(urlRequest, onLoad);
                AddPendingRequest(urlRequest);
            }
        }

        /// <summary>
        /// These overloads pack the delegate and its bound arguments into a Call&lt;object&gt; and
        /// forward it to the core InternalLoadBundle.
        /// </summary>
        private void InternalLoadBundle(string url, uint crc, Delegate<object> onLoad)
        {
            InternalLoadBundle(url, crc, Call<object>.Make(onLoad));
        }

        private void InternalLoadBundle<B>(string url, uint crc, Delegate<object, B> onLoad, B b)
        {
            InternalLoadBundle(url, crc, Call<object>.Make<B>(onLoad, b));
        }

        private void InternalLoadBundle<B, C>(string url , uint crc , Delegate<object , B , C> onLoad, B b , C c) 
        {
            InternalLoadBundle(url, crc, Call<object>.Make<B, C>(onLoad, b, c));
        }

        private void InternalLoadBundle<B, C, D>(string url , uint crc , Delegate<object , B , C , D> onLoad, B b , C c , D d) 
        {
            InternalLoadBundle(url, crc, Call<object>.Make<B, C, D>(onLoad, b, c, d));
        }

        /// <summary>
        /// These overloads pack the delegate and up to four bound arguments into a
        /// Call&lt;object&gt; for the core Load.
        /// </summary>
        public void Load(string url, Delegate<object> onLoad)
        {
            Load(url, Call<object>.Make(onLoad));
        }

        public void Load<B>(string url, Delegate<object, B> onLoad, B b)
        {
            Load(url, Call<object>.Make<B>(onLoad, b));
        }

        public void Load<B, C>(string url, Delegate<object, B, C> onLoad, B b, C c)
        {
            Load(url, Call<object>.Make<B, C>(onLoad, b, c));
        }

        public void Load<B, C, D>(string url, Delegate<object, B, C, D> onLoad, B b, C c, D d)
        {
            Load(url, Call<object>.Make<B, C, D>(onLoad, b, c, d));
        }

        public void Load<B, C, D, E>(string url, Delegate<object, B, C, D, E> onLoad, B b, C c, D d, E e)
        {
            Load(url, Call<object>.Make<B, C, D, E>(onLoad, b, c, d, e));
        }

        /// <summary>
        /// Picks the desktop mouse markup or the touch markup for the module-rotation hint, based
        /// on the current device type.
        /// </summary>
        public void InitDeviceSpecificStrings()
        {
            if( GfxQualitySettings.Inst.CurrentDevice == GfxQualitySettings.DeviceType.Desktop )
            {
                Context.Root["dialog.inputtext.module_rotate"] = "[/s.input_mouse_rotate_module]";
            }
            else
            {
                Context.Root["dialog.inputtext.module_rotate"] = "[/s.input_touch_rotate_module]";
            }
        }

        /// <summary>
        /// Shared by every asset name the manifest lists for one bundle, so one download serves all
        /// requests waiting on that bundle.
        /// </summary>
        public class AssetBundleInfo
        {
            public string url;
            public AssetBundleDownloadStatus status;
            public bool keepInCache;
            public uint crc;
            public UnityEngine.WWW www;
            /// <summary>
            /// Requests waiting for this bundle; cleared after the bundle is processed or its
            /// download fails.
            /// </summary>
            public List<URLRequest> pendingRequests;

            public AssetBundleInfo()
            {
                keepInCache = true;
                status = AssetBundleDownloadStatus.NONE;
                pendingRequests = new List<URLRequest>();
            }
        }

        /// <summary>
        /// Entry of the FIFO asset cache; lastCachedTime is updated on each cache hit.
        /// </summary>
        public class CacheObjectInfo
        {
            public float lastCachedTime;
            public UnityEngine.Object obj;
            public string url;
        }

        /// <summary>
        /// NONE or DOWNLOADED lets LoadBundle start a download; DOWNLOAD_STARTED makes it only
        /// queue the request.
        /// </summary>
        public enum AssetBundleDownloadStatus
        {
            NONE,
            DOWNLOAD_STARTED,
            DOWNLOADED,
        }
    }
}
