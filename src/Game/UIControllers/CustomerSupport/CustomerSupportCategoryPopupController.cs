/*
 * Shows the configured support categories as radio buttons and reports the one clicked to the
 * callback given to Init, then closes. Each button's identifier is the category's SupportCode, and
 * a click is mapped back to its category by that code.
 */
using Game.UIControllers.Common;
using Game.UIControllers.CustomerSupport.Data;

using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;

using UnityEngine;


namespace Game.UIControllers.CustomerSupport
{
    public sealed class CustomerSupportCategoryPopupController : DialogController
    {
        [SerializeField]
        private RadioButtonList RadioButtons = null;

        [SerializeField]
        private CSSupportCategory[] Categories = null;


        /// <summary>
        /// Guards the one-time setup so that a second Start does not add the buttons and the click
        /// handler again.
        /// </summary>
        private bool mHaveRunStart;
        private Call<CSSupportCategory> mCallbackOnSelected;


        public void Init(Call<CSSupportCategory> callOnSelected)
        {
            mCallbackOnSelected = callOnSelected;
        }


        private void Start()
        {
            if (mHaveRunStart)
            {
                return;
            }
            mHaveRunStart = true;

            //Add the radio button so we can select from this.
            foreach (CSSupportCategory category in Categories)
            {
                // SupportCode is the button identifier, so two categories with the same code would
                // map back to whichever comes first.
                RadioButtons.AddButton(category.DisplayName, category.SupportCode);
            }
            RadioButtons.OnRadioButtonClicked += OnRadioButtonClicked;
        }


        private void OnRadioButtonClicked(RadioButton button)
        {
            if (mCallbackOnSelected != null)
            {
                foreach (CSSupportCategory category in Categories)
                {
                    // The first category whose code matches wins, and the loop stops there.
                    if (category.SupportCode == button.Identifier)
                    {
                        mCallbackOnSelected.Process(category);
                        break;
                    }
                }
                // The callback is dropped after use, so it fires at most once per Init.
                mCallbackOnSelected = null;
            }
            // The popup closes on every click, whether or not a callback was set.
            Close();
        }
    }
}
