/*
 * Dialog that fills an NGUI UITable inside a UIScrollView with card prefabs. The cards are built
 * from context strings or ObjectControllers. Each card is made a child of the table and
 * initialised. It gets a UIDragScrollView so dragging the card scrolls the view, is wired to
 * HandleOnCardSelected, and has its depth raised above the widgets already under the dialog. After
 * each batch the table is re-laid out and the scroll view reset. On destroy the selection handlers
 * are detached. Awake fills the dialog with ten cards through InitialiseCardsFromStrings.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;
using Game.Controllers;
using Game;
using Lib.Engine.GameData;
using Game.UIControllers.TBar;

namespace Game.UIControllers.Common.ScrollingCardDialog
{
	public class ScrollingCardDialogController : DialogController
	{
        [SerializeField]
        private GameObject mScrollingCardPrefab;

        [SerializeField]
        private UITable mCardTable;

        [SerializeField]
        private UIScrollView mScrollView;

        private List<ScrollingCardController> mCardList;

        protected override void Awake()
        {
            CardTest();
        }

        /// <summary>
        /// Unsubscribes every card and empties the list. The card GameObjects themselves are not
        /// destroyed here.
        /// </summary>
        protected override void OnDestroy()
        {
            if( mCardList != null )
            {
                while( mCardList.Count > 0 )
                {
                    mCardList[0].OnCardSelected -= HandleOnCardSelected;
                    mCardList.RemoveAt( 0 );
                }
            }
        }

        private void CardTest()
        {
            var numTestItems = 10;
            var arr = new string[numTestItems];
            for ( int i = 0; i < numTestItems; i++ )
            {
                arr[i] = string.Empty;
            }
            InitialiseCardsFromStrings( arr );
        }

        /// <summary>
        /// Lazily creates the list and adds one card per entry. The table is re-laid out once after
        /// the whole batch rather than per card.
        /// </summary>
        public virtual void InitialiseCardsFromStrings( string[] instances )
        {
            if( mCardList == null )
            {
                mCardList = new List<ScrollingCardController>();
            }
            for( int i = 0; i < instances.Length; i++ )
            {
                AddCard( instances[i] );
            }
            ResortTable();
        }

        public virtual void InitialiseCardsFromControllers( ObjectController[] controllers )
        {
            if( mCardList == null )
            {
                mCardList = new List<ScrollingCardController>();
            }
            for( int i = 0; i < controllers.Length; i++ )
            {
                AddCard( controllers[i] );
            }
            ResortTable();
        }

        /// <summary>
        /// Instantiates the prefab under the table. The prefab must carry a
        /// ScrollingCardController, because the result is used without a null check.
        /// </summary>
        protected virtual void AddCard(string contextStr)
        {
            var ctrlObj = NGUITools.AddChild( mCardTable.gameObject, mScrollingCardPrefab );
            var scrollCardController = ctrlObj.GetComponent<ScrollingCardController>();
            scrollCardController.Init( contextStr );

            // The string-based AddComponent returns null when the type is not found; the as-cast
            // and null check then skip the drag link.
            var dragScroll = ctrlObj.AddComponent("UIDragScrollView") as UIDragScrollView;
            if( dragScroll != null )
            {
                dragScroll.scrollView = mScrollView;
            }
            scrollCardController.OnCardSelected += HandleOnCardSelected;

            // Raises the card's depth so it draws above what is already under the dialog.
            AdjustCardDepth( scrollCardController.gameObject );
        }

        protected virtual void AddCard(ObjectController controller)
        {
            var ctrlObj = NGUITools.AddChild( mCardTable.gameObject, mScrollingCardPrefab );
            var scrollCardController = ctrlObj.GetComponent<ScrollingCardController>();
            scrollCardController.Init( controller );

            var dragScroll = ctrlObj.AddComponent("UIDragScrollView") as UIDragScrollView;
            if( dragScroll != null )
            {
                dragScroll.scrollView = mScrollView;
            }
            scrollCardController.OnCardSelected += HandleOnCardSelected;

            AdjustCardDepth( scrollCardController.gameObject );
        }

        /// <summary>
        /// Shifts all of the card's depths by the gap between the next free depth and the card
        /// root's widget depth. Example: next depth 12 and root depth 2 give an adjustment of 10,
        /// so a child at depth 3 moves to 13. The card root must have a UIWidget.
        /// </summary>
        private void AdjustCardDepth(GameObject go)
        {
            NGUITools.AdjustDepth( go, NGUITools.CalculateNextDepth( gameObject ) - go.GetComponent<UIWidget>().depth );
        }

        /// <summary>
        /// repositionNow makes the table lay out its children on its next update, and ResetPosition
        /// returns the scroll view to its start.
        /// </summary>
        private void ResortTable()
        {
            mCardTable.repositionNow = true;
            mScrollView.ResetPosition();
        }

        /// <summary>
        /// Hook for subclasses; the base dialog ignores selection.
        /// </summary>
        protected virtual void HandleOnCardSelected( ScrollingCardController obj )
        {
        }
	}
}
