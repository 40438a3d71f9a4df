/*
 * Forwards each bound update to code rather than to a widget: UpdateValue raises OnBindUpdate with
 * the Context, and SetBindString replaces the serialized keys and forces a full rebind.
 */
using System;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Bind Dispatch")]
    public class ContextBindDispatchComponent : ContextBindComponent
    {
        public event Action<Context> OnBindUpdate;

        [SerializeField]
        private string BindString = string.Empty;

        public void SetBindString(string value)
        {
            BindString = value;
            ForceFullRebind();
        }

        public override string GetBindString()
        {
            return BindString;
        }

        protected override void UpdateValue(Context context)
        {
            if(OnBindUpdate != null)
            {
                OnBindUpdate(context);
            }
        }
    }
}
