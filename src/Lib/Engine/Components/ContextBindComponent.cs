/*
 * Reads values from the Context found at this object's FullContextPath and hands them to a
 * subclass through UpdateValue. RefreshContext runs on Start and after ForceFullRebind. On the
 * dynamic path it registers binds on that Context from GetBindString and applies the current value
 * through UpdateBind. When DynamicBind is off or RemoveAfterBind is on, it applies the value once
 * instead. UpdateBind defers its work while the object is inactive, and OnEnable replays it. The
 * helpers split authored operands, either literals or bracketed keys such as "[hp]", into
 * bind-string entries and fallbacks, then read them back with those fallbacks.
 */
using System;
using System.IO;
using System.Text;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("")]//hide from add components menu
    public abstract class ContextBindComponent : ContextComponent, IBindable
    {
        private static Logger log = Log.GetLoggerForClass(typeof (ContextBindComponent));

        /// <summary>
        /// Set only on the dynamic path of RefreshContext. The one-shot path passes its context
        /// straight to UpdateValue and leaves this unchanged.
        /// </summary>
        protected Context BoundContext { get { return mOriginalBoundContext; } }

        //--------------------------------------------------

        [SerializeField]
        private bool DynamicBind;

        //refresh while parent inactive 
        [SerializeField]
        private bool UpdateWhileDisabled;

        /// <summary>
        /// When set, enabling runs a full RefreshContext (lookup and rebind) instead of only
        /// replaying a deferred UpdateBind.
        /// </summary>
        [SerializeField]
        private bool RefreshContextOnEnable;

        /// <summary>
        /// Forces the one-shot path in RefreshContext even when DynamicBind is set, then destroys
        /// this component, so the value is applied once and never refreshed.
        /// </summary>
        [SerializeField]
        private bool RemoveAfterBind;

        private Context mOriginalBoundContext;
        /// <summary>
        /// Bind handles held by this component, passed by ref to the Context set and remove calls;
        /// they are released before each dynamic rebind and on destroy.
        /// </summary>
        private IBind[] mBinds;
        /// <summary>
        /// Set when UpdateBind is skipped because the object is inactive; OnEnable clears it and
        /// applies the skipped update.
        /// </summary>
        private bool mNeedsRefreshOnEnable;

        /// <summary>
        /// Keys handed to Context.SetContextBinds; each subclass builds them from its own settings.
        /// </summary>
        public abstract string GetBindString();

        //---------------------------------------------------

        protected override void Start()
        {
            base.Start();
            RefreshContext();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Base teardown first unhooks from the parent path's change event; the binds are then
            // released.
            DisposeBinds();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // A full refresh already ends in UpdateBind on the dynamic path, so the deferred flag
            // only matters when RefreshContextOnEnable is off.
            if (RefreshContextOnEnable)
            {
                RefreshContext();
            }
            else if (mNeedsRefreshOnEnable)
            {
                mNeedsRefreshOnEnable = false;
                UpdateBind();
            }
        }

        protected void DisposeBinds()
        {
            Context.RemoveContextBinds(ref mBinds, this);
        }

        [ContextMenu("Refresh Context")]
        public override void RefreshContext()
        {
            if(DynamicBind && !RemoveAfterBind)
            {
                // Old binds are dropped first, so a rebind after a path change leaves none on the
                // previous context.
                DisposeBinds();
                // If nothing exists at the path, BoundContext becomes null and no binds are made;
                // a later ForceFullRebind retries the lookup.
                mOriginalBoundContext = Context.Root.Exists(FullContextPath) as Context;
                if (mOriginalBoundContext != null)
                {
                    Context.SetContextBinds(ref mBinds, this, mOriginalBoundContext, GetBindString());
                    UpdateBind();
                }
            }
            else
            {
                // One-shot read: the found context is used for this call only and not stored.
                Context boundContext = Context.Root.Exists(FullContextPath) as Context;
                if (boundContext != null) 
                {
                    UpdateValue(boundContext);
                }
            }

            if(RemoveAfterBind)
            {
                // Unity's Destroy takes effect after the current update, so the value just applied
                // stays in place.
                Destroy(this);
            }
        }

        public virtual void SetDynamicBind(bool isDynamic)
        {
            DynamicBind = isDynamic;
            if (!isDynamic)
            {
                DisposeBinds();
            }

            // ForceFullRebind marks the cached path dirty and reruns RefreshContext, which applies
            // the value once when the bind is no longer dynamic.
            ForceFullRebind();
        }

        public virtual void UpdateBind()
        {
            // Inactive objects skip the update unless UpdateWhileDisabled is set, and remember it
            // for OnEnable instead.
            if(UpdateWhileDisabled || gameObject.activeInHierarchy)
            {
                if (BoundContext != null)
                {
                    UpdateValue(BoundContext);
                }
            }
            else
            {
                mNeedsRefreshOnEnable = true;
            }
        }

        protected abstract void UpdateValue(Context context);

        /// <summary>
        /// Returns the text between a leading '[' and the first ']', e.g. "[a.b]rest" gives "a.b"
        /// and "[]" gives an empty string; anything else is returned unchanged.
        /// </summary>
        protected string RemoveContextStringBrackets(string contextStr)
        {
            //there's a context str so try parsing it out
            //opening bracket is there and closing too
            if (contextStr.IndexOf('[') == 0 && contextStr.IndexOf(']') > 0)
            {
                int pos = contextStr.IndexOf(']');
                return contextStr.Substring(1, pos - 1);
            }

            return contextStr;
        }

        /// <summary>
        /// Examples: "3.5" parses, so nothing is appended, the key is null and the value is 3.5;
        /// "[hp]" appends "[hp]", the key is "hp" and the value is defaultValue; null or empty
        /// gives a null key and defaultValue.
        /// </summary>
        protected void SetupOptionalBindFloat(StringBuilder builder, string contextString, out string trimmedContextString, out float nonContextValue, float defaultValue = 0f)
        {
            if (!string.IsNullOrEmpty(contextString))
            {
                float contextFloat;
                //try to see if it's a context string since this is an optional bind with a default 
                //if this string is a literal value then we dont care about the brackets
                //if it parses then it's a literal value so dont append the brackets
                if (float.TryParse(contextString, out contextFloat))
                {
                    nonContextValue = contextFloat;
                    trimmedContextString = null;
                }
                //there's a context str so try parsing it out
                //opening bracket is there and closing too
                else if (contextString.IndexOf('[') == 0 && contextString.IndexOf(']') > 0)
                {
                    //append it with brackets 
                    int posClosingBrackets = contextString.IndexOf(']');
                    // Only the bracketed prefix is kept: "[hp]x" appends "[hp]" and yields the key
                    // "hp", dropping what follows ']'.
                    builder.Append(contextString.Substring(0, posClosingBrackets+1));
                    trimmedContextString = contextString.Substring(1, posClosingBrackets-1);
                    nonContextValue = defaultValue;
                }
                else
                {
                    // A bare name is treated as a key: "hp" appends "[hp]" and the key stays "hp".
                    builder.Append('[').Append(contextString).Append(']');
                    trimmedContextString = contextString;
                    nonContextValue = defaultValue;
                }
            }
            else
            {
                trimmedContextString = null;
                nonContextValue = defaultValue;
            }
        }

        /// <summary>
        /// A null or empty key means the operand was a literal resolved at setup, so defaultValue
        /// (the stored literal) is returned without a lookup.
        /// </summary>
        protected float GetOptionalBindFloat(Context context, string contextStr, float defaultValue)
        {
            if (!string.IsNullOrEmpty(contextStr))
            {
                float result = defaultValue;
                // TryGetValue must assign result even when it fails, so defaultValue is returned
                // explicitly on failure.
                if (!context.TryGetValue(contextStr, out result))
                {
                    log.Warn("Failed to get float context: ", contextStr, ". Full Path:", FullContextPath);
                    return defaultValue;
                }

                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// Only a bracketed operand binds: "[name]" appends "[name]" and gives the key "name" with
        /// a null literal, while "Gold" gives a null key and the literal "Gold".
        /// </summary>
        protected void SetupOptionalBindString(StringBuilder builder, string contextString, out string trimmedContextString, out string nonContextValue)
        {
            if (!string.IsNullOrEmpty(contextString) && contextString.IndexOf('[') == 0 && contextString.IndexOf(']') > 0)
            {
                int pos = contextString.IndexOf(']');
                builder.Append(contextString.Substring(0, pos + 1));
                trimmedContextString = contextString.Substring(1, pos - 1);
                nonContextValue = null;
            }
            else
            {
                trimmedContextString = null;
                nonContextValue = contextString;
            }
        }

        /// <summary>
        /// A null or empty key returns defaultResult (the literal); a key that resolves returns its
        /// value; a key that fails returns null, which CheckStringCondition treats as a failed
        /// condition.
        /// </summary>
        protected string GetOptionalBindString(Context context, string value, string defaultResult)
        {
            if(!string.IsNullOrEmpty(value))
            {
                string result;
                if(context.TryGetValue(value, out result))
                {
                    return result;
                }

                return null;
            }

            return defaultResult;
        }
    }
}
