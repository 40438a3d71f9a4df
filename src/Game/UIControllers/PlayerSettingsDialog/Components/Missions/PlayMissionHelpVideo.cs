/*
 * Hides the help video screen and disables its button as soon as the component starts.
 */
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
	public class PlayMissionHelpVideo : MonoBehaviour
	{
		public MultiStateButton mButton;
		public UITexture mVidScreen;

		private void Start()
		{
			mVidScreen.gameObject.SetActive(false);
			mButton.ButtonEnabled = false;

		}

		private void Update()
		{

		}

		public void StartVideo()
		{
			
		}
	}
}
