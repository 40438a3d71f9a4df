/*
 * Fills a fixed set of child labels and one image for a context menu panel. Init caches every
 * ContextLabelComponent below the panel, inactive ones included, and the first
 * ContextAtlasAndSprite in ImageSpriteContainer. The other methods work on those cached
 * references, so Init must run first.
 */
using UnityEngine;
using Lib.Engine.Components;

namespace Game.UIControllers.ContextMenu.Components
{
    public class ContextMenuProcessPanel : ContextMenuPanel
    {
        public GameObject ImageSpriteContainer;

        private ContextLabelComponent[] mLabels;
        private ContextAtlasAndSprite mSprite;

        public override void Init()
        {
            mLabels = GetComponentsInChildren<ContextLabelComponent>(true);
            mSprite = ImageSpriteContainer.GetComponentsInChildren<ContextAtlasAndSprite>(true)[0];
        }

        /// <summary>
        /// Labels are unbound and emptied, and the image is cleared and hidden, before the base
        /// class hides the panel.
        /// </summary>
        public override void Clear()
        {
			//Remove labels from updating
            for (int i = 0; i < mLabels.Length; ++i)
            {
                GameObject labelObj = mLabels[i].gameObject;
                ContextLabelComponent labelComp = labelObj.GetComponent<ContextLabelComponent>();
                labelComp.SetDynamicBind(false);
                labelComp.SetText(string.Empty);

                ContextPathComponent pathComp = labelObj.GetComponent<ContextPathComponent>();
                pathComp.Path = string.Empty;
            }

            mSprite.SetAtlasAndSprite(string.Empty, string.Empty);
            NGUITools.SetActive(ImageSpriteContainer, false);
            base.Clear();
        }
        public void SetImage(string atlas,string value)
        {
            // Empty input is only logged; the container is still shown and handed the values.
            if(string.IsNullOrEmpty(atlas) || string.IsNullOrEmpty(value))
            {
                Debug.Log("!! Atlas or Image is empty - ATLAS: " + atlas + "-IMAGE:" + value);
            }
            NGUITools.SetActive(ImageSpriteContainer, true);
            mSprite.SetAtlasAndSprite(atlas, value);
            
        }

        public override void SetLabel(string value, bool isDynamic, string context)
        {
            // The single-value form writes to the first label.
            SetLabel(0, value, isDynamic, context);
        }

        public override void SetLabel(int pos, string value, bool isDynamic, string context)
        {
            if (mLabels == null || mLabels.Length == 0)
                return;

            // Out-of-range positions clamp to the nearest label: with three labels, 7 writes label
            // 2 and -1 writes label 0.
            pos = Mathf.Clamp(pos, 0, mLabels.Length - 1);

            ContextPathComponent pathComp = mLabels[pos].GetComponent<ContextPathComponent>();
            ContextLabelComponent labelComp = mLabels[pos].GetComponent<ContextLabelComponent>();
            if (labelComp)
            {
                labelComp.SetDynamicBind(isDynamic);
                labelComp.SetText(value);
                if (!string.IsNullOrEmpty(context))
                    pathComp.Path = context;
            }
        }
    }
}
