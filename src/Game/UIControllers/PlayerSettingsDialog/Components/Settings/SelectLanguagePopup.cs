/*
 * Language picker popup. Start fills a radio list from the configured language arrays and
 * preselects the current default language. Choosing a different language asks for confirmation. On
 * "ok" it shows a loading panel, sends the choice to the server, and starts a 30 second wait in
 * Update. On cancel or timeout it reselects the current language.
 */
using Game.Entity;
using Game.UIControllers.Common;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;


namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
    public class SelectLanguagePopup : DialogController
    {
        [SerializeField]
		private GameObject ControlPrefab;
		
		[SerializeField]
		private RadioButtonList mRadioButtonList;
        
        [SerializeField]
        private UIPanel mLoadingPanel;
        
        /// <summary>
        /// Despite its name, mStartTime holds seconds elapsed since the save request, not a
        /// timestamp.
        /// </summary>
        float mStartTime;
        bool mWaiting;
        readonly int TIMEOUT = 30;

		protected override void Awake()
		{
            mRadioButtonList.OnItemSelected += OnRadioButtonSelected;

            NGUITools.SetActive(mLoadingPanel.gameObject, false);
            
			base.Awake();
		}
		
		protected override void OnDestroy()
		{
            mRadioButtonList.OnItemSelected -= OnRadioButtonSelected;

            if (mWaiting)
            {
                mWaiting = false;
            }

			base.OnDestroy();
		}

        protected virtual void Start()
        {
            InitControls();
            
            // Update stays off until a save request starts the timeout.
            enabled = false;
        }

     	public string GetSelectedItem()
		{
			return mRadioButtonList.SelectedItem;
		}

		private void InitControls()
		{
			// The display names and identifiers are read index by index, so both arrays must line
			// up.
			for(int i = 0;i < Config.LanguageList.Length;i++)
			{
				mRadioButtonList.AddButton(Config.LanguageDisplay[i], Config.LanguageList[i]);
			}
			mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE);
		}

        private void OnRadioButtonSelected(string identifier)
        {
            // Picking the current language again does nothing, so no confirmation opens for it.
            if(identifier != Singleton<Config>.Inst.DEFAULT_LANGUAGE)
            {
                GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "ok",
                        label = "[/s.ok:U]",
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Red,
                        id = "cancel",
                        label = "[/s.contextbutton_cancel:U]",
                        isBackButtonDefault = true,
                    }
                };

                Singleton<RootView>.Inst.AddPopupDialog("LOCALE_CONFIRMATION", 
                    "[/s.settings_choose_language:U]", 
                    "[/s.settings_langauge_confirmation]",
                    buttons,
                    Call<GameObject>.Make(OnLocaleConfirmed),
                    true,
                    false,
                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
            }
        }
        
        private void OnLocaleConfirmed(GameObject obj)
        {
            // Any button other than "ok" restores the current language in the list.
            if (obj.name == "ok")
            {
                string length = GetSelectedItem();
                // The save runs only when a language is actually selected.
                if (!string.IsNullOrEmpty(length))
                {
                    NGUITools.SetActive(mLoadingPanel.gameObject, true);
                    
                    mWaiting = true;
                    enabled = true;
                    // Resets the elapsed time and turns Update on to time this request.
                    mStartTime = 0f;
                    
                    // Save the language
                    Game.Inst.SaveLanguageToServer(length);
                }
            }
            else
            {
                mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE);
            }
        }
        
        private void OnFrameworkTimeout()
        {
            NGUITools.SetActive(mLoadingPanel.gameObject, false);
            mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE);
        }
        
        void Update()
        {
            if(mWaiting)
            {
                mStartTime += Time.deltaTime;
                // After more than TIMEOUT seconds the wait ends: the loading panel is hidden, the
                // selection is reverted and Update turns itself off.
                if(mStartTime > TIMEOUT)
                {
                    mWaiting = false;
                    OnFrameworkTimeout();
                    enabled = false;
                }
            }
        }
    }
}
