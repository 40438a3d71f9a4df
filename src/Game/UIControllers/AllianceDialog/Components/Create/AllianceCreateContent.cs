/*
 * Runs the create-alliance form. Each edit of the name or tag clears its ok flag and, if the text
 * is long enough, restarts a countdown. When the countdown runs out in Update, the trimmed text is
 * checked locally and, if valid, sent to the alliance manager for an availability check. Replies
 * update the ok flags and the feedback only when they match the current text. The accept button
 * and createAlliance both need the level, name and tag flags all true, and OnDestroy removes each
 * handler that Awake attaches.
 */
using UnityEngine;

using System;

using Lib.Core.Utils;

using Lib.Engine.GameData;

using Game.Comms.Hydra;
using Game.Utils;
using Game.Controllers.Base;


using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Assets.Game.Src.Game.Comms.Messages;
using Game.Entity;

namespace Game.UIControllers.AllianceDialog.Components.Create
{

  public class AllianceCreateContent : TabContent
  {
    private const string mNameDefaultValue = "[/s.alliance_create_name]";
    private const string mTagDefaultValue = "[/s.alliance_create_tag]";
    private const string mDescriptionDefaultValue = "[/s.alliance_create_desc]";

    [SerializeField]
    private bool mPublicByDefault = true;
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
    private float mCheckDelay;
    [SerializeField]
    private Collider[] mInputColliders;
    [SerializeField]
    private UIWidget mLevelLow;
    [SerializeField]
    private AllianceInputFeedback mNameFeedback;
    [SerializeField]
    private AllianceInputFeedback mTagFeedback;

    private int mCreateLevelMin;

    private bool mPlayerLevelOk;
    private bool mNameOk;
    private bool mTagOk;

    private float mNameCheckTimer = 0f;
    private float mTagCheckTimer = 0f;

    private EventDelegate mNameChangedEvent;
    private EventDelegate mTagChangedEvent;

    private void Awake() {

      // The validator is initialized first because the character limits set below come from its
      // context-backed values. A missing createLevelMin falls back to 0, so any non-negative
      // player level passes.
      mInputValidator.Init();
      mName.defaultText = Context.Root.Process(mNameDefaultValue);
      mTag.defaultText = Context.Root.Process(mTagDefaultValue);
      mDescription.defaultText = Context.Root.Process(mDescriptionDefaultValue);

      if (! Context.Root.TryGetValue("objects.BaseAlliance.createLevelMin",
				     out mCreateLevelMin)) {
	mCreateLevelMin = 0;
      }

      mPlayerLevelOk = RootView.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>().PlayerLevel >= mCreateLevelMin;
      NGUITools.SetActive(mLevelLow.gameObject, !mPlayerLevelOk);

      // Accept starts disabled because the name and tag flags begin false; the input colliders
      // follow the level gate.
      UpdateAcceptEnabled();
      UpdateInputEnabled();

      mPublic.Selected = mPublicByDefault;

      mName.characterLimit = mInputValidator.NameLengthMax;
      mName.onValidate += mInputValidator.AllianceNameValidate;

      mTag.characterLimit = mInputValidator.TagLengthMax;
      mTag.onValidate += mInputValidator.AllianceTagValidate;

      mDescription.characterLimit = mInputValidator.DescLengthMax;
      mDescription.onValidate += mInputValidator.AllianceDescriptionValidate;

      RootView.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>().OnLevelChanged += OnPlayerLevelChanged;
      
      RootView.Inst.AllianceControl.OnNameChecked += OnNameChecked;

      RootView.Inst.AllianceControl.OnTagChecked += OnTagChecked;

      // The delegate finds the handler by its method name, so renaming OnNameChanged or
      // OnTagChanged breaks it. The instances are kept so OnDestroy can remove them.
      mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
      mName.onChange.Add(mNameChangedEvent);

      mTagChangedEvent = new EventDelegate(this, "OnTagChanged");
      mTag.onChange.Add(mTagChangedEvent);

      mNameFeedback.SetNone();
      mTagFeedback.SetNone();
    }

    private void OnDestroy() {

	mName.onValidate -= mInputValidator.AllianceNameValidate;
	mTag.onValidate -= mInputValidator.AllianceTagValidate;
	mDescription.onValidate -= mInputValidator.AllianceDescriptionValidate;

	RootView.Inst.BaseControl.FindFirstObj<BasePlayerInfoController>().OnLevelChanged -= OnPlayerLevelChanged;

	RootView.Inst.AllianceControl.OnNameChecked -= OnNameChecked;
	
	RootView.Inst.AllianceControl.OnTagChecked -= OnTagChecked;

	mName.onChange.Remove(mNameChangedEvent);
	mTag.onChange.Remove(mTagChangedEvent);
    }

    /// <summary>
    /// Each countdown fires once. On reaching zero the timer is pinned at 0, so no further check
    /// happens until the next edit. A name or tag that fails local validation is marked unavailable
    /// without contacting the server.
    /// </summary>
    private void Update() {

      float dt = TimeManager.GetDt();

      if (mNameCheckTimer > 0.0f) {
	mNameCheckTimer -= dt;
	if (mNameCheckTimer <= 0.0f) {
	  mNameCheckTimer = 0.0f;
	  string name = currentName();
	  if (mInputValidator.AllianceNameValid(name)) {
	    RootView.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckName(Config.Inst.USER_ID, name));
	  } else {
	    mNameFeedback.SetUnavailable();
	  }
	}
      }

      if (mTagCheckTimer > 0.0f) {
	mTagCheckTimer -= dt;
	if (mTagCheckTimer <= 0.0f) {
	  mTagCheckTimer = 0.0f;
	  string tag = currentTag();
	  if (mInputValidator.AllianceTagValid(tag)) {
	    RootView.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerCheckTag(Config.Inst.USER_ID, tag));
	  } else {
	    mTagFeedback.SetUnavailable();
	  }
	}
      }
    }

    /// <summary>
    /// Name and tag are trimmed before every check, reply comparison and create request, so " Foo "
    /// and "Foo" count as the same text; the description is sent untrimmed.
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
    /// Does nothing unless all three flags hold. After sending, both flags are cleared so the
    /// button disables, and a second press cannot resend until new checks succeed. The busy value
    /// in the context is set to 1.
    /// </summary>
    public void createAlliance()
    {
      if (mPlayerLevelOk && mNameOk && mTagOk) {
	bool isPublic = mPublic.Selected;
	string name = currentName();
	string tag = currentTag();
	string description = currentDescription();

	RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseCreate(AllianceMessage.AllianceDetails(name, tag, isPublic, description)));

	mNameOk = false;
	mTagOk = false;

	UpdateAcceptEnabled();

	Context.Root["instances.base.BaseAlliance.busy"] = 1;
      }
    }

    private void UpdateAcceptEnabled() {
      mAccept.ButtonEnabled = mPlayerLevelOk && mNameOk && mTagOk;
    }

    private void UpdateInputEnabled() {
      for (int i = 0; i < mInputColliders.Length; i++) {
	mInputColliders[i].enabled = mPlayerLevelOk;
      }
    }

    private void OnPlayerLevelChanged(int playerLevel) {
      mPlayerLevelOk = playerLevel >= mCreateLevelMin;
      NGUITools.SetActive(mLevelLow.gameObject, !mPlayerLevelOk);
      UpdateAcceptEnabled();
      UpdateInputEnabled();
    }

    /// <summary>
    /// With a check delay of 1.5, each keystroke resets the timer to 1.5, so a request goes out
    /// only once 1.5 has elapsed on the timer with no further edits. Text below the minimum cancels
    /// any pending check and shows the short state.
    /// </summary>
    private void OnNameChanged() {
      mNameOk = false;
      UpdateAcceptEnabled();
      // don't send the request right away, wait a second or two and then send an update, if need be

      if (mInputValidator.AllianceNameShort(currentName())) {
	mNameCheckTimer = 0.0f;
	mNameFeedback.SetShort();
      } else {
	mNameCheckTimer = mCheckDelay;
	mNameFeedback.SetProcessing();
      }
    }

    private void OnTagChanged() {
      mTagOk = false;
      UpdateAcceptEnabled();

      if (mInputValidator.AllianceTagShort(currentTag())) {
	mTagCheckTimer = 0.0f;
	mTagFeedback.SetShort();
      } else {
	mTagCheckTimer = mCheckDelay;
	mTagFeedback.SetProcessing();
      }
    }

    /// <summary>
    /// A reply for text that has since changed is dropped. The flag stays false and the processing
    /// state stays until the newer check answers.
    /// </summary>
    private void OnNameChecked(bool ok, string name) {
      if (name == currentName()) {
	mNameOk = ok;
	UpdateAcceptEnabled();
	if (ok) {
	  mNameFeedback.SetAvailable();
	} else {
	  mNameFeedback.SetUnavailable();
	}
      }
    }

    private void OnTagChecked(bool ok, string tag) {
      if (tag == currentTag()) {
	mTagOk = ok;
	UpdateAcceptEnabled();
	if (ok) {
	  mTagFeedback.SetAvailable();
	} else {
	  mTagFeedback.SetUnavailable();
	}
      }
    }
  }
}
