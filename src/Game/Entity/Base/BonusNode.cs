/*
 * Grid object for a bonus node that adds sounds and click selection to BaseObject. Controller
 * messages and state changes drive sounds, and each state change also asks the controller to
 * refresh the context menu. Input takes the path OnInputChanged, then BaseInput, then
 * IsBonusNodeSelect, then BonusNodeSelect. It is only handled while the current view is a
 * BaseView, and it opens the context menu for this node on a left click that was not a drag.
 */
using System;
using Game.Controllers;
using Game.Controllers.Interfaces;
using Game.Descriptor;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Event;

namespace Game.Entity.Base
{
    public class BonusNode : BaseObject
    {

        /// <summary>
        /// Created on the first selection and reused for later selections.
        /// </summary>
        private SoundInitParams mSoundInitParams_Select;

        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            // The same null check guards the removal in ClearControllerEvents, so subscription and
            // removal stay paired.
            if (mController != null)
            {
                mController.OnMessageForView += OnMessageFromController;
            }
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            if (mController != null)
            {
                mController.OnMessageForView -= OnMessageFromController;
            }
        }

        public override bool OnEnter()
        {
            return false;
        }

        public override bool OnLeave()
        {
            return false;
        }

        public override void SetState(String label)
        {
            // This check must come before base.SetState, while mCurrentState still holds the
            // previous state. The sound plays only on a direct change from "low" to "depleted".
            if(label == "depleted" && mCurrentState == "low")
            {
                Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(
                    Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiasteroiddepleted"));
            }
            base.SetState(label);
        }

        protected override void OnStateChanged(String label)
        {
            base.OnStateChanged(label);
            Controller.TriggerContextMenuStateChange();
        }

        public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
        {
            // Only the AsteroidDisposed message plays a sound; other messages are ignored here.
            if(message == ObjectController.MessageForView.AsteroidDisposed)
            {
                Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(
                    Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiasteroiddispose"));
            }

        }

        public override bool OnInputChanged(Int32 action)
        {
            // Input is only handled while the current view is a BaseView; otherwise it returns
            // false.
            if(Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView != null
                && Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView is BaseView)
            {
                return BaseInput(action);
            }
            return false;
        }

        public Boolean BaseInput(int action)
        {
            if (IsBonusNodeSelect(action))
            {
                return BonusNodeSelect();
            }
            return false;
        }

        private Boolean IsBonusNodeSelect(Int32 action)
        {
            // A press counts only when it is left_clipped_shot and the pointer was not dragged, so
            // panning across the node does not select it.
            return action == (Int32)GameAction.left_clipped_shot
                && !Lib.Core.Utils.Singleton<InputManager>.Inst.HasBeenDragged();
        }

        private Boolean BonusNodeSelect()
        {
            // Records the handled action on the InputManager singleton.
            Lib.Core.Utils.Singleton<InputManager>.Inst.LastProcessedAction = "BonusNodeSelect";
            // With no mView there is no menu and no sound, but the method still returns true, so
            // the action counts as handled.
            if (mView != null)
            {
                if (mView is BaseView)
                {
                    ((BaseView) mView).SetContextMenuTarget(this);
                }

                if (mSoundInitParams_Select == null)
                {
                    mSoundInitParams_Select = Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectmodule",this);
                }
                PlaySoundWithPosition(mSoundInitParams_Select);
            }

            return true;
        }

        private void PlaySoundWithPosition(SoundInitParams sip)
        {
            // Moves the sound to the node's current Pos before each play, so a cached
            // SoundInitParams follows the node.
            sip.SetPos(MathUtils.ToVector3(Pos));

            Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(sip);
        }

        /// <summary>
        /// For the "name" key, matches value against type.friendlyName from the current context. A
        /// missing context or key gives false. Every other key is passed to the base class.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch(key)
            {
                case("name"):
                    string frndName;
                    if(CurrentContext != null 
                        && CurrentContext.TryGetValue("type.friendlyName", out frndName)
                        && frndName == value)
                    {
                        return true;
                    }
                    break;
                default:
                    return base.HasAudioProperty(key, value);
            }
            return false;
        }

    }
}
