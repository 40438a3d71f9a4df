/*
 * Radio list for control schemes. A click moves the selection, turns the button's Identifier into
 * a scheme id, applies that scheme, and saves its setting name under interface.keybind.
 */
using System;

using Game.UIControllers.Common;
using Lib.Core.Logging;

using Lib.Engine.ClientSettings;
using Lib.Engine.Event;
using Lib.Core.Utils;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	public class ControlsRadioListButtons : RadioButtonList
	{
        public override void OnButtonClicked(int id)
        {
            //deselect the previously selected button.
            if (mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
            {
                mButtons[mSelected].Button.Selected = false;
            }

            if (mButtons.Count > id && mButtons[id] != null)
            {
                mSelected = id;
                mButtons[id].Button.Selected = true;

                // ControlsSettings stores each Identifier as the scheme id in text form, so "2"
                // becomes scheme 2.
                int scheme = Convert.ToInt32(mButtons[id].Identifier);
                InputMap.SetSchemeFromId(scheme);                
                String value = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)scheme);
                Singleton<ClientSettingsManager>.Inst.SetSetting<String>("interface.keybind", 
                    value);
            }
        }
	}
}
