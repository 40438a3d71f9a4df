/*
 * Fills the missions tab from the MissionsController's context and keeps it current. Start applies
 * the dialog's requested start mission as the list's default, finds the controller, subscribes
 * LoadMissionList to its change event and loads once; OnDestroy unsubscribes. The first load
 * initialises the list and later loads reload it, with a new-mission sound when the open count
 * rises.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.UIControllers.Common.Tab;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
	public sealed class PlayerMissionsContent : TabContent
	{
		[SerializeField] private UIStretch mStretch = null;
		[SerializeField] private UIAnchor mAnchor = null;

		[SerializeField]
		private MissionsListManager mMissionsList = null;

		private MissionsController mMissionController;

		private bool mInitialised;

		/// <summary>
		/// Count of open missions at the previous load; -1 means no load yet, so the first load
		/// never plays the new-mission sound.
		/// </summary>
		private int mNumMissions = -1;

		// -- Method --
		private void Start()
		{
			MissionsDialogController missionsDialog = mDialogController as MissionsDialogController;
			string startMissionId = missionsDialog != null ? missionsDialog.StartMissionId : null;

			if (!string.IsNullOrEmpty(startMissionId))
			{
				mMissionsList.DefaultKey = startMissionId;
			}

			//if the missions controller already exists it doesn't call on object created as it doesn't get
			//put in the context
			//this is fixes that

			if (mMissionController != null)
			{
				mMissionController.OnMissionsChanged -= LoadMissionList;
				mMissionController = null;
			}

			mMissionController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();

			mMissionController.OnMissionsChanged += LoadMissionList;

			LoadMissionList();

			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimissions"));

		}

		private void LoadMissionList()
		{
			List<string> missionList = new List<string>();
			int num = 0;
			foreach(string key in mMissionController.CurrentContext.Keys)
			{
				// Only MIS_ and SCRIPT_ keys with a non-empty state other than claim or hide are
				// listed, and complete ones are listed but not counted; for example, states
				// visible, complete and claim list two missions and count one.
				if(key.Contains("MIS_") || key.Contains("SCRIPT_"))
				{
					Lib.Engine.GameData.Context missionContextItem = mMissionController.CurrentContext.Get(key);

					string state;
					if(missionContextItem.TryGetValue("state", out state))
					{
						if(!string.IsNullOrEmpty(state) && state != "claim" && state != "hide")
						{
							missionList.Add(mMissionController.FullContextStr + "." + key);

							if(state != "complete")
							{
								num++;
							}
						}
					}
				}

			}

			if(mNumMissions >= 0 && num > mNumMissions)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimissionnew"));
			}
			mNumMissions = num;

			// Builds the tabs once; later changes go through ReloadList, which keeps existing
			// tabs.
			if(!mInitialised)
			{
				mMissionsList.InitListFromData(missionList.ToArray());
				mInitialised = true;
			}
			else
			{
				mMissionsList.ReloadList(missionList.ToArray());
			}

			//refreshing the missions list means we can remove mission events from the view
			Singleton<RootView>.Inst.RemoveMissionsFromNotifications();
		}

		private void OnDestroy()
		{
			if (mMissionController != null)
			{
				mMissionController.OnMissionsChanged -= LoadMissionList;
				mMissionController = null;
			}
		}
	
	}
}
