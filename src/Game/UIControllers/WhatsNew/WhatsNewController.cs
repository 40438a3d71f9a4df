/*
 * Pages through release notes by writing the current note's fields into the "/dialog.whatsnew"
 * context, which OnDestroy clears. Descriptors are cached by note id. Paging to an uncached id
 * requests it from the framework service and shows it when the response arrives. Each page
 * requests its image by note id and refreshes the texture once loading completes.
 */
namespace Game.UIControllers.WhatsNew
{
	using System.Collections.Generic;
	using global::Game.Comms.Framework;
	using global::Game.Descriptor;
	using global::Game.Descriptor.Framework;
	using global::Game.Entity;
	using global::Game.UIControllers.Common.MultiStateButton;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.Entity.UI.UIManagement;
	using Lib.Engine.GameData;
	using Lib.Engine.Utils;
	using UnityEngine;

	public class WhatsNewController : DialogController
	{
		#region Static Fields

		private static Logger log = Log.GetLoggerForClass(typeof(WhatsNewController));

		#endregion

		#region Fields

		public MultiStateButton mBtnNext;

		public MultiStateButton mBtnPrev;

		public UITexture mImage;

		public UIScrollBar mScrollbar;

		private Context mCurrentCon;

		/// <summary>
		/// Id of the note passed to Init; it stays fixed while paging.
		/// </summary>
		private int mCurrentNoteId = -1;

		private Dictionary<int, FrameworkReleaseNotesDescr> mDescriptors = new Dictionary<int, FrameworkReleaseNotesDescr>();

		private FrameworkReleaseNotesDescr mDescr;

		#endregion

		#region Methods

		private void Start()
		{
		}

		private void Update()
		{
		}

		public void Init(FrameworkReleaseNotesDescr descr)
		{
			var path = "/dialog.whatsnew";
			this.mCurrentCon = Context.Root.Get(path);
			this.mDescriptors[descr.releaseNotes.noteId] = descr;
			this.mCurrentNoteId = descr.releaseNotes.noteId;
			this.mDescr = descr;

			this.SetData();
		}

		public void OnNextClick()
		{
			// Paging ids of zero or below mean there is no page that way, so the click is ignored.
			var target = this.mDescr.paging.nextId;
			if (target > 0)
			{
				this.RequestNotes(target);
			}
		}

		public void OnPrevClick()
		{
			var target = this.mDescr.paging.previousId;
			if (target > 0)
			{
				this.RequestNotes(target);
			}
		}

		public void OnPlayClick()
		{
			this.Close();
		}

		public void SetData()
		{
			this.mCurrentCon["noteId"] = this.mDescr.releaseNotes.noteId;
			this.mCurrentCon["date"] = this.mDescr.releaseNotes.popupDate;

			// The localised notes for the configured default language supply the text and image
			// link when present; otherwise the descriptor's own fields are used.
			var localised = this.mDescr.GetLocalisedReleaseNotes(Singleton<Config>.Inst.DEFAULT_LANGUAGE);
			if (localised != null)
			{
				this.mCurrentCon["name"] = localised.popupTitle;
				this.mCurrentCon["body"] = localised.body;
			}
			else
			{
				this.mCurrentCon["name"] = this.mDescr.releaseNotes.popupTitle;
				this.mCurrentCon["body"] = this.mDescr.releaseNotes.body;
			}

			// A note other than the first that has no next page gets the first note as its next
			// page. After Init with note 10, paging back to note 9 with nextId 0 sets its nextId
			// to 10. This changes the cached descriptor.
			if (this.mDescr.paging.nextId == 0 && this.mDescr.releaseNotes.noteId != this.mCurrentNoteId)
			{
				this.mDescr.paging.nextId = this.mCurrentNoteId;
			}

			this.mBtnNext.ButtonEnabled = this.mDescr.paging.nextId != 0;
			this.mBtnPrev.ButtonEnabled = this.mDescr.paging.previousId != 0;
			this.mScrollbar.value = 0;

			var imageLink = this.mDescr.releaseNotes.imageLink;
			if (localised != null)
			{
				imageLink = localised.imageLink;
			}

			// Requested by note id, the same id UpdateVisuals later uses to look the image up.
			Singleton<WhatsNewImageLoader>.Inst.GetImage(this.mDescr.releaseNotes.noteId, "https://" + imageLink, this.OnWNImageLoaded);
		}

		public void UpdateVisuals()
		{
			this.mImage.mainTexture = Singleton<WhatsNewImageLoader>.Inst.GetImageForId(this.mDescr.releaseNotes.noteId);
		}

		/// <summary>
		/// The id and texture are unused; the image is looked up again for whichever note is
		/// current.
		/// </summary>
		private void OnWNImageLoaded(int id, Texture2D tex)
		{
			this.UpdateVisuals();
		}

		private void RequestNotes(int id)
		{
			if (this.mDescriptors.ContainsKey(id))
			{
				this.mDescr = this.mDescriptors[id];

				this.SetData();
			}
			else
			{
				Singleton<RootView>.Inst.FrameworkComms.GetReleaseNotes(id.ToString(), Call<FrameworkResponse>.Make(this.ResponseOnWhatsNewLoaded));
			}
		}

		private void ResponseOnWhatsNewLoaded(FrameworkResponse resp)
		{
			// A failed response, a nonzero error or missing release notes leave the current page
			// unchanged.
			if (resp.Successful)
			{
				log.Info("Received initial What's New response: ", resp.Data);

				var wn = JSONUtils.DeserialiseStr<FrameworkReleaseNotesDescr>(resp.Data);

				if (wn.error != 0 || wn.releaseNotes == null)
				{
					return;
				}

				// Store the descriptor for future use
				this.mDescriptors[wn.releaseNotes.noteId] = wn;

				this.mDescr = wn;
				this.SetData();
			}
		}

		protected override void OnDestroy()
		{
			var path = "/dialog.whatsnew";
			Context.Root.ClearData(path);
			base.OnDestroy();
		}

		#endregion
	}
}
