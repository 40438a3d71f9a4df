/*
 * Describes a meta-level visual object with a static url and zoom cut-off, a lens flare url, and
 * fx placements that a separately loaded collection can extend. AfterLoad requests the collection
 * named by InheritedFxPlacements. Its callback assigns SpecialFxPlacements, whose setter joins
 * those placements onto the object's own. Each placement property is asserted to be set only once,
 * and each setter merges with whatever the other has already stored.
 */
using System;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Converter;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Newtonsoft.Json;

namespace Game.Descriptor.Meta
{
    public class MetaObjectDescr : VisualDescr
    {
		private static Logger log = Log.GetLoggerForClass(typeof(MetaObjectDescr));
        public string  StaticUrl;
        public string  LensFlareUrl;
        public float   StaticUrlZoomCutOff = 99999;
        
        /// <summary>
        /// Deserialised through BoolConverter rather than the default boolean handling.
        /// </summary>
        [JsonConverter(typeof(BoolConverter))]
        public bool    StaticUrlTextScreenSize = true;
        
        private FxPlacementDescr[] mFxPlacements;
        public FxPlacementDescr[] FxPlacements
        {
            get { return this.mFxPlacements; }
            set
            {
                // If the special collection has already arrived, the new array is joined with its
                // placements so the result holds both.
                DebugUtils.Assert(this.mFxPlacements==null, "FxPlacements should only be set once");
                this.mFxPlacements = value; 
                if (this.mFxPlacements != null && this.mSpecialFxPlacements != null)
                {
                    this.mFxPlacements = ArrayUtils.Join(this.mFxPlacements, this.mSpecialFxPlacements.FxPlacements);
                }
            }
        }

        private FxCollectionDescr mSpecialFxPlacements;
        public FxCollectionDescr SpecialFxPlacements
        {
            get { return this.mSpecialFxPlacements; }
            set
            {
                DebugUtils.Assert(this.mSpecialFxPlacements == null, "SpecialFxPlacements should only be set once");
                this.mSpecialFxPlacements = value; 
                // Joins onto the existing own placements, or adopts the collection's array
                // outright when none are set yet.
                if (this.mFxPlacements != null && this.mSpecialFxPlacements != null)
                {
                    this.mFxPlacements = ArrayUtils.Join(this.mFxPlacements, this.mSpecialFxPlacements.FxPlacements);
                }
                else if (this.mSpecialFxPlacements != null)
                {
                    this.mFxPlacements = this.mSpecialFxPlacements.FxPlacements;
                }
            }
        }
        public string  InheritedFxPlacements;
        
        public override void AfterLoad(string parentUrl)
        {
            base.AfterLoad(parentUrl);
            
            // Only a non-empty name starts a load; the child is resolved relative to parentUrl and
            // completes through OnInheritedFxPlacementsLoaded.
            if(    this.InheritedFxPlacements != null 
                   && this.InheritedFxPlacements.Length > 0 )
			{  
				Singleton<DescrManager>.Inst.LoadChild(parentUrl, this.InheritedFxPlacements, Lib.Core.Process.Call<Descr>.Make(new Lib.Core.Process.Delegate<Descr>(OnInheritedFxPlacementsLoaded)));
			}
        }

        /// <summary>
        /// A descriptor of any other type is logged and ignored, which leaves the placements as
        /// they were.
        /// </summary>
        private void OnInheritedFxPlacementsLoaded(Descr desc)
        {
            FxCollectionDescr collectionDesc = desc as FxCollectionDescr;
            if (collectionDesc == null)
            {
                log.Error("Unexpected descriptor type loading InheritedFxPlacements: ", InheritedFxPlacements);
                return;
                
            }
            this.SpecialFxPlacements = collectionDesc;
        }
    }
}
