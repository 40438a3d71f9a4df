/*
 * Chooses a script trigger name from context conditions and fires it through the base control's
 * script trigger system. The base class picks a result from Conditions or Default.
 * SetupAdditionalBinds appends to the builder every result string that contains both '[' and ']',
 * then passes the builder to the base implementation. SetResult processes the chosen string
 * against the context and triggers it. It can then destroy the component.
 */
#region Using Statements

using System;
using System.Linq;
using System.Text;
using Game.Entity;

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Data;
using UnityEngine;
using Game.Controllers.Base;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Script;

#endregion

namespace Game.UIControllers.Common
{
    [AddComponentMenu("Context/Context Conditional Script Trigger")]
    public class ContextConditionalScriptTrigger : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionString[] Conditions;
        [SerializeField]
        private string Default;

        /// <summary>
        /// When true, the component removes itself after the first successful trigger, so later
        /// results fire nothing.
        /// </summary>
        [SerializeField]
        private bool DisposeOnTrigger = true;

        protected override ContextCondition[] AllConditions
        {
            get
            {
                return Conditions;
            }
        }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override StringBuilder SetupAdditionalBinds(StringBuilder builder)
        {
            for (int i = Conditions.Length, j = 0; j < i; j++)
            {
                ContextConditionString condition = Conditions[j];
                if (condition.Value.Contains("[") && condition.Value.Contains("]"))
                {
                    builder.Append(condition.Value);
                }
            }

            if (Default.Contains("[") && Default.Contains("]"))
            {
                builder.Append(Default);
            }

            return base.SetupAdditionalBinds(builder);
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string, "Expected string type got: ", (value == null) ? "null" : value.GetType().FullName);

            // A null or empty result means there is nothing to trigger. A value that is not a
            // string also ends here, because the as-cast yields null.
            if (string.IsNullOrEmpty(value as string))
            {
                return;
            }

            string processedResult = context.Process((string)value);

            // If the processed string is empty or no trigger system exists, nothing fires and the
            // component stays in place for later results.
            if (!string.IsNullOrEmpty(processedResult) && RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.ScriptTriggerSystem != null)
            {
                RootView.Inst.BaseControl.ScriptTriggerSystem.Trigger(processedResult);

                if (DisposeOnTrigger)
                {
                    NGUITools.Destroy(this);
                }
            }
        }
    }
}
