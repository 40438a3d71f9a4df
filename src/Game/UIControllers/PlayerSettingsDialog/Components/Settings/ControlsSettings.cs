/*
 * Fills the controls radio list with one button for each control scheme except Web_Mobile, then
 * selects the current scheme. Each button's identifier is the schemeId as text, which
 * ControlsRadioListButtons reads back.
 */
using System;

using UnityEngine;

using Game.UIControllers.Common;

using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Event;
using Game.Entity;
using Lib.Engine.ClientSettings;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	public class ControlsSettings : DialogController
	{
        [SerializeField] private GameObject ControlPrefab;
        [SerializeField] private RadioButtonList mRadioButtonList;

        void Start()
        {
            foreach (ControlScheme cs in InputMap.ControlSchemes)
            {
                string controlSetting = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)cs.schemeId);
                // Turns the id into a setting name and back into an enum so it can be compared
                // with Web_Mobile.
                GameInputMap.Scheme scheme = GameInputMap.SettingStringToScheme(controlSetting);
                if (scheme != GameInputMap.Scheme.Web_Mobile)
                {
                    // The label key uses the lowercased setting name, so a setting named Classic
                    // reads s.common_combat_keybinds_categories_classic.
                    string buttonName = Context.Root.Process("[/s.common_combat_keybinds_categories_" + controlSetting.ToLower() + "]");
                    mRadioButtonList.AddButton(buttonName, cs.schemeId.ToString());
                }
            }

            //select the current scheme
            ControlScheme scheme2 = InputMap.GetCurrentScheme();
            mRadioButtonList.SelectButtonByIdentifier(scheme2.schemeId.ToString());
		}
	}
}
