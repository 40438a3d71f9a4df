/*
 * Lets the player edit an alliance's name, tag, description and public flag, starting from the
 * current values read from the shared context under instances.base.BaseAlliance.current.info. Name
 * and tag edits are debounced: each change restarts a timer, and when the timer runs out in
 * Update, a locally valid value is sent to the alliance manager for an availability check. The
 * answer comes back through OnNameChecked or OnTagChecked. Four flags record which fields are
 * ready to submit, and UpdateAcceptEnabled turns them into the state of two accept buttons.
 * EditAlliance sends one message per ready group, adopts the sent values as the new originals and
 * clears every flag.
 */
using Game.UIControllers.AllianceDialog.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Assets.Game.Src.Game.Comms.Messages;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Game.Controllers;

namespace Game.UIControllers.AllianceDialog.Components.Edit
{
    public class AllianceEditContent : DialogController
    {
        [SerializeField]
        private UIInput mName;
        [SerializeField]
        private UIInput mTag;
        [SerializeField]
        private UIInput mDescription;
        [SerializeField]
        private MultiStateButton mPublic;
        [SerializeField]
        private AllianceInputValidator mInputValidator;
        [SerializeField]
        private MultiStateButton mAccept;
        [SerializeField]
        private MultiStateButton mAcceptCost;
        /// <summary>
        /// Seconds of typing pause before a name or tag is checked; each edit resets the countdown
        /// to this value.
        /// </summary>
        [SerializeField]
        private float mCheckDelay;
        [SerializeField]
        private bool mPublicByDefault = true;
        /// <summary>
        /// Colliders that Awake switches on through UpdateInputEnabled.
        /// </summary>
        [SerializeField]
        private Collider[] mInputColliders;

        [SerializeField]
        private AllianceInputFeedback mNameFeedback;
        [SerializeField]
        private AllianceInputFeedback mTagFeedback;

        /// <summary>
        /// Set only by a positive availability answer for the text currently typed; cleared on
        /// every edit and after submitting.
        /// </summary>
        private bool mNameOk;
        private bool mTagOk;
        /// <summary>
        /// True while the public toggle differs from mOriginalPublic, or the description differs
        /// from mOriginalDesc; these two drive the plain accept button.
        /// </summary>
        private bool mPublicOk;
        private bool mDesriptionOk;

        /// <summary>
        /// Countdowns in seconds, where zero means no check is pending; Update decrements them by
        /// the frame delta.
        /// </summary>
        private float mNameCheckTimer;
        private float mTagCheckTimer;

        /// <summary>
        /// Values last loaded from the context or last submitted; used to detect changes, and in
        /// EditAlliance as fallbacks for an empty name or tag.
        /// </summary>
        private string mOriginalName = string.Empty;
        private string mOriginalTag = string.Empty;
        private string mOriginalDesc = string.Empty;
        private bool mOriginalPublic = false;

        /// <summary>
        /// Kept so that the same delegate instances can be removed from the inputs' onChange lists
        /// in OnDestroy.
        /// </summary>
        private EventDelegate mNameChangedEvent;
        private EventDelegate mTagChangedEvent;
        private EventDelegate mDescChangedEvent;

        protected override void Awake()
        {
            // The validator is initialized first because the length limits and validate callbacks
            // set below come from it.
            mInputValidator.Init();
            UpdateAcceptEnabled();
            UpdateInputEnabled();
            mPublic.Selected = mPublicByDefault;

            // Each field is capped at the validator's maximum length and filtered by its per-field
            // validate callback.
            mName.characterLimit = mInputValidator.NameLengthMax;
            mName.onValidate += mInputValidator.AllianceNameValidate;
            mTag.characterLimit = mInputValidator.TagLengthMax;
            mTag.onValidate += mInputValidator.AllianceTagValidate;
            mDescription.characterLimit = mInputValidator.DescLengthMax;
            mDescription.onValidate += mInputValidator.AllianceDescriptionValidate;
            // Availability answers from the alliance manager arrive as events on the shared
            // alliance controller.
            Singleton<RootView>.Inst.AllianceControl.OnNameChecked += OnNameChecked;
            Singleton<RootView>.Inst.AllianceControl.OnTagChecked += OnTagChecked;

            // NGUI's EventDelegate binds by method name, so these strings must match the private
            // handler names below.
            mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
            mName.onChange.Add(mNameChangedEvent);
            mTagChangedEvent = new EventDelegate(this, "OnTagChanged");
            mTag.onChange.Add(mTagChangedEvent);
            mDescChangedEvent = new EventDelegate(this, "OnDescChanged");
            mDescription.onChange.Add(mDescChangedEvent);

            mPublic.OnSelectedChanged += ChangePublicAlliance;

            mNameFeedback.SetNone();
            mTagFeedback.SetNone();

            // A missing context value falls back to an empty string.
            if (!Context.Root.TryGetValue("instances.base.BaseAlliance.current.info.name", out mOriginalName))
            {
                mOriginalName = string.Empty;
            }
            if (!Context.Root.TryGetValue("instances.base.BaseAlliance.current.info.tag", out mOriginalTag))
            {
                mOriginalTag = string.Empty;
            }
            if (!Context.Root.TryGetValue("instances.base.BaseAlliance.current.info.description", out mOriginalDesc))
            {
                mOriginalDesc = string.Empty;
            }
            // The public flag is stored as an int, and only 1 counts as public; if the value is
            // absent, mOriginalPublic keeps its initial false.
            int p = 0;
            if (!Context.Root.TryGetValue("instances.base.BaseAlliance.current.info.public", out p))
            {
                p = 1;
            }
            else
            {
                mOriginalPublic = (p == 1);
            }

            // Current values are shown as placeholder text, and elsewhere an empty name or tag is
            // treated as keeping the original.
            mName.defaultText = mOriginalName;
            mTag.defaultText = mOriginalTag;
            mDescription.defaultText = mOriginalDesc;
            mPublic.Selected = mOriginalPublic;
        }

        protected override void OnDestroy()
        {
            // Unhooks from the singleton's events so they stop reaching this destroyed object.
            mName.onValidate -= mInputValidator.AllianceNameValidate;
            mTag.onValidate -= mInputValidator.AllianceTagValidate;
            mDescription.onValidate -= mInputValidator.AllianceDescriptionValidate;
            Singleton<RootView>.Inst.AllianceControl.OnNameChecked -= OnNameChecked;
            Singleton<RootView>.Inst.AllianceControl.OnTagChecked -= OnTagChecked;

            mName.onChange.Remove(mNameChangedEvent);
            mTag.onChange.Remove(mTagChangedEvent);

            base.OnDestroy();
        }

        private void Update()
        {
            // Both timers work the same way: when a timer crosses zero it is clamped to 0, so the
            // check fires once. Example with mCheckDelay 0.5: edits at 0.0 and 0.3 each reset the
            // timer to 0.5, so the check goes out at about 0.8.
            float dt = TimeManager.GetDt();
            if (mNameCheckTimer > 0)
            {
                mNameCheckTimer -= dt;
                if (mNameCheckTimer <= 0)
                {
                    mNameCheckTimer = 0;
                    string n = currentName();
                    // Only text that passes local validation is sent to the manager; otherwise it
                    // is marked unavailable at once, without a request.
                    if (mInputValidator.AllianceNameValid(n))
                    {
                        Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(
                            AllianceMessage.AllianceClient2ManagerCheckName(
                                Singleton<Config>.Inst.USER_ID,
                                n));
                    }
                    else
                    {
                        mNameFeedback.SetUnavailable();
                    }
                }
            }
            if (mTagCheckTimer > 0)
            {
                mTagCheckTimer -= dt;
                if (mTagCheckTimer <= 0)
                {
                    mTagCheckTimer = 0;
                    string n = currentTag();
                    if (mInputValidator.AllianceTagValid(n))
                    {
                        Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(
                            AllianceMessage.AllianceClient2ManagerCheckTag(
                                Singleton<Config>.Inst.USER_ID,
                                n));
                    }
                    else
                    {
                        mTagFeedback.SetUnavailable();
                    }
                }
            }
        }

        /// <summary>
        /// Name and tag are trimmed before they are checked, compared and sent; the description is
        /// used untrimmed.
        /// </summary>
        private string currentTag()
        {
            return mTag.value.Trim();
        }

        private string currentName()
        {
            return mName.value.Trim();
        }

        private string currentDescription()
        {
            return mDescription.value;
        }

        /// <summary>
        /// Sends the edits in up to three messages. Name and tag go together when either passed its
        /// check, and an empty field is replaced by its original: for example, tag ABC with the
        /// name left empty sends mOriginalName and ABC, and then sets the busy flag to 1 in the
        /// context. The description and public flag are sent only when they differ from the
        /// originals. Afterwards all four flags and both feedback markers are reset and the buttons
        /// recomputed.
        /// </summary>
        public void EditAlliance()
        {
            bool pub = mPublic.Selected;
            string tName = currentName();
            string tTag = currentTag();
            string tDesc = currentDescription();
            if (mNameOk || mTagOk)
            {
                RootView rv = Singleton<RootView>.Inst;
                rv.BaseComms.SendAllianceCommand(
                    AllianceMessage.AllianceClient2BaseName(
                        tName != string.Empty ? tName : mOriginalName,
                        tTag != string.Empty ? tTag : mOriginalTag));
                if (tName != string.Empty)
                {
                    mOriginalName = tName;
                }
                if (tTag != string.Empty)
                {
                    mOriginalTag = tTag;
                }
                Context.Root["instances.base.BaseAlliance.busy"] = 1;
            }
            if (mDesriptionOk && mOriginalDesc != tDesc)
            {
                RootView rv = Singleton<RootView>.Inst;
                rv.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseDescription(tDesc));
                mOriginalDesc = tDesc;
            }
            if (mPublicOk)
            {
                RootView rv = Singleton<RootView>.Inst;
                rv.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BasePublic(pub));
                mOriginalPublic = pub;
            }
            mNameOk = false;
            mTagOk = false;
            mDesriptionOk = false;
            mPublicOk = false;
            mNameFeedback.SetNone();
            mTagFeedback.SetNone();
            UpdateAcceptEnabled();
        }

        /// <summary>
        /// Runs on every toggle change; toggling back to the original value clears the flag again.
        /// </summary>
        public void ChangePublicAlliance()
        {
            if (mPublic.Selected != mOriginalPublic)
            {
                mPublicOk = true;
            }
            else
            {
                mPublicOk = false;
            }
            UpdateAcceptEnabled();
        }

        /// <summary>
        /// mAccept is enabled by a changed public flag or description. mAcceptCost is enabled when
        /// each of name and tag is either empty or confirmed available; for example, a confirmed
        /// name with a typed but unchecked tag leaves it disabled. Only one button is visible:
        /// mAcceptCost once either name or tag is confirmed, mAccept otherwise.
        /// </summary>
        private void UpdateAcceptEnabled()
        {
            mAccept.ButtonEnabled = mPublicOk || mDesriptionOk;
            mAcceptCost.ButtonEnabled = ((mTagOk && currentTag() != string.Empty) || currentTag() == string.Empty) &&
                ((mNameOk && currentName() != string.Empty) || currentName() == string.Empty);
            if (mTagOk || mNameOk)
            {
                mAccept.gameObject.SetActive(false);
                mAcceptCost.gameObject.SetActive(true);
            }
            else
            {
                mAccept.gameObject.SetActive(true);
                mAcceptCost.gameObject.SetActive(false);
            }
        }

        private void UpdateInputEnabled()
        {
            for (int i = 0; i < mInputColliders.Length; ++i)
            {
                mInputColliders[i].enabled = true;
            }
        }

        /// <summary>
        /// Any edit discards the previous answer. Text that is too short gets immediate feedback
        /// and cancels a pending check; longer text restarts the debounce timer.
        /// </summary>
        private void OnNameChanged()
        {
            mNameOk = false;
            UpdateAcceptEnabled();

            if (mInputValidator.AllianceNameShort(currentName()))
            {
                mNameCheckTimer = 0;
                mNameFeedback.SetShort();
            }
            else
            {
                mNameCheckTimer = mCheckDelay;
                mNameFeedback.SetProcessing();
            }
        }

        private void OnTagChanged()
        {
            mTagOk = false;
            UpdateAcceptEnabled();

            if (mInputValidator.AllianceTagShort(currentTag()))
            {
                mTagCheckTimer = 0;
                mTagFeedback.SetShort();
            }
            else
            {
                mTagCheckTimer = mCheckDelay;
                mTagFeedback.SetProcessing();
            }
        }

        /// <summary>
        /// Typing the original description back clears the flag.
        /// </summary>
        private void OnDescChanged()
        {
            if (currentDescription() != mOriginalDesc)
            {
                mDesriptionOk = true;
            }
            else
            {
                mDesriptionOk = false;
            }
            UpdateAcceptEnabled();
        }

        /// <summary>
        /// Answers are matched to the text now in the field, so a reply for an older value is
        /// ignored and cannot mark newer text as available.
        /// </summary>
        private void OnNameChecked(bool ok, string name)
        {
            if (name == currentName())
            {
                mNameOk = ok;
                UpdateAcceptEnabled();
                if (ok)
                {
                    mNameFeedback.SetAvailable();
                }
                else
                {
                    mNameFeedback.SetUnavailable();
                }
            }
        }

        private void OnTagChecked(bool ok, string tag)
        {
            if (tag == currentTag())
            {
                mTagOk = ok;
                UpdateAcceptEnabled();
                if (ok)
                {
                    mTagFeedback.SetAvailable();
                }
                else
                {
                    mTagFeedback.SetUnavailable();
                }
            }
        }
    }
}
