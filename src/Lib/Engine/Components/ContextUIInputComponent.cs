/*
 * Writes a context-processed string into the attached UIInput. SourceText holds the template,
 * SetText replaces it and forces a full rebind, and UpdateValue runs it through the Context and
 * assigns the result to the input's value.
 */
using UnityEngine;
using Lib.Core;
using Lib.Engine.GameData;


namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Input Component")]
    [RequireComponent(typeof(UIInput))]
    public class ContextUIInputComponent : ContextBindComponent
    {
        private UIInput mInput = null;

        [SerializeField]
        private string SourceText = string.Empty;


        public void SetText(string value)
        {
            SourceText = value;
            ForceFullRebind();
        }

        public string GetText()
        {
            return SourceText;
        }

        public override string GetBindString()
        {
            return SourceText;
        }

        /// <summary>
        /// The UIInput is looked up on first use and then kept in mInput.
        /// </summary>
        protected override void UpdateValue(Context context)
        {
            if(mInput == null)
            {
                mInput = GetComponent<UIInput>();
            }

            string parsedMsg = context.Process(SourceText);
            mInput.value = parsedMsg;
        }
    }
}
