/*
 * Drives one row of the bookmarks list. Init binds the row to the bookmark's context and listens
 * for the bookmark being disposed. Update animates a slide to a new vertical slot after
 * CommenceSlide. Once a delete has been flagged by the delete button or by disposal, Update fades
 * the row out and then runs the callback given to Init. Clicking shows the bookmark on the map,
 * while edit and delete are blocked during a slide or while mFunctionsLocked is set.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Bookmarks;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Graphics;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Game.UIControllers {
	public class BookmarkPanelItem : MonoBehaviour {

		private const float COLOR_TWEEN_TIME = 0.8f;
		private const float LOCK_SLIDE_TIME = 0.15f;
		private const float DELETE_FADE_TIME = 0.15f;

		private const float TIME_TO_SLIDE_TO_NEW_INDEX = 0.15f;

		/// <summary>
		/// Slot the row occupies. During a slide it keeps the old slot until the slide ends, then
		/// takes mTargetIndex.
		/// </summary>
		int mIndex = -1;

		BookmarkController mBookmarkData;

		UILabel mNameLabel;
		UILabel mLocLabel;

		public UISprite mIconBG;

		Color mNormalColor;

		public TweenColor mTitleTween;
		public TweenColor mCoordsTween;
		public TweenColor mBackgroundTween;

		TweenAlpha mDeleteFade;

		/// <summary>
		/// Set by a delete and cleared when the rename dialog opens. While it is set, edit and
		/// delete clicks are ignored.
		/// </summary>
		bool mFunctionsLocked;

		/// <summary>
		/// Flag consumed by the next Update, so the fade is started there, whether the delete click
		/// or disposal set it.
		/// </summary>
		bool mCommenceDelete;
		Call mOnDeleteComplete;

		int mTargetIndex;
		float mTargetPos;

		bool mSlideToNewIndex;
		float mCurrentNewIndexSlideTime;
		Vector3 mStartIndexSlidePos;

		static Logger log = Log.GetLoggerForClass(typeof(BookmarkPanelItem));

		/// <summary>
		/// Detaches the disposal handler added in Init.
		/// </summary>
		void OnDestroy() {
			if(mBookmarkData != null) {
				mBookmarkData.OnDisposing -= OnBookmarkDisposing;
			}
		}

		void Update() {

			if(mSlideToNewIndex)
			{
				// Time.deltaTime is in seconds, so a slide lasts 0.15 s. For example, sliding from
				// y -53 to -106, the row sits at -79.5 halfway through (0.075 s).
				mCurrentNewIndexSlideTime += Time.deltaTime;

				if(mCurrentNewIndexSlideTime >= TIME_TO_SLIDE_TO_NEW_INDEX)
				{
					// Snaps exactly onto the target, ends the slide and commits the new index.
					Vector3 lastPos = new Vector3(0.0f, mTargetPos, gameObject.transform.localPosition.z);
					gameObject.transform.localPosition = lastPos;
					mSlideToNewIndex = false;
					mIndex = mTargetIndex;
				}
				else
				{
					float newY = Mathf.Lerp(mStartIndexSlidePos.y, mTargetPos, mCurrentNewIndexSlideTime / TIME_TO_SLIDE_TO_NEW_INDEX);
					Vector3 slidingPos = new Vector3(0.0f, newY, gameObject.transform.localPosition.z);
					gameObject.transform.localPosition = slidingPos;
				}
			}

			if(mCommenceDelete)
			{
				// Fades the row's alpha to zero. OnDeleteComplete then runs the owner's callback,
				// which for rows built by BookmarkItemController is RemoveBookmark.
				mDeleteFade = TweenAlpha.Begin(gameObject, DELETE_FADE_TIME, 0.0f);
				mDeleteFade.onFinished.Add(new EventDelegate(OnDeleteComplete));
				mCommenceDelete = false;
			}
		}

		public void Init(BookmarkController bookmark, int index, Call onDeleteComplete) {

			// The context is "instances.base." followed by the bookmark id. A ContextPathComponent
			// must sit on the same object, because its Path is set just below.
			ComponentExtentions.SetContext(gameObject, "instances.base."+bookmark.Id);

			mBookmarkData = bookmark;
			mBookmarkData.OnDisposing += OnBookmarkDisposing;
			mIndex = index;
			mTargetIndex = index;

			var ph = GetComponent<ContextPathComponent>();

			ph.Path = bookmark.Id;

			mOnDeleteComplete = onDeleteComplete;

			// The target starts at the current height, so the row has a defined target before any
			// slide.
			mTargetPos = gameObject.transform.localPosition.y;
		}

		void OnBookmarkDisposing(ObjectController obj) {
			mCommenceDelete = true;
		}

		public BookmarkController Data {
			get {
				return mBookmarkData;
			}
		}

		public int Index
		{
			get { return mIndex; }
		}

		public void OnHoverStart() {
			mTitleTween.PlayForward();
			mCoordsTween.PlayForward();
			mBackgroundTween.PlayForward();
		}

		public void OnHoverEnd() {
			mTitleTween.PlayReverse();
			mCoordsTween.PlayReverse();
			mBackgroundTween.PlayReverse();
		}

		public void OnClick()
		{
			// Clicks are ignored mid-slide. An unknown map id shows a popup with one OK button and
			// goes no further.
			if(mSlideToNewIndex) {return;}

			if(!RootView.Inst.IsValidMetaMapId(Data.MapId))
			{
				GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[]{
					new GenericPopupDialogController.ButtonSetup(){ buttonType = GenericPopupDialogController.ButtonType.GenBlue, id="ok", label = "[/s.ok:U]"}
				};

				RootView.Inst.AddPopupDialog(
					"LOCATE_FAILED",
					"[/s.relocation_fail_title]",
					"[/s.invalid_bookmark_location]",
					buttonSetups,
					Call<GameObject>.Make(OnCloseLocateFailed),
					true,
					prefab: "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab"
				);

				return;
			}

			// When the current meta view already shows this map, it scrolls there over 0.25.
			// Otherwise a meta view of that map opens at the bookmark's position.
			if(RootView.Inst.CurrentView is MetaView && (RootView.Inst.CurrentView as MetaView).MapId == Data.MapId)
			{
				(RootView.Inst.CurrentView as MetaView).ScrollToCentredCoordinates(Data.Pos, 0.25f);
			}
			else
			{
				RootView.Inst.RequestMetaView(Data.MapId, viewPosition: Data.Pos);
			}

			RootView.Inst.CloseBookmarksPanel();
		}

		public void OnCloseLocateFailed(GameObject obj)
		{

		}

		public void OnEditClick() {
			// The lock is not set here. It is cleared once the rename dialog has opened.
			if(mSlideToNewIndex || mFunctionsLocked) {return;}
			UIManager.Inst.QueueDialog("RenameBookmark", "UIAssets/Prefabs/Bookmarks/RenameBM.prefab", Call<GameObject>.Make(OnBookmarkEditorOpen), RootView.LAYER_PRIMARY_SUB_DIALOGS);
		}

		public void OnDeleteClick() {
			if(mSlideToNewIndex || mFunctionsLocked) {return;}
			// Locking first turns repeat edit and delete clicks into no-ops while the row fades
			// out.
			mFunctionsLocked = true;
			mCommenceDelete = true;
			RootView.Inst.DeleteBookmark(mBookmarkData);
		}

		public void CommenceSlide(int targetIndex, float targetPos)
		{
			mTargetIndex = targetIndex;
			mTargetPos = targetPos;
			mSlideToNewIndex = true;
			mCurrentNewIndexSlideTime = 0.0f;
			// The slide starts from wherever the row is now, so a slide begun mid-slide carries on
			// from the current position.
			mStartIndexSlidePos = gameObject.transform.localPosition;
		}

		void OnDeleteComplete() {
			if(mOnDeleteComplete != null) {
				mOnDeleteComplete.Process();
			}
		}

		void OnBookmarkEditorOpen(GameObject dialog) {
			RenameBookmarkController editor = dialog.GetComponent<RenameBookmarkController>();
			if(editor != null) {
				editor.Init(mBookmarkData, this);
			}
			mFunctionsLocked = false;
		}

		void OnBookmarkEditorClosed() {
		}
	}
}
