/*
 * Drives a set of tweens from an integer context value bound through ExpandValueContext. Zero
 * plays them in reverse, a positive value plays them forward, and a negative value snaps each to
 * its start and disables it. The path with brackets removed is computed once, on the first update,
 * and cached.
 */
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.Script
{	
    public class LetterboxAnimationController : ContextBindComponent
    {		
		[SerializeField]
        string ExpandValueContext;

        [SerializeField]
        UITweener[] Tweens;
        
        private string mContextPath;        
        
        public override string GetBindString()
        {
            return ExpandValueContext;
        }
        
        protected override void UpdateValue(Lib.Engine.GameData.Context context)
        {
            if(mContextPath == null)
            {
                mContextPath = RemoveContextStringBrackets(ExpandValueContext);
            }
            
            int letterBoxVisible;
            // When the value is absent, the tweens are left as they are.
            if (context.TryGetValue(mContextPath, out letterBoxVisible))
            {
                if (letterBoxVisible == 0)
                {
                	foreach (UITweener tween in Tweens)
                	{
                		tween.PlayReverse();
                	}
                }
                else if (letterBoxVisible < 0)
                {
                    // Forward is set before the reset rewinds each tween to its start. Disabling
                    // it then holds it there until it is played again.
                    foreach (UITweener tween in Tweens)
                	{
                		tween.PlayForward();
                		tween.ResetToBeginning();
                		tween.enabled = false;
                	}
                }
                else 
                {
                	foreach (UITweener tween in Tweens)
                	{
                		tween.PlayForward();
                	}
                }
            }
        }
    }
}
