/*
 * Loads descriptors by URL, caches them and hands each one to every callback that asked for it.
 * Load and LoadChild open one Pending entry per URL, collect the callbacks and ask the data
 * manager for the asset. OnAssetLoad turns the returned data into a Descr: it may already be one,
 * or it may be a texture, or it may be JSON/text bytes whose "Class" property picks a registered
 * creator. It then calls the descriptor's AfterLoad, which may start child loads counted against
 * that URL. When a URL has no outstanding children, its WhenReady call is queued, and Update runs
 * the queue, which moves the descriptor into the cache and fires its callbacks. Init must register
 * the class names before any text descriptor is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Descriptor.Detail;
using Lib.Engine.Audio.AudioData;
using Lib.Engine.Entity;
using Newtonsoft.Json;
using Lib.Engine.Descriptor.UI;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
    public class DescrManager : Singleton<DescrManager>
    {
        /// <summary>
        /// Per-URL load state. It holds the descriptor once built and the number of child loads
        /// still outstanding. It also holds the call queued when both are done, the URLs of extra
        /// parents waiting on it, and the callbacks to run with the result.
        /// </summary>
        private class Pending : TaldevexObject
        {
            public Descr        Descr;
            /// <summary>
            /// Incremented by LoadChild for each uncached child and decremented as each finishes;
            /// the entry is queued only at zero.
            /// </summary>
            public int          Children;
            /// <summary>
            /// Set by Load or LoadChild when the fetch starts; AddToReady moves it into the ready
            /// queue and clears it, so it is queued at most once.
            /// </summary>
            public Call         WhenReady;
            /// <summary>
            /// Only parents that attached to an already pending child are listed here; the parent
            /// that started the child's load is decremented through OnChildReady instead.
            /// </summary>
            public List<string> Parents = new List<string>();

            private List<Call<Descr>>   mCalls = new List<Call<Descr>>();
            public void Add(Call<Descr> c) {
                mCalls.Add(c);
            }
            /// <summary>
            /// Runs every collected callback with the finished descriptor, in the order they were
            /// added.
            /// </summary>
            public void Process() {
                mCalls.ForEach(
                    x =>
                    {
                        if (DescrManager.DEBUG_VERBOSE) {
                        }

                        x.Process(Descr);
                    }
                );
            }
        }
        
        /// <summary>
        /// Completion calls waiting for the next Update; they are deferred rather than run inside
        /// the load callbacks.
        /// </summary>
        List<Call>                  mReady      = new List<Call>();
        /// <summary>
        /// Entries exist from the first request until OnReady moves the descriptor into mCache, so
        /// a URL is never in both at once.
        /// </summary>
        Dictionary<string, Pending> mPending    = new Dictionary<string, Pending>();
        Dictionary<string, Descr>   mCache      = new Dictionary<string, Descr>();
        
        /// <summary>
        /// Maps the "Class" name found in a text descriptor to the creator that builds it; it is
        /// filled by Init and Register.
        /// </summary>
        Dictionary<string, Creator> mTypes      = new Dictionary<string, Creator>();

        private static Logger log = Log.GetLoggerForClass(typeof (DescrManager));
        static bool DEBUG = false;
        static bool DEBUG_VERBOSE = false;
        
        public DescrManager()
        {

        }

        /// <summary>
        /// Several names share one type; for example "Layer" and "LayerGfx" both build an
        /// InterfaceDescr. The name only selects the creator.
        /// </summary>
        public virtual void Init()
        {
            Register<Game.Descriptor.PlanetMeshesDescr>("PlanetMeshes");
            Register<BackgroundSystemDescr>("BackgroundSystem");
            Register<BackgroundMeshDescr>("BackgroundMesh");
            Register<DynamicMeshDescr>("DynamicMesh");
            Register<FontDescr>("Font");
            Register<BitmapDescr>("Bitmap");
            Register<FrameBitmapDescr>("FrameBitmap");
            Register<ContainerDescr>("Container");
            Register<AtlasDescr>("Atlas");
            Register<ShapeDescr>("Shape");

            Register<EntityDescr>("Entity");
            Register<InterfaceDescr>("Interface");
            Register<Game.Descriptor.BuildingDescr>("Building");

            Register<VisualDescr>("Visual");
            Register<TextVisualDescr>("TextVisual");
            Register<InterfaceDescr>("Layer");
            Register<InterfaceDescr>("LayerGfx");

            //
            // Fx
            //
            Register<FxList>("FxList");
            Register<FxObjectDescr>("FxObjectDescr");
            Register<FxObjectDescr>("FxLensFlareDescr");
            Register<FxObjectEventDescrFxObject>("fxobject");
            Register<FxObjectEventDescrSprite>("sprite");
            Register<FxObjectEventDescrCameraShake>("camerashake");
            Register<FxObjectEventDescrTimeAdjust>("timeadjust");
            Register<FxObjectEventDescrTrail>("trail");
            Register<FxObjectEventDescrSwarm>("swarm");
            
            //
            // UI
            //
            Register<TextDescr>("Text");
            Register<FSMDescr>("Fsm");
            Register<GroupDescr>("SimpleGroup");
            Register<ScrollBarDescr>("ScrollBar");
            Register<ScrollerDescr>("Scroller");
            Register<ScrollerDescr>("DynamicScroller");
            Register<SliderBarDescr>("SliderBar");
            Register<TextDescr>("Button");
            Register<SwitchDescr>("Switch");
            Register<DialogDescr>("Dialog");
            Register<HyperlinkTextDescr>("HyperlinkedText");
            Register<EditBoxDescr>("EditBox");
            Register<TaggedTextList>("TaggedTextList");

            //
            // System
            //
            Register<VisualDescr>("Progress");
            Register<VisualDescr>("MessageBox");

            //
            // Visual
            //
            Register<VisualDescr>("ShipComponent");
            Register<VisualDescr>("ModuleComponent");
            Register<VisualDescr>("BonusNodeContextMenu");
            Register<VisualDescr>("BuildingContextMenu");

            //
            // Audio
            //
            Register<AudioBanksDescr>("AudioBanks");
            Register<AudioCategoriesDescr>("AudioCategories");
            Register<AudioPoolsDescr>("AudioPools");
            Register<AudioLookupsDescr>("AudioLookups");
            Register<AudioEventsDescr>("AudioEvents");
        }

        public void Register<T>(string name) where T: Descr
        {
            // Registering a name again replaces the earlier creator rather than adding a second
            // one.
            mTypes[name] = Creator<T>.Inst;
        }

        /// <summary>
        /// These overloads only wrap the delegate and its extra arguments into a Call&lt;Descr&gt;;
        /// the extra arguments are passed back to onLoad with the descriptor.
        /// </summary>
        public void Load(string url, Lib.Core.Process.Delegate<Descr> onLoad) {
            Load(url, Call<Descr>.Make(onLoad));
        }
        public void Load<B>(string url, Lib.Core.Process.Delegate<Descr,B> onLoad, B b) {
            Load(url, Call<Descr>.Make<B>(onLoad,b));
        }
        public void Load<B,C>(string url, Lib.Core.Process.Delegate<Descr,B,C> onLoad, B b, C c) {
            Load(url, Call<Descr>.Make<B,C>(onLoad,b,c));
        }
        public void Load<B,C,D>(string url, Lib.Core.Process.Delegate<Descr,B,C,D> onLoad, B b, C c, D d) {
            Load(url, Call<Descr>.Make<B,C,D>(onLoad,b,c,d));
        }

        /// <summary>
        /// LoadChild overloads wrap the delegate the same way; parentUrl must be a URL that is
        /// still pending.
        /// </summary>
        public void LoadChild(string parentUrl, string url, Lib.Core.Process.Delegate<Descr> onLoad){
            LoadChild(parentUrl, url, Call<Descr>.Make(onLoad));
        }
        public void LoadChild<B>(string parentUrl, string url, Lib.Core.Process.Delegate<Descr,B> onLoad, B b){
            LoadChild(parentUrl, url, Call<Descr>.Make<B>(onLoad,b));
        }
        public void LoadChild<B,C>(string parentUrl, string url, Lib.Core.Process.Delegate<Descr,B,C> onLoad, B b, C c){
            LoadChild(parentUrl, url, Call<Descr>.Make<B,C>(onLoad,b,c));
        }
        public void LoadChild<B,C,D>(string parentUrl, string url, Lib.Core.Process.Delegate<Descr,B,C,D> onLoad, B b, C c, D d){
            LoadChild(parentUrl, url, Call<Descr>.Make<B,C,D>(onLoad,b,c,d));
        }

        /// <summary>
        /// A cached URL gets its callback at once; a pending URL just gains another callback. Only
        /// the first request creates the entry and starts the fetch.
        /// </summary>
        public void Load(string url, Call<Descr> onLoad)
        {
            DebugUtils.Assert(url != null, "Requested to load a null URL");

            if (DEBUG_VERBOSE) { }

            if(CachedOrPending(url, onLoad)){
                return;
            }

            // IsPending has just created this entry with no WhenReady, so the assert checks that
            // nothing else started this URL.
            DebugUtils.Assert(mPending[url].WhenReady == null, "WhenReady should be null");
            mPending[url].WhenReady = Call.Make<string>(OnReady, url);
            Singleton<Lib.Core.Data.DataManager>.Inst.Load<string>(
                url, 
                OnAssetLoad,
                url
            );
        }

        /// <summary>
        /// If the child is cached, the callback runs immediately and the parent's count is
        /// untouched. Otherwise the parent count rises, so the parent waits for this child.
        /// </summary>
        public void LoadChild(string parentUrl, string url, Call<Descr> onLoad)
        {
            if(DEBUG_VERBOSE){
            }

            if(IsCached(url, onLoad)){
                return;
            }

            // The parent must still be in mPending; the indexer throws KeyNotFoundException
            // otherwise, for example if the parent had already finished.
            Pending p = mPending[parentUrl];
            p.Children++;

            // An in-flight child records this parent so that its OnReady decrements this parent
            // too.
            if(IsPending(url, onLoad)){
                mPending[url].Parents.Add(parentUrl);
                return;
            }
            
            // A newly started child reports to the parent that started it through OnChildReady.
            mPending[url].WhenReady = Call.Make<string,string>(OnChildReady, url, parentUrl);
                        
            Singleton<Lib.Core.Data.DataManager>.Inst.Load<string>(
                url, 
                OnAssetLoad,
                url
            );
        }

        /// <summary>
        /// Builds a descriptor straight from an already positioned JSON reader and delivers it
        /// synchronously, with no caching or pending entry.
        /// </summary>
        public void LoadChild(
            string klass, JsonReader jr, JsonSerializer js,
            Call<Descr> onLoad)
        {
            CreateAsset(klass, jr, js, onLoad);
        }

        /// <summary>
        /// Swapping the list before processing means that calls queued while processing run on the
        /// next Update, not in this loop.
        /// </summary>
        public void Update()
        {
            if( mReady.Count == 0 ){
                return;
            }

            // Process events in groups; we may see new events come through while processing
            List<Call> temp = mReady;
            mReady = new List<Call>();
            for( int i = 0; i < temp.Count; i++ ){ 
                temp[i].Process();
            }
        }

        /// <summary>
        /// Returns null for URLs that are still pending as well as for ones never requested.
        /// </summary>
        public Descr GetDescriptorIfLoaded(string url)
        {
            Descr descriptor = null;
            mCache.TryGetValue(url, out descriptor);
            return descriptor;
        }

        /// <summary>
        /// Returns true when the callback has already been served or queued. On false, IsPending
        /// has created a fresh entry and the caller must start the load.
        /// </summary>
        bool CachedOrPending(string url, Call<Descr> onLoad) {
            if(IsCached(url, onLoad)){
                return true;
            }
            return IsPending(url, onLoad);
        }

        bool IsCached(string url, Call<Descr> onLoad)
        {
            if(mCache.ContainsKey(url)){
                if(DEBUG_VERBOSE){
                }
                onLoad.Process(mCache[url]);
                return true;    
            }
            return false;
        }

        bool IsPending(string url, Call<Descr> onLoad)
        {
            if(mPending.ContainsKey(url)){
                if(DEBUG_VERBOSE){
                } 
                mPending[url].Add(onLoad);
                return true;
            }

            // Create a pending entry for the new url. 
            Pending p = new Pending();
            p.Add(onLoad);
            mPending[url] = p;
            return false;
        }
        
        /// <summary>
        /// The descriptor is cached before the callbacks run, so a callback that loads the same URL
        /// again is served from the cache.
        /// </summary>
        void OnReady(string url) {
            if ( DEBUG ) { }
            Pending p = mPending[url];
            mPending.Remove(url);
            mCache[url] = p.Descr;

            // notify the parents that you're ready.
            foreach(string parentUrl in p.Parents){
                Pending parent = mPending[parentUrl];
                if(parent != null){
                    OnDecrement(parentUrl);
                }
            }

            p.Process();
        }

        // A child load has completed. Decrement the parent counter and 
        // Fire off OnReady for the child if we are finished.
        void OnChildReady(string url, string parentUrl){
            OnReady(url);
            OnDecrement(parentUrl);
        }

        void OnDecrement(string parentUrl){
            Pending p = mPending[parentUrl];
            p.Children--;
            if(DEBUG_VERBOSE){
            }

            // The count must never go below zero, since each decrement pairs with one increment in
            // LoadChild.
            DebugUtils.Assert(p.Children >= 0);
            if(p.Children == 0){
                AddToReady(p, parentUrl);
            }
        }

        void OnDecrement(string parentUrl, Call next){
            next.Process();
            OnDecrement(parentUrl);
        }

        void AddToReady(Pending p, string url) {
            if(DEBUG_VERBOSE){
            }
            mReady.Add(p.WhenReady);
            p.WhenReady = null;
        }

        void ProcessReady(Pending p) {
            Call call = p.WhenReady;
            p.WhenReady = null;
            call.Process();
        }

        /// <summary>
        /// AfterLoad runs before the child count is checked, so any LoadChild it issues against
        /// this URL raises the count first. For example, a font whose texture is not cached ends
        /// with Children 1 and waits for it.
        /// </summary>
        void OnDescrLoad(Descr d, string url)
        {
            if(DEBUG_VERBOSE){
            }
            Pending p = mPending[url];
            p.Descr = d;
			
			// if they also provide an AfterLoad, callback to it
			d.AfterLoad(url);
			
            if(p.Children == 0){
                AddToReady(p, url);
            } else if(DEBUG_VERBOSE){
                
            }

        }

				
        /// <summary>
        /// Already built descriptors and textures are handled first. After that, the text after the
        /// last '.' picks the path: "menu/main.json" gives "json". Data of any other kind or
        /// extension causes no action here.
        /// </summary>
        void OnAssetLoad(object data, string url)
        {
            Descr asDescr = data as Descr;
            if(asDescr != null)
            {
                OnDescrLoad(asDescr, url);
                return;
            }

            Texture2D tex = data as Texture2D;
            if(tex != null) 
            {
                OnBmpAssetLoad(tex, url);
                return;
            }

            string ext = url.Substring(url.LastIndexOf('.') + 1);
            switch (ext) 
            {
                case "json":
                case "txt":
                    OnTxtAssetLoad((byte[])data, url);
                    return;
                default:
                    break;
            }
        }

        /// <summary>
        /// The bytes are read twice: once to find the class name, and again from a fresh stream for
        /// deserialization.
        /// </summary>
        void OnTxtAssetLoad(byte[] data, string url){
            // look for the class.  
            string klass = GetClass(data, url);

            // turn the data into a text reader and a jsonreader
            MemoryStream ms = new MemoryStream(data);
            StreamReader streamReader = new StreamReader(ms);
            // The reader carries the URL along with the stream.
            JsonReader r = new DescriptorJsonTextReader(url, streamReader);
            JsonSerializer serializer = new JsonSerializer();
            CreateAsset(
				klass, r, serializer, 
                Call<Descr>.Make<string>(OnDescrLoad, url)
            );
        }

        void CreateAsset(string klass,
            JsonReader jr,
            JsonSerializer js,
            Call<Descr> onCreated){
            
            if(!mTypes.ContainsKey(klass))
            {
                log.Error("found undefined class [", klass, "]");
            }
            // An unknown class is logged and asserted. After that, the mTypes indexer throws
            // KeyNotFoundException if execution continues.
            DebugUtils.Assert(mTypes.ContainsKey(klass), "Found undefined class [", klass, "]");
            Descr d = mTypes[klass].New(js,jr);
            onCreated.Process(d);
        }

        void OnBmpAssetLoad(Texture2D texture, string url){
            // A raw texture is wrapped in a TextureDescr and follows the same ready path as a
            // parsed descriptor.
            OnDescrLoad(new TextureDescr(texture), url);
        }

        // This function scans the json stream ahead to determine what "class" it belongs to.
        string GetClass(byte[] data, string url){
            string klass = GetClass(data);
            if(!mTypes.ContainsKey(klass))
            {
                log.Error("found undefined class [", klass, "] in file [", url, "]");
            }
            return klass;
        }

        /// <summary>
        /// Scans every token at any depth and returns the value that follows the first property
        /// named "Class". It returns an empty string if there is none.
        /// </summary>
        string GetClass(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
	        StreamReader streamReader = new StreamReader(ms);
            JsonReader r = new NewJsonTextReader(streamReader);

            while( r.Read() )
            {
                if( r.TokenType == JsonToken.PropertyName ) 
                {
                    string param = r.Value.ToString();
                    if( param == "Class" ) 
                    {
                        r.Read();
                        return r.Value.ToString();
                    }
                }
            }
        
            return string.Empty;
        }

        public void DebugPrintPending()
        {
            foreach(KeyValuePair<string,Pending> pair in mPending){
                Debug.Log("pending:" + pair.Key);
            }

        }

        public void RemoveFromCache(string url){
            mCache.Remove(url);
        }
        public void ClearCache() {
			
            // Only cached descriptors are dropped; pending loads and queued calls continue
            // unchanged.
            mCache = new Dictionary<string, Descr>();
        }

        /// <summary>
        /// Clears all cached items and pending items
        /// </summary>
        public void Reset()
        {
            // Replaces all three collections, so queued completion calls are discarded along with
            // pending and cached entries.
            mReady = new List<Call>();
            mPending = new Dictionary<string, Pending>();
            mCache = new Dictionary<string, Descr>();
        }


        public int PendingCount{ 
            get	{ return mPending.Count; }
        }
        
        public void LogPendingRequests(){
            log.Info("DescrManager pending requests: ", mPending.Count);
            foreach(KeyValuePair<string, Pending> pair in mPending){
                log.Info("url:", pair.Key);
            }
        }
    };
    
    /// <summary>
    /// A JSON reader that also exposes the URL of the text being parsed.
    /// </summary>
    public class DescriptorJsonTextReader : NewJsonTextReader 
    {
        public string Url;
        public DescriptorJsonTextReader(string url, StreamReader r) : base(r)
        {
            Url = url;
        }
    }
}
