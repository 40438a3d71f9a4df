/*
 * One entry of a RadioButtonList. It shows its label and, when clicked, reports its list index to
 * the owning list, which handles selection through the wrapped MultiStateButton. Init must run
 * before clicks reach the list, and OnDestroy removes the click delegate that Init added.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class RadioButton : MonoBehaviour
    {       
        [SerializeField] private UILabel mHeading;
        [SerializeField] private ContextLabelComponent mHeadingContextLabel;
        [SerializeField] private MultiStateButton.MultiStateButton mButton;
        [SerializeField] private UIEventTrigger mEvent;

        private EventDelegate mOnButtonClick;

        private RadioButtonList mRadioList;
        private int mId;

        private string mIdentifier;

        public string Identifier
        {
            get { return mIdentifier; }
        }

        public MultiStateButton.MultiStateButton Button
        {
            get { return mButton; }
        }

        public int Id
        {
            get { return mId; }
        }


        public virtual void Init(int listId, string labelText, RadioButtonList list, string identifier)
        {
            // A context label takes precedence, and mHeading is written only when no
            // ContextLabelComponent is assigned.
            if (mHeadingContextLabel != null)
            {
                mHeadingContextLabel.SetText(labelText);
            }
            else
            {
                mHeading.text = labelText;
            }

            mRadioList = list;
            // The index the list uses to find this button again in its own button list.
            mId = listId;
            mIdentifier = identifier;
            // The handler is bound by method name, so renaming OnButtonClick breaks the click
            // wiring.
            mOnButtonClick = new EventDelegate(this, "OnButtonClick");
            mEvent.onClick.Add(mOnButtonClick);
        }

        void OnButtonClick()
        {
            if (mRadioList != null)
            {
                mRadioList.OnButtonClicked(mId);
            }
        }

        protected virtual void OnDestroy()
        {
            mEvent.onClick.Remove(mOnButtonClick);
        }
    }
}
