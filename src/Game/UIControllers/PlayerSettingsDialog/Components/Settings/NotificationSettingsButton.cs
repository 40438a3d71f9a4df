/*
 * Pairs a notification setting type with its toggle button so settings code can read both.
 * SettingKey uses the enum member's name as the key, so buildingrepair gives "buildingrepair". A
 * button left at None fails the assertion when its key is read.
 */
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	public class NotificationSettingsButton : MonoBehaviour
	{
        public enum NotificationSettingType
        {
            None =0,
            email,
            baseattack,
            buildingrepair,
            buildingupgrade,
            research,
            fleetrepair,
            shipupgrade,
            news,
            mobilenotif,
        }

        [SerializeField] NotificationSettingType mSetting;
        [SerializeField] MultiStateButton mSettingSwitch;
        
        public string SettingKey
        {
            get
            {
                DebugUtils.Assert(mSetting != NotificationSettingType.None);
                return mSetting.ToString();
            }
        }
        
        public MultiStateButton Switch
        {
            get
            {
                return mSettingSwitch;
            }
        }
	}
}
