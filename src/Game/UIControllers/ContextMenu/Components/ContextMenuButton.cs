/*
 * Drives a single context menu button. Setting its type picks a click sound bank and a script id,
 * and EnableButton greys the button out and silences its sound. SetUpdateStates gives the button a
 * list of conditional states, and the binding tokens found in their causes become the bind string
 * of a ContextBindDispatchComponent, whose updates call HandleOnBindUpdate. That handler checks
 * the states in order and applies the first one that holds, hiding or disabling the button and
 * posting its reason to the root context menu, or restores the button when none holds.
 */
using UnityEngine;
using System;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Script;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Game.Entity;

namespace Game.UIControllers.ContextMenu.Components
{
    public sealed class ContextMenuButton : MonoBehaviour
    {
        [SerializeField]
        ContextBindDispatchComponent BindDispatchComponent;
        [SerializeField]
        GameObject ScriptTriggerBreadcrumb;
        
        public UILabel mButtonLabel;
        public MultiStateButton mButton;

        UISoundScript mSoundScript = null;
        ScriptIDComponent mScriptId = null;
        /// <summary>
        /// Null, or an array whose causes held no bindings; in both cases the bind string is empty
        /// and HandleOnBindUpdate does nothing.
        /// </summary>
        global::Game.Descriptor.UIMobile.MobileContextMenuDescr.UpdateStates[] mCurrentButtonStates = null;
        ContextMenuController.ContextButton mButtonType;

        public ContextMenuController.ContextButton ButtonType
        {
            get { return mButtonType; }
            // The sound and script id are refreshed on every assignment.
            set { mButtonType =value; UpdateButtonSound(value); UpdateScriptID(); }
        }

        public string Label
        {
            get { return mButtonLabel.text; }
            set { mButtonLabel.text = value;}
        }

        public bool IsEnabled
        {
            get { return mButton.ButtonEnabled; }
        }

        public void EnableButton(bool value)
        {
            mButton.ButtonEnabled = value;
            // A disabled button is drawn at 20% opacity and its sound script is switched off.
            if (value)
            {
                GetComponent<UIWidget>().alpha = 1;
                if (mSoundScript != null)
                    mSoundScript.enabled = true;
            }
            else
            {
                GetComponent<UIWidget>().alpha = 0.2f;
                if (mSoundScript != null)
                    mSoundScript.enabled = false;
            }
        }

        public void EnableBreadcrumb(bool enabled)
        {
            if(ScriptTriggerBreadcrumb == null)
                return;

            ScriptTriggerBreadcrumb.SetActive(enabled);
        }

        void UpdateScriptID()
        {
            if (mScriptId == null)
            {
                mScriptId = GetComponent<ScriptIDComponent>();
                if (mScriptId == null)
                    mScriptId = gameObject.AddComponent<ScriptIDComponent>();
            }

            // Produces ids such as "contextMenu.Build" from the enum member name, adding a
            // ScriptIDComponent first if the object has none.
            mScriptId.ScriptID = StringUtil.EmptyStringBuilder.Append("contextMenu.").Append(mButtonType).ToString();
        }

        void Awake()
        {
            if (BindDispatchComponent != null)
            {
                // Removing the handler before adding it keeps it attached once.
                BindDispatchComponent.OnBindUpdate -= HandleOnBindUpdate;
                BindDispatchComponent.OnBindUpdate += HandleOnBindUpdate;
            }
        }

        void UpdateButtonSound(ContextMenuController.ContextButton type)
        {
            if (mSoundScript == null)
            {
                mSoundScript = gameObject.GetComponent<UISoundScript>();
                // Buttons without a UISoundScript get no sound bank and are skipped.
                if (mSoundScript == null)
                    return;
            }

            string refBank = GetSoundBankName(type);
            // GenerateSips runs only when the bank actually changes.
            if (refBank != mSoundScript.ClickBankName)
            {
                mSoundScript.ClickBankName = refBank;
                mSoundScript.GenerateSips();
            }
        }

        public string GetSoundBankName(ContextMenuController.ContextButton type)
        {
            switch (type)
            {
                case ContextMenuController.ContextButton.Construct:
                    return "uibuttonbuild";
                case ContextMenuController.ContextButton.Build:
                    return "uibuttonshipyard";
                case ContextMenuController.ContextButton.Research:
                    return "uibuttonresearch";
                case ContextMenuController.ContextButton.Manage_Fleet:
                    return "uibuttonbasefleet";
                case ContextMenuController.ContextButton.View:
                    return "uibattlejoin";
                // Types without a bank of their own fall back to "uiselect".
                default:
                    return "uiselect";
            }
        }

        public void SetUpdateStates(global::Game.Descriptor.UIMobile.MobileContextMenuDescr.UpdateStates[] states)
        {
            // When no component was assigned, the one on this object is used and subscribed here,
            // because Awake had nothing to hook.
            if (BindDispatchComponent ==null)
            {
                BindDispatchComponent = gameObject.GetComponent<ContextBindDispatchComponent>();
                BindDispatchComponent.OnBindUpdate += HandleOnBindUpdate;
            }
            // Clearing the bind string and showing the button enabled resets whatever state a
            // previous use left, before the new states are applied.
            BindDispatchComponent.SetBindString(string.Empty);
            NGUITools.SetActive(gameObject, true);
            EnableButton(true);

            if (states == null)
            {
                mCurrentButtonStates = null;
                return;
            }

            mCurrentButtonStates = states;
            System.Collections.Generic.List<string> bindings = new System.Collections.Generic.List<string>();
            for (int i = 0; i < mCurrentButtonStates.Length; ++i)
            {
                // Every state's cause is scanned with ContextMenuController.BindExpression, and
                // each distinct match is kept once, in first-seen order, before all of them are
                // concatenated into one bind string. Example: causes yielding t1 and t2, then t2
                // again, give bindings [t1, t2].
                System.Text.RegularExpressions.MatchCollection matches = ContextMenuController.BindExpression.Matches(mCurrentButtonStates[i].Cause);
                foreach (System.Text.RegularExpressions.Match nextMatch in matches)
                {
                    if (!bindings.Contains(nextMatch.Value))
                        bindings.Add(nextMatch.Value);
                }
            }

            System.Text.StringBuilder builder = StringUtil.EmptyStringBuilder;
            for (int i = 0; i < bindings.Count; ++i)
            {
                builder.Append(bindings[i]);
            }
            BindDispatchComponent.SetBindString(builder.ToString());
        }

        void HandleOnBindUpdate(Lib.Engine.GameData.Context context)
        {
            // An empty bind string means there are no states to check, which also keeps the loop
            // from reading a null mCurrentButtonStates.
            if (BindDispatchComponent.GetBindString() != string.Empty)
            {
                for (int i = 0; i < mCurrentButtonStates.Length; ++i)
                {
                    // The first matching state wins, and the later states are not checked.
                    if (mCurrentButtonStates[i].Expression((IContext)context))
                    {
                        // Actions other than hide and disable leave the button as it is, but they
                        // still post the reason and stop the search.
                        if (mCurrentButtonStates[i].Action == "hide")
                        { 
                            NGUITools.SetActive(gameObject, false);
                        }
                        else if (mCurrentButtonStates[i].Action == "disable")
                        {
                            EnableButton(false);
                        }

                        if (!string.IsNullOrEmpty(mCurrentButtonStates[i].Reason))
                        {
                            Singleton<RootView>.Inst.ContextMenu.AddLabelText(mCurrentButtonStates[i].Reason, false, string.Empty, true);
                        }

                        return;
                    }
                }

                //No state is found, reset this button.
                NGUITools.SetActive(gameObject, true);
                EnableButton(true);
            }
        }
    }
}
