using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Converter;

using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
    public class VisualDescr : BackgroundDescr
    {
        public Lib.Core.Data.Vector2 HotSpot;
        
        /// <summary>
        /// These names outline the states that a visual can be in. Each state should map to a unique animation. 
        /// For any given visual, only one state will ever be active.<br>
        /// Each visual should have a 'normal' state that will be the default state</br>
        /// 
        /// Any name listed here should map directly to a specific animation in the animation system.
        /// </summary>
        [JsonConverter(typeof(ArrayDictionaryConverter<String>))]
        public Dictionary<string, string> States = null;
        

        /// <summary>
        /// If this is set, the visual's state will be updated with the results of this
        /// string. If the string evaluates to a boolean type, the visual's state will
        /// be set based on the boolean.
        /// 
        /// If the string evaluates to anything else, the visual's
        /// state will be set to whatever the string evaluated to (for things like
        /// scroll bars)
        /// 
        /// | DataPath = State names |
        /// </summary>
        [JsonConverter(typeof(KeyValueArrayConverter<string>))]
        public KeyValuePair<string, string>[] UpdateStates;
        /// <summary>
        /// Built from UpdateStates on the first GetUpdateState call and never rebuilt, so later
        /// changes to UpdateStates are ignored.
        /// </summary>
        private KeyValuePair<string, System.Func<IContext, bool>>[] mUpdateStates;

        [JsonConverter(typeof(ArrayDictionaryConverter<string>))]
        public Dictionary<string, string> StateAnimations;

        /// <summary>
        /// Hit Mask information
        /// </summary>
        public string HitMaskUrl;
        /// <summary>
        /// Cache for GetBindString, filled once.
        /// </summary>
        private string mBindString;

        /// <summary>
        /// Tool Tip information
        /// </summary>
        public string ToolTipUrl;
        public float ToolTipDelay;
        public string ToolTipParentId;

        public bool UseParentState;

        /// <summary>
        /// One alpha byte per pixel, in the order GetPixels returns them (rows from the bottom,
        /// left to right). The length equals HitMaskWidth times HitMaskHeight.
        /// </summary>
        public byte[] HitMask;
        public int HitMaskWidth;
        public int HitMaskHeight;

        public VisualDescr()
        {
        }

        public override void AfterLoad(string parentUrl)
        {
            base.AfterLoad(parentUrl);

            // load the hit mask if it exists.
            if (HitMaskUrl != null)
            {
                // HitMask and its size are set only when the callback runs; until then HitMask
                // stays null.
                DataManager.Inst.Load(HitMaskUrl, Call<System.Object>.Make(this.OnHitMaskLoaded));
            }            
        }

         public void OnHitMaskLoaded(object hitMaskObj)
         {
            // If the loaded object is not a Texture2D, maskTex is null and GetPixels throws.
            Texture2D maskTex = hitMaskObj as Texture2D;
            Color[] colors = maskTex.GetPixels();
            HitMask = new byte[colors.Length];
            for (int i = 0; i < colors.Length; ++i)
            {
                // Alpha runs 0 to 1 and is truncated: 1.0 gives 255, 0.5 gives 127.
                HitMask[i] = (byte)(colors[i].a * 255);
            }

            HitMaskWidth = maskTex.width;
            HitMaskHeight = maskTex.height;
         }


        /// <summary>
        /// UseParentState and the HitMask bytes are not written here; only HitMaskUrl is.
        /// </summary>
        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            HotSpot.Val = serializer.SerializeVec2(HotSpot.Val);
            States = serializer.SerializeDictionary(States);
            UpdateStates = serializer.SerializeArrayOfKeyValuePairs(UpdateStates);
            StateAnimations = serializer.SerializeDictionary(StateAnimations);
            HitMaskUrl = serializer.SerializeString(HitMaskUrl);
            ToolTipUrl = serializer.SerializeString(ToolTipUrl);
            ToolTipDelay = serializer.SerializeFloat(ToolTipDelay);
            ToolTipParentId = serializer.SerializeString(ToolTipParentId);
        }

        public string GetState(string label)
        {
            // Returns null both when States is null and when the label is absent.
            return States != null && States.ContainsKey(label) ? States[label] : null;
        }

        /// <summary>
        /// Returns the name of the first state that matches a valid path in the specified context.
        /// </summary>
        public string GetUpdateState(IContext context)
        {
            if (mUpdateStates == null)
            {
                ProcessUpdateStates();
            }
            // Pairs are tested in UpdateStates order and the first true one wins. With none true,
            // or none defined, the result is the normal state.
            foreach (KeyValuePair<string, System.Func<IContext, bool>> pair in mUpdateStates)
            {
                if (pair.Value(context))
                {
                    return pair.Key;
                }
            }
            return Entity.Visual.STATE_NORMAL;
        }

        private void ProcessUpdateStates()
        {
            if (UpdateStates != null)
            {
                int num = UpdateStates.Length;
                mUpdateStates = new KeyValuePair<string, System.Func<IContext, bool>>[num];
                for (int i = 0; i < num; i++)
                {
                    KeyValuePair<string, string> updateKey = UpdateStates[i];
                    // Keeps the UpdateStates order, which sets the matching priority.
                    mUpdateStates[i] = new KeyValuePair<string, System.Func<IContext, bool>>(updateKey.Key, ExpressionManager.Inst.Lookup(updateKey.Value));
                }
            }
            else
            {
                // The empty array marks the states as processed, so the lookup is not repeated.
                mUpdateStates = new KeyValuePair<string, System.Func<IContext, bool>>[0];
            }
        }

        /// <summary>
        /// If bind definitions exist as part of an update state string, this method
        /// will return the raw bind string. The bind string will have 'embedded' data 
        /// paths/variables that should be tracked on virtual entity instances.
        /// 
        /// This way the descriptor doesn't need to parse every time we get an update callback.
        /// (which increases performance).
        /// </summary>
        /// <returns></returns>
        public string GetBindString()
        {
            // Without UpdateStates this returns empty without caching, so a later assignment is
            // still picked up.
            if (UpdateStates == null)
            {
                return string.Empty;
            }
            if (mBindString == null)
            {
                StringBuilder builder = StringUtil.EmptyStringBuilder;
                for (int i = 0, n = UpdateStates.Length; i < n; i++)
                {
                    string expression = UpdateStates[i].Value;
                    // Only expressions containing '[' are appended, with no separator: "a[x]" and
                    // "b" give "a[x]". A null expression throws here.
                    if (expression.IndexOf('[') != -1)
                    {
                        builder.Append(UpdateStates[i].Value);
                    }
                }
                mBindString = builder.ToString();
            }
            return mBindString;
        }
    }
}
