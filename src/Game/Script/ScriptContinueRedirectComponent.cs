/*
 * Re-raises script-continue events from an IScriptContinueTrigger found on the serialized target
 * object as its own event, so listeners can subscribe here instead of on the target. Start
 * resolves the target and subscribes, and OnDestroy unsubscribes and drops the reference.
 */
using UnityEngine;

namespace Game.Script
{
    public class ScriptContinueRedirectComponent : MonoBehaviour, IScriptContinueTrigger
    {
        [SerializeField]
        private GameObject mTarget;


        private IScriptContinueTrigger mScriptTrigger;

        protected virtual void Start()
        {
            if (mTarget != null)
            {
                // Removing any earlier subscription first keeps a repeated Start from attaching
                // the handler twice.
                if (mScriptTrigger != null)
                    mScriptTrigger.OnScriptContinueEvent -= HandleOnScriptContinueEvent;

                mScriptTrigger = (IScriptContinueTrigger)mTarget.GetComponent(typeof(IScriptContinueTrigger));

                if (mScriptTrigger != null)
                    mScriptTrigger.OnScriptContinueEvent += HandleOnScriptContinueEvent;
            }
        }

        protected virtual void OnDestroy()
        {
            if (mScriptTrigger != null)
            {
                mScriptTrigger.OnScriptContinueEvent -= HandleOnScriptContinueEvent;
                mScriptTrigger = null;
            }
        }


        public event UIEventListener.VoidDelegate OnScriptContinueEvent;

        void HandleOnScriptContinueEvent(GameObject go)
        {
            // The null check skips raising the event when nobody has subscribed.
            if (OnScriptContinueEvent != null)
                OnScriptContinueEvent(go);
        }
    }
}
