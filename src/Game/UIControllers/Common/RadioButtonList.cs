/*
 * Builds a set of radio buttons from a prefab inside a UITable and keeps one of them selected.
 * AddButton creates a copy of the prefab, gives its RadioButton an index and identifier, and lays
 * out the table again. Clicks come back through OnButtonClicked, which moves the selection and
 * raises OnRadioButtonClicked and then OnItemSelected. SelectButtonByIdentifier moves the
 * selection without raising either event. mButtons is created in Awake, so buttons can only be
 * added after it has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class RadioButtonList : MonoBehaviour
    {
        [SerializeField]  protected GameObject RadioPrefab;
        [SerializeField]  protected UITable LayoutTable;
        [SerializeField]  protected UIWidget DepthWidget;

        protected List<RadioButton> mButtons;
        /// <summary>
        /// This is -1 until the first AddButton. After that, the depth computed once is reused for
        /// every later button.
        /// </summary>
        protected int mNextAvailiableDepth = -1;

        /// <summary>
        /// Index into mButtons of the selected button, or -1 when none is selected.
        /// </summary>
        protected int mSelected = -1;

        public event Action<string> OnItemSelected;

        public string SelectedItem
        {
            get
            {
                if (mSelected < 0 || mSelected > mButtons.Count)
                {
                    return string.Empty;
                }

                return mButtons[mSelected].Identifier;
            }
        }

        protected virtual void Awake()
        {
            mButtons = new List<RadioButton>();
        }

        public void AddButton(string label, string identifier)
        {
            if (mNextAvailiableDepth == -1)
            {
                // We determine the depth of the depth widget, if there is one
                // since its almost always going to be slice the items into
                // that space to make it look pretty
                // otherwise we just slice it into the platform
                if (DepthWidget != null)
                {
                    // The depth is taken from DepthWidget when one is assigned, otherwise from
                    // this object.
                    mNextAvailiableDepth = NGUITools.CalculateNextDepth(DepthWidget.gameObject);
                }
                else
                {
                    mNextAvailiableDepth = NGUITools.CalculateNextDepth(gameObject);
                }
            }

            // A prefab copy without a RadioButton is still created in the table but is not added
            // to mButtons.
            var button = SetUpRadioButton(label, identifier);
            if (button != null)
            {
                mButtons.Add(button);
            }

            // UITable was setup to be repositioned after the widget depth
            // is calcuated (since its not), it needs to be repostioned
            LayoutTable.UpdateNow();
        }

        protected virtual RadioButton SetUpRadioButton(string label, string identifier)
        {
            // Make us a new one
            GameObject newButton = NGUITools.AddChild(LayoutTable.gameObject, RadioPrefab);
            NGUITools.AdjustDepth(newButton, mNextAvailiableDepth);

            var radioComponent = newButton.GetComponent<RadioButton>();
            if (radioComponent != null)
            {
                // The id is the list count before adding, so it matches the button's index in
                // mButtons as long as every created button is added.
                radioComponent.Init(mButtons.Count, label, this, identifier);
            }

            return radioComponent;
        }

        /// <summary>
        /// The previous button is deselected before the new one is selected. Clicking the selected
        /// button again therefore leaves it selected and still raises the events.
        /// </summary>
        public virtual void OnButtonClicked(int id)
        {
            // Unselect the last one
            if (mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
            {
                mButtons[mSelected].Button.Selected = false;
            }

            // An out-of-range id leaves mSelected unchanged.
            if (mButtons.Count > id && mButtons[id] != null)
            {
                mSelected = id;
                mButtons[id].Button.Selected = true;

                if (OnRadioButtonClicked != null)
                {
                    OnRadioButtonClicked(mButtons[id]);
                }
            }

            if (OnItemSelected != null)
            {
                OnItemSelected(mButtons[mSelected].Identifier);
            }
        }

        public void SelectButtonByIdentifier(string id)
        {
            // Unselect the last one
            if (mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
            {
                mButtons[mSelected].Button.Selected = false;
            }

            for (int i = 0; i < mButtons.Count; i++)
            {
                // Identifiers match regardless of case, and the first match wins. If nothing
                // matches, the previous button stays deselected while mSelected keeps its index.
                if (mButtons[i] != null && mButtons[i].Identifier.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                {
                    mSelected = mButtons[i].Id;
                    mButtons[i].Button.Selected = true;
                    return;
                }
            }
        }

        public event Action<RadioButton> OnRadioButtonClicked;
    }
}
