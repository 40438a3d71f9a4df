/*
 * Drives a HUD button that shows one mission from the MissionsController context, inside a panel
 * that opens and closes in two tween stages. The mission list is rebuilt on Awake, on OnEnable, on
 * the controller's change events and on context bind updates. The choice goes to a completed
 * mission first, then the last selected mission, then the first remaining valid mission. The open
 * state is stored in the "interface.missionbutton" client setting, and Awake reopens the panel
 * when it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Missions;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;

public class MissionsHUDButton : MonoBehaviour
{
    private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MissionsHUDButton));
    [SerializeField] private MultiStateButton mButton;
    [SerializeField] private UIPlayTween mContainerTween;
    [SerializeField] private TweenAlpha mContentsTween;
    [SerializeField] private UISprite mAlertSprite;
    [SerializeField] private ContextLabelComponent mLabel;

    [SerializeField] private ContextBindDispatchComponent mBindDispatch;

    private MissionsController mMissionController;

    private bool mOpen;
    private bool mTweening;
    private string mCurrentMission = string.Empty;

    private List<string> mValidCompletedMissions = new List<string>();
    private List<string> mValidMissions = new List<string>();

    protected virtual void Awake()
    {
        RegisterMissionsController();

        // Cleared before the first load, so that load falls back to "none" for the last selected
        // mission.
        Context.Root["hud.lastSelectedMission"] = string.Empty;

        mBindDispatch.OnBindUpdate += OnTargetMissionChanged;

        LoadMissionList();

        bool openOnLoadFlag = false;

        // If the setting cannot be read, openOnLoadFlag stays false and the panel starts closed.
        Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("interface.missionbutton", out openOnLoadFlag);

        if (openOnLoadFlag)
        {
            OnMissionsButtonPressed();
        }
    }

    protected virtual void OnDestroy()
    {
        mBindDispatch.OnBindUpdate -= OnTargetMissionChanged;

        UnregisterMissionsController();
    }

    protected virtual void OnEnable()
    {
        LoadMissionList();
    }

    //MissionController Registration
    private void RegisterMissionsController()
    {
        if (RootView.Inst.BaseControl != null) {
            // Unsubscribing first keeps repeated registration from attaching the handlers twice to
            // the same controller.
            UnregisterMissionsController();
            mMissionController = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();
            if (mMissionController != null) {
                mMissionController.OnMissionsChanged += LoadMissionList;
                mMissionController.OnCompletedMissionsChanged += OnCompletedMissionsChanged;
                mMissionController.OnDisposed += OnMissionsControllerDisposed;
            }
        }
    }

    private void UnregisterMissionsController()
    {
        if (mMissionController != null)
        {
            mMissionController.OnMissionsChanged -= LoadMissionList;
            mMissionController.OnCompletedMissionsChanged -= OnCompletedMissionsChanged;
            mMissionController.OnDisposed -= OnMissionsControllerDisposed;
        }
        mMissionController = null;
    }

    /// <summary>
    /// Drops the reference so that the next LoadMissionList tries to register with a new
    /// controller.
    /// </summary>
    private void OnMissionsControllerDisposed()
    {
        UnregisterMissionsController();
    }

    private void OnCompletedMissionsChanged(List<string> list)
    {
        LoadMissionList();
    }

    private void OnTargetMissionChanged(Context obj)
    {
        LoadMissionList();
    }

    //MissionList parsing
    private void LoadMissionList()
    {
        // Without a controller the lists are left untouched, so the previous display remains.
        if (mMissionController == null)
        {
            RegisterMissionsController();
            if (mMissionController == null)
            {
                return;
            }
        }
        // The completed count is kept from before the lists are cleared, so a newly finished
        // mission can be detected further down.
        int oldCompletedMissionsCount = mValidCompletedMissions.Count;
        mValidMissions.Clear();
        mValidCompletedMissions.Clear();

        string lastSelectedMission;
        if (!Context.Root.TryGetValue("hud.lastSelectedMission", out lastSelectedMission) || String.IsNullOrEmpty(lastSelectedMission)) {
            lastSelectedMission = "none";
        }


        //Parse the missions into one of the two lists
        foreach (string key in mMissionController.CurrentContext.Keys) {
            // Only keys containing "MIS_" or "SCRIPT_" count. A missing or empty state, "claim" or
            // "hide" excludes a mission. "complete" sends it to the completed list, and any other
            // state to the valid list.
            if (key.Contains("MIS_") || key.Contains("SCRIPT_")) {
                Context missionState = mMissionController.CurrentContext.Get(key);
                string stateValue;
                if (missionState.TryGetValue("state", out stateValue) && !string.IsNullOrEmpty(stateValue) && stateValue != "claim" && stateValue != "hide") {
                    if (stateValue == "complete") {
                        mValidCompletedMissions.Add(key);
                    }
                    else {
                        mValidMissions.Add(key);
                    }
                }
            }
        }

        //Determine which mission's data we are going to reflect
        if (mValidCompletedMissions.Count > 0) //if any missions are completed, show the most important one
        {
            log.Info("Showing completed mission: ", mValidCompletedMissions[0]);

            ActivateCompleteButton(true);
            SetDisplayedMission(mValidCompletedMissions[0]);
            // The panel opens automatically only when the completed count grew and the panel is
            // closed and not animating. For example, going from 0 to 1 completed missions opens
            // it, while staying at 1 does not.
            if (oldCompletedMissionsCount < mValidCompletedMissions.Count && !mOpen && !mTweening) {
                OnMissionsButtonPressed();
            }
        }
        else if (lastSelectedMission != "none" && mValidMissions.Contains(lastSelectedMission)) {
            log.Info("Showing last selected mission: ", lastSelectedMission);

            ActivateCompleteButton(true);
            SetDisplayedMission(lastSelectedMission);
        }
        else if (mValidMissions.Count > 0) //otherwise, show the remaining mission with the highest priority
        {
            log.Info("Showing highest priority mission: ", mValidMissions[0]);

            ActivateCompleteButton(true);
            SetDisplayedMission(mValidMissions[0]);
        }
        else //If no missions are completed and no missions left are valid, we need to set the label to "no missions".
        {
            log.Info("No missions to show");  
            // When no mission is shown, mCurrentMission keeps the last value it was given.
            ActivateCompleteButton(false);
        }
    }

    private void ActivateCompleteButton(bool value)
    {
        // Acts only when the alert state actually changes, so the label text is switched on
        // transitions and not on every reload.
        if (mAlertSprite.gameObject.activeSelf != value)
        {
            NGUITools.SetActive(mAlertSprite.gameObject, value);
            if (value) {
                mLabel.SetText("[type.shortDescripton]");
            }
            else {
                mLabel.SetText("[/s.no_missions_to_collect]");
            }
        }
    }

    private void SetDisplayedMission(string missionName)
    {
        // Points this object's context at the controller path plus "." plus the mission key, so
        // context-bound children show that mission.
        gameObject.SetContext(StringUtil.EmptyStringBuilder.Append(mMissionController.FullContextStr).Append(".").Append(missionName).ToString());
        mCurrentMission = missionName;
    }

    //TweenFunctions
    public void OnMissionsButtonPressed()
    {
        // Presses are ignored while a tween sequence is running. mTweening is cleared only by the
        // finish handlers below, once their sequence completes.
        if (mTweening)
        {
            return;
        }

        mOpen = !mOpen;
        mTweening = true;

        // The new state is saved at the start of the tween, before the animation finishes.
        Singleton<ClientSettingsManager>.Inst.SetSetting("interface.missionbutton", mOpen);
        if (mOpen)
        {
            mContainerTween.Play(mOpen);
        }
        else
        {
            mContentsTween.PlayReverse();
        }
    }

    /// <summary>
    /// Opening runs the container tween first and then fades the contents in. Closing ends here
    /// after the container tween, which clears mTweening.
    /// </summary>
    public void OnContainerTweenFinished()
    {
        if (mOpen)
        {
            mContentsTween.PlayForward();
        }
        else
        {
            mTweening = false;
        }
    }

    /// <summary>
    /// Closing fades the contents out first and then plays the container tween back. When opening,
    /// the fade-in finishing clears mTweening.
    /// </summary>
    public void OnAlphaTweenFinished()
    {
        if (!mOpen)
        {
            mContainerTween.Play(mOpen);
        }
        else
        {
            
            mTweening = false;
        }
    }

    public void OnMissionButtonPress()
    {
        // Opens the missions dialog for the displayed mission; the id is empty if no mission has
        // been displayed yet.
        RootView.Inst.SpawnMissionsDialog(mCurrentMission);
    }
}
