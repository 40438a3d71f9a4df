using System.Diagnostics;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("")]//hide from add components menu
    public class ContextComponent : MonoBehaviour, IDestroyable
    {
        private ContextPathComponent mParentContext;
        private string mFullContext;
        private ContextEditorDisplay mEditorDebugDisplay;
        private bool mFullContextDirty = true;

        public string FullContextPath
        {
            get
            {
                if(mFullContextDirty)
                {
                    // Cleared before generating, so a read that re-enters during generation gets
                    // the previous cached value instead of recursing.
                    mFullContextDirty = false;
                    mFullContext = GenerateFullContextPath();
                }
                return mFullContext;
            }
        }

        protected virtual string GenerateFullContextPath()
        {
            ContextPathComponent parent = null;
            // Walks up from this object and stops at the first ContextPathComponent that is not
            // this one, so a path component on this object cannot be its own parent.
            for (Transform t = transform; t != null && (parent == null || parent == this); parent = t.GetComponent<ContextPathComponent>(), t = t.parent)
            {
            }

            if(parent != null && parent != this)
            {
                SetParentContext(parent);
                return parent.FullContextPath;
            }
            
            // With no ancestor path the empty string is cached, and any parent hooked earlier
            // stays hooked.
            return string.Empty;
        }

        public void ForceFullRebind()
        {
            mFullContextDirty = true;
            RefreshContext();
        }
        
        protected void SetParentContext(ContextPathComponent parent)
        {
            //cannot bind to itself
            DebugUtils.Assert(this != parent);

            //only setup the listener on change
            if (mParentContext == parent)
            {
                return;
            }

            //shouldnt hit this because when an component is enabled we want to refresh the contexts so having 2 bound parents indicates we havent cleaned the bind properly
            //all contexts should unbind from disabled/destroyed components
            if (mParentContext != null)
            {
                //framework contexts cannot be dispospsed currently because all components are responsible for telling the context manager to disposed
                //if they are destoyed then it breaks all the other components
                mParentContext.OnContextChanged -= ForceFullRebind;
                mParentContext = null;
            }

            //set the hooks up
            if (parent != null)
            {
                mParentContext = parent;
                // A change in the parent's path re-dirties this path, so changes ripple down the
                // hierarchy.
                mParentContext.OnContextChanged += ForceFullRebind;
            }
        }

        [ContextMenu("Refresh Context")]
        public virtual void RefreshContext()
        {
        }
        
        /// <summary>
        /// Calls are compiled out when UNITY_EDITOR is not defined.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        [ContextMenu("Log Full Path")]
        public void DebugLogFullPath()
        {
            UnityEngine.Debug.Log(FullContextPath);
        }

        protected virtual void Start()
        {
        }

        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual bool IsDestroyed()
        {
            // Unity's overloaded == reports a destroyed object as null.
            return this == null;
        }

        protected virtual void OnDestroy()
        {
            // Unhooks from the parent's event so a destroyed component is not called back.
            SetParentContext(null);
        }

        [Conditional("UNITY_EDITOR")]
        protected void RefreshBindDebugString()
        {
        }
    }
}
