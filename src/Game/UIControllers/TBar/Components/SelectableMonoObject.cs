/*
 * A base component for selectable UI objects: it stores a selected flag that subclasses can extend
 * by overriding Select.
 */
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
    public class SelectableMonoObject : MonoBehaviour
    {
        protected bool mSelected;
        public bool Selected
        {
            get
            {
                return mSelected;
            }
        }

        public virtual void Select(bool select)
        {
            mSelected = select;
        }
    }
}
