using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Components;
using Game.Entity.Base;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Utils;
using Game.Data;

namespace Game.UIControllers
{	
	/// <summary>
	/// This class controls the behavior a balloon resource text component when a resource is banked in a building (mannum works,...)
	/// </summary>
	public class BankedResourceTextComponent : DialogController 
	{
        /// <summary>
        /// Holder for text.
        /// </summary>
        [SerializeField]
        private UILabel Text;

        /// <summary>
        /// Animators to run for the text.
        /// </summary>
        [SerializeField]
        private UITweener[] Animators;

        /// <summary>
        /// Mapping from resource type to color.
        /// </summary>
        [SerializeField]
        private EditorStringColorPair[] ResourceTypeToColor;

        /// <summary>
        /// Used when the array is empty, the module has no type.produces value, or no key matches
        /// it.
        /// </summary>
        [SerializeField]
        private Color DefaultColor;

        private int mFinishedAnimators = 0;
        private Module mModule;

        /// <summary>
        /// Initialize the component.
        /// </summary>
        public void Init(Module module, int amount)
        {
            mModule = module;
            Show();

            // Reset on every Init so a reused component counts only this run's animators.
            mFinishedAnimators = 0;

            Color color = DefaultColor;
            string type;
            // The first matching pair wins; later duplicates of a key are never used.
            if (ResourceTypeToColor != null && ResourceTypeToColor.Length > 0 && mModule != null 
                && mModule.CurrentContext != null && mModule.CurrentContext.TryGetValue("type.produces", out type)
                && !string.IsNullOrEmpty(type))
            {
                int size = ResourceTypeToColor.Length;
                for (int i = 0; i < size; i++)
                {
                    if (ResourceTypeToColor[i].Key == type)
                    {
                        color = ResourceTypeToColor[i].Value;
                        break;
                    }
                }
            }

            if (Text != null)
            {
                // Shows the amount with a plus sign, e.g. 25 becomes "+25".
                Text.text = ("+" + amount);
                Text.color = color;
            }
            
            // run all the animations
            if (Animators != null)
            {
                for (int i = 0, size = Animators.Length; i < size; i++)
                {
                    // Reset before playing so a reused balloon restarts each tween from its start.
                    Animators[i].ResetToBeginning();
                    Animators[i].PlayForward();
                }
            }
        }

        /// <summary>
        /// Callback when an animator finishes.
        /// </summary>
        public void OnAnimatiatorComplete()
        {
            // Each animator is expected to report once. With 3 animators, the third call hides the
            // balloon.
            mFinishedAnimators++;
            if (mFinishedAnimators >= Animators.Length)
            {
                // we're done, destroy
                mModule = null;
                Hide();
            }
        }

        private void Update()
        {
            // update our position based on the module continuously
            if (mModule != null)
            {
                // Re-anchored every frame so the text stays over the module while the view moves.
                NGUIHelper.AttachToWorldPosition(gameObject, mModule.ModuleCenterPointFromGridPosition());
            }
        }
	}
}
