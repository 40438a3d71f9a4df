/*
 * Scripted dialog that relays animation-finished notifications. OnAnimatedDialogEnd passes the
 * given reason to whatever handlers are stored in onAnimationEnd, and does nothing when none is
 * set.
 */
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class AnimatedDialogController : ScriptedDialogController
    {
        public enum AnimationEvent
        {
            OnAnimationComplete,
            OnAnimatorStateComplete
        };
        public delegate void OnAnimationEnd(AnimationEvent reason);
        public OnAnimationEnd onAnimationEnd;
        
        public Animator RootAnimator;

		void Start()
        { 
        }
        
        void TestThisEvent()
        {
                    
        }
        
        public void OnAnimatedDialogEnd(AnimationEvent reason)
        {
            if (onAnimationEnd != null)
            {
                onAnimationEnd(reason);
            }
        }
    }
}
