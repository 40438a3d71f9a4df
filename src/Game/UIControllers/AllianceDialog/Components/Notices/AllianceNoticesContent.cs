/*
 * Tab that shows and edits the alliance announcement and notice, read from the alliance info
 * context. The user's rank decides which field is editable; those who cannot edit see
 * profanity-filtered text. Typing switches a field into editing mode, which enables its Change and
 * Cancel buttons; Accept sends the text to the server and Cancel reloads it. A failed notice edit
 * reported by the alliance controller locks the notice's Change button until the user cancels.
 */
using System;
using System.Text;
using UnityEngine;

using Assets.Game.Src.Game.Comms.Messages;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;

using Game.Utils;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.AllianceDialog.Components.Notices {

	public class AllianceNoticesContent : TabContent {

		[SerializeField] UIInput mAnnounce;
		[SerializeField] UIInput mNotice;
		[SerializeField] AllianceInputValidator mInputValidator;
		[SerializeField] MultiStateButton mChangeAnnounce;
		[SerializeField] MultiStateButton mCancelAnnounce;
		[SerializeField] MultiStateButton mChangeNotice;
		[SerializeField] MultiStateButton mCancelNotice;
		[SerializeField] GameObject mAnnounceButtons;
		[SerializeField] GameObject mNoticeButtons;

		private bool mEditingAnnounce;
		private bool mEditingNotice;
		/// <summary>
		/// Time of the notice the current edit is based on; it is sent along with new notice text.
		/// </summary>
		private long mNoticeTime;
		private bool mCanEditAnnounce;
		private bool mCanEditNotice;
		/// <summary>
		/// Notice text last loaded or accepted, compared with the server's text to tell whether it
		/// changed during an edit.
		/// </summary>
		private string mNoticeText = string.Empty;
		/// <summary>
		/// Set after a failed notice edit; keeps Change disabled until OnNoticeCancel reloads the
		/// text.
		/// </summary>
		private bool mNoticeLocked;

		private EventDelegate mAnnounceInsertedEvent;
		private EventDelegate mNoticeInsertedEvent;

		private AllianceMemberController mUserMember;

		/// <summary>
		/// Validator limits are copied onto the inputs before use, and the insert events switch a
		/// field into editing mode on its first keystroke. OnPermissionsChanged at the end loads
		/// both texts and the button states.
		/// </summary>
		void Awake () {
			mInputValidator.Init ();
			mInputValidator.NoticeLinesMax = mNotice.label.maxLineCount;
			mAnnounce.characterLimit = mInputValidator.AnnounceLengthMax;
			mAnnounce.onValidate += mInputValidator.AllianceAnnounceValidate;
			mAnnounceInsertedEvent = new EventDelegate (this, "OnAnnounceInsert");
			mAnnounce.onInsert.Add (mAnnounceInsertedEvent);
			mNotice.characterLimit = mInputValidator.NoticeLengthMax;
			mNotice.onValidate += mInputValidator.AllianceNoticeValidate;
			mNoticeInsertedEvent = new EventDelegate (this, "OnNoticeInsert");
			mNotice.onInsert.Add (mNoticeInsertedEvent);
			RootView.Inst.AllianceControl.OnAllianceNoticeEditFailed += OnAllianceNoticeEditFailed;
			mUserMember = RootView.Inst.AllianceControl.FindUserMember ();
			if (mUserMember != null) {
				mUserMember.OnDisposed += OnUserMemberDisposed;
				mUserMember.OnRankChanged += OnPermissionsChanged;
			}
			OnPermissionsChanged ();
		}

		void OnDestroy () {
			mAnnounce.onValidate -= mInputValidator.AllianceAnnounceValidate;
			mNotice.onValidate -= mInputValidator.AllianceNoticeValidate;
			mAnnounce.onInsert.Remove (mAnnounceInsertedEvent);
			mNotice.onInsert.Remove (mNoticeInsertedEvent);
			RootView.Inst.AllianceControl.OnAllianceNoticeEditFailed -= OnAllianceNoticeEditFailed;
			if (mUserMember != null) {
				mUserMember.OnDisposed -= OnUserMemberDisposed;
				mUserMember.OnRankChanged -= OnPermissionsChanged;
			}
		}

		/// <summary>
		/// mUserMember is kept, so the repeat removal in OnDestroy has no effect on events that no
		/// longer hold these handlers.
		/// </summary>
		private void OnUserMemberDisposed() {
			mUserMember.OnDisposed -= OnUserMemberDisposed;
			mUserMember.OnRankChanged -= OnPermissionsChanged;
		}

		private void OnPermissionsChanged() {
			AllianceRankController rank = mUserMember != null ? mUserMember.FindRank() : null;
			// Only the leader may edit the announcement; the notice needs CHANGE_NOTICES. With no
			// member or no rank both stay read-only.
			mCanEditAnnounce = rank != null && rank.IsLeader;
			mCanEditNotice = rank != null && rank.HasPermission(AllianceRankController.Permissions.CHANGE_NOTICES);
			ResetAnnounceText ();
			ResetNoticeText ();
			UpdateButtons ();
		}

		private void ResetAnnounceText() {
			AllianceInfoController info;
			string announceText;
			if (!((info = RootView.Inst.AllianceControl.FindAllianceInfo()) != null && info.CurrentContext.TryGetValue("announce", out announceText))) {
				announceText = string.Empty;
			}
			// Editors see the raw text; everyone else sees the profanity-filtered version.
			mAnnounce.value = mCanEditAnnounce ? announceText : Singleton<ProfanityFilter>.Inst.FilterMessage(announceText);
		}

		/// <summary>
		/// Returns false when the notice or its time is missing, giving an empty string or 0 in its
		/// place; a time string that is not a number makes long.Parse throw.
		/// </summary>
		private bool NoticeTextAndTime(out string notice, out long time) {
			bool okay = true;
			AllianceInfoController info;
			if (!((info = RootView.Inst.AllianceControl.FindAllianceInfo()) != null && info.CurrentContext.TryGetValue("notices", out notice))) {
				notice = string.Empty;
				okay = false;
			}
			string strTime;
			if (!((info = RootView.Inst.AllianceControl.FindAllianceInfo()) != null && info.CurrentContext.TryGetValue("noticesTime", out strTime))) {
				time = 0;
				okay = false;
			} else {
				time = long.Parse(strTime);
			}
			return okay;
		}

		private void ResetNoticeText() {
			string noticeText;
			NoticeTextAndTime(out noticeText, out mNoticeTime);
			mNotice.value = mCanEditNotice ? noticeText : Singleton<ProfanityFilter>.Inst.FilterMessage(noticeText);
			mNoticeText = noticeText;
		}

		private void UpdateButtons() {
			mAnnounceButtons.SetActive(mCanEditAnnounce);
			mNoticeButtons.SetActive(mCanEditNotice);

			mAnnounce.readOnly = !mCanEditAnnounce;
			mNotice.readOnly = !mCanEditNotice;

			mChangeAnnounce.ButtonEnabled = mEditingAnnounce;
			mCancelAnnounce.ButtonEnabled = mEditingAnnounce;
			mChangeNotice.ButtonEnabled = mEditingNotice && !mNoticeLocked;
			mCancelNotice.ButtonEnabled = mEditingNotice;
		}

		private string currentAnnounce() {
			return mAnnounce.value.Trim ();
		}

		private string currentNotice() {
			return mNotice.value.Trim ();
		}

		public void OnNoticeAccept () {
			string notice;
			long time;
			// If the server's notice still equals the text this edit started from, the edit adopts
			// the server's current time.
			if (NoticeTextAndTime(out notice, out time) && notice == mNoticeText) {
				mNoticeTime = time;
			}
			mEditingNotice = false;
			mNoticeText = currentNotice ();
			// Nothing is sent when the trimmed input equals the server's notice.
			if (mNoticeText == notice)
			{
				mNoticeTime = time;
			}
			else
			{
				// Sent as Base64 of the UTF-8 bytes, e.g. "Hi" becomes "SGk=", together with the
				// time the edit was based on.
				string coded = Convert.ToBase64String (System.Text.Encoding.UTF8.GetBytes (mNoticeText));
				RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseNotice(mNoticeTime, coded));
			}
			UpdateButtons ();
		}

		public void OnNoticeCancel () {
			mEditingNotice = false;
			mNoticeLocked = false;
			ResetNoticeText ();
			UpdateButtons ();
		}

		private void OnNoticeInsert() {
			if (!mEditingNotice) {
				mEditingNotice = true;
				UpdateButtons ();
			}
		}

		public void OnAnnounceAccept () {
			mEditingAnnounce = false;
			// Unlike the notice, the announcement goes out as trimmed plain text with no
			// comparison against the current one.
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChatAnnounce(currentAnnounce ()));
			UpdateButtons ();
		}

		public void OnAnnounceCancel () {
			mEditingAnnounce = false;
			ResetAnnounceText ();
			UpdateButtons ();
		}

		private void OnAnnounceInsert() {
			if (!mEditingAnnounce) {
				mEditingAnnounce = true;
				UpdateButtons ();
			}
		}

		/// <summary>
		/// Only fields not being edited are reloaded, so text in progress is not overwritten.
		/// </summary>
		public override void OnTabContentEnabled () {
			if (!mEditingAnnounce) {
				ResetAnnounceText ();
			}
			if (!mEditingNotice) {
				ResetNoticeText ();
			}
		}
		
		/// <summary>
		/// Enters the locked editing state unless already editing; the error popup appears either
		/// way.
		/// </summary>
		private void OnAllianceNoticeEditFailed() {
			if (!mEditingNotice) {
				mEditingNotice = true;
				mNoticeLocked = true;
				UpdateButtons();
			}
			RootView.Inst.AddErrorPopupDialog("ALLI_NOTICE_FAIL", "[/s.dialog_atkv_title]", "[/s.alliance_notices_changed]", 
			                                  GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red), null, true, false);
		}
		
	}
	
}
