/*
 * Base for context menu panels: its methods do nothing by default, Clear hides the panel, and
 * GetHeight reports a fixed 90 unless a subclass overrides it.
 */
using UnityEngine;

namespace Game.UIControllers.ContextMenu.Components
{
    public class ContextMenuPanel : MonoBehaviour
    {
		public virtual void Init()
        {
        }
        public virtual void Sort()
        {
        }

		public virtual void Clear()
        {
            gameObject.SetActive(false);
        }

        public virtual void LightClear()
        {
        }

        public virtual void SetLabel(string value, bool isDynamic, string context)
        {
        }

        public virtual void SetLabel(int pos, string value, bool isDynamic, string context)
        {
        }

        public virtual int GetHeight()
        {
            return 90;
        }
    }
}
