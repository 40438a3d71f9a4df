/*
 * Edits the name and colour flag of one bookmark. Init binds the dialog to the bookmark's
 * "instances.base.<Id>" context and reads its current "flag". The colour buttons change only a
 * local index and the visible marker sprite. The colour is sent to the server and written to the
 * context on both close and accept, while the name is sent only on accept.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using System;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Bookmarks
{
	public class RenameBookmarkController : DialogController
	{
		/// <summary>
		/// Flag values stored in the bookmark's "flag" field; each one selects one of the five
		/// marker sprites in OnColorUpdate.
		/// </summary>
		private const int COLOR_GREY = 1;

		private const int COLOR_GOLD = 2;

		private const int COLOR_TEAL = 3;

		private const int COLOR_RED = 4;

		private const int COLOR_BLUE = 5;

		public UILabel mUILabel;

		public UIInput mBookmarkNameInput;

		private BookmarkController mController;

		public UISprite mGrey;

		public UISprite mBlue;

		public UISprite mGold;

		public UISprite mTeal;

		public UISprite mRed;

		/// <summary>
		/// Stays -1 until Init reads the flag. Any value outside 1 to 5 leaves every marker sprite
		/// hidden.
		/// </summary>
		private int mColorIndex = -1;

		private Lib.Engine.GameData.ContextNode mContext;

		protected override void Awake()
		{
			base.Awake();
			// Every typed character passes through the profanity filter; OnDestroy removes this
			// handler again.
			this.mBookmarkNameInput.onValidate += new UIInput.OnValidate(this.BookmarkNameValidate);
		}

		private void Start()
		{
		}

		private void Update()
		{
		}

		public void Init(BookmarkController controller, BookmarkPanelItem item)
		{
			base.gameObject.SetContext("instances.base." + controller.Id);
			this.mController = controller;
			this.mContext = Lib.Engine.GameData.Context.Root.Get("instances.base." + this.mController.Id);
			this.mContext.TryGetValue("flag", out this.mColorIndex);
			this.OnColorUpdate();
		}

		public void CloseClick()
		{
			this.LogColorChanges();
			base.OnCloseClick();
		}

		public void OnAcceptChangeClick()
		{
			if (this.IsNameLegal())
			{
				// The name sent is the label text with surrounding whitespace trimmed.
				Singleton<RootView>.Inst.BaseComms.Property(this.mController.Id, "name", this.TextFieldString());
			}
			else
			{
				// A blank or whitespace-only name is replaced by the processed untitled-bookmark
				// string instead of being sent empty.
				string value = Lib.Engine.GameData.Context.Root.Process("[/s.untitled_bookmark]");
				Singleton<RootView>.Inst.BaseComms.Property(this.mController.Id, "name", value);
			}
			this.LogColorChanges();
			this.Close();
		}

		private void LogColorChanges()
		{
			Singleton<RootView>.Inst.BaseComms.Property(this.mController.Id, "flag", this.mColorIndex.ToString());
			// The local context is updated at the same time, so bound widgets show the new colour
			// without waiting for the server.
			this.mContext["flag"] = this.mColorIndex;
		}

		public void OnColorChangeGrey()
		{
			this.mColorIndex = 1;
			this.OnColorUpdate();
		}

		public void OnColorChangeBlue()
		{
			this.mColorIndex = 5;
			this.OnColorUpdate();
		}

		public void OnColorChangeRed()
		{
			this.mColorIndex = 4;
			this.OnColorUpdate();
		}

		public void OnColorChangeTeal()
		{
			this.mColorIndex = 3;
			this.OnColorUpdate();
		}

		public void OnColorChangeGold()
		{
			this.mColorIndex = 2;
			this.OnColorUpdate();
		}

		private void OnColorUpdate()
		{
			// Exactly one sprite is enabled for flags 1 to 5; for example, flag 3 shows only the
			// teal one.
			this.mGrey.enabled = (this.mColorIndex == 1);
			this.mGold.enabled = (this.mColorIndex == 2);
			this.mTeal.enabled = (this.mColorIndex == 3);
			this.mRed.enabled = (this.mColorIndex == 4);
			this.mBlue.enabled = (this.mColorIndex == 5);
		}

		protected override void OnDestroy()
		{
			if (this.mUILabel != null)
			{
				NGUITools.Destroy(this.mUILabel);
			}
			this.mUILabel = null;
			this.mController = null;
			base.OnDestroy();
			this.mBookmarkNameInput.onValidate -= new UIInput.OnValidate(this.BookmarkNameValidate);
		}

		private bool IsNameLegal()
		{
			return this.TextFieldString() != string.Empty;
		}

		private string TextFieldString()
		{
			string text = this.mUILabel.text;
			// Surrounding whitespace is dropped: "  Base  " becomes "Base", and "   " becomes
			// empty, which IsNameLegal rejects.
			return text.Trim();
		}

		private char BookmarkNameValidate(StringBuilder text, int charIndex, char addedChar)
		{
			return Singleton<ProfanityFilter>.Inst.ValidateBookmarkNameCharacter(text, charIndex, addedChar);
		}
	}
}
