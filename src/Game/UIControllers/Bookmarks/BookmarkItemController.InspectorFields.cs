/*
 * Holds the inspector-assigned references and private state of BookmarkItemController. These are
 * the grid, scroll view and mask that display the entries, the prefabs for entries and the side
 * panel, an empty-state label for each tab, and an easing curve.
 */
using Game.Controllers.Base;
using System;
using UnityEngine;

namespace Game.UIControllers.Bookmarks
{
	public class BookmarkItemController : MonoBehaviour
	{
		[SerializeField]
		private UIGrid BookmarkGrid;

		[SerializeField]
		private UISprite HorizontalMask;

		[SerializeField]
		private UIScrollView ScrollView;

		public GameObject BookmarkEntryPrefab;

		[SerializeField]
		private UnityEngine.Object BookmarkPanelPrefab;

		[SerializeField]
		private UILabel EmptyBookmarkMessageLabel;

		[SerializeField]
		private UILabel RecentAttackerMessageLabel;

		[SerializeField]
		private GameObject mBookmarkPanelRoot;

		private Vector3 mPanelOpenOffset = new Vector3(300f, 0f, 0f);

		private float mTimeTaken;

		private BookmarkPanelItem mOpenPanel;

		[SerializeField]
		private UIWidget BookmarkArea;

		[SerializeField]
		private AnimationCurve EaseOutQuadCurve;

		private int mPanelDepth;

		private int mBookmarkCount;
	}
}
