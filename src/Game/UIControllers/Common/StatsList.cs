/*
 * Builds a table of stat rows from context data. An item's context names a stats table under its
 * "stats" key. InitStatsList reads each key of "dialog.stats.<table>" whose name contains "row"
 * and turns it into a line of text. Existing rows are reused by index, new ones are created from
 * the prefab above the root dialog's depth, and surplus rows are destroyed. Background sprites are
 * shown on every second row. Start runs this once from mContextPath when it is set.
 */
using Lib.Engine.Components;
using UnityEngine;
using Lib.Core.Utils;
using System.Collections.Generic;
using Lib.Engine.GameData;

namespace Game.UIControllers.Common
{
	public class StatsList : MonoBehaviour
	{
		public GameObject mRootDialog;
		public ContextPathComponent mContextPath;
		public GameObject mStatsListItemPrefab;
		public UITable mStatsTable;
		private List<StatsListItem> mStatsList;

		/// <summary>
		/// -1 means no depth has been computed yet. It is recomputed whenever the root dialog's
		/// depth has risen past it.
		/// </summary>
		private int mNextAvailDepth = -1;

		void Start()
		{
            if (mContextPath != null)
            {
                InitStatsList(mContextPath.FullContextPath);
            }

            mStatsTable.repositionNow = true;
		}

		public void InitStatsList( string itemContextString )
		{
			var dialogDepth = mRootDialog.GetComponent<UIWidget>().depth;
			if ( mNextAvailDepth == -1 || dialogDepth > mNextAvailDepth )
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth( mRootDialog );
			}

			if ( mStatsList == null )
			{
				mStatsList = new List<StatsListItem>();
			}

			var itemContext = Context.Root.Get( itemContextString );

			string tableName;
			// When the item has no "stats" key, the existing rows are left untouched.
			if ( itemContext.TryGetValue( "stats", out tableName ) )
			{
				var context = Context.Root.Get( "dialog.stats." + tableName );

				var count = 0;
				// Rows follow the order in which context.Keys enumerates. count is 1-based, so
				// with keys row1, row2, row3 the rows go to indices 0, 1, 2, and only the second
				// one gets a background.
				foreach ( var key in context.Keys )
				{
					string statInfo;
					if ( key.Contains( "row" ) && context.TryGetValue( key, out statInfo ) )
					{
						count++;
						AddStatsItem( context, statInfo, ( count % 2 == 0 ), count - 1 );
					}
				}

				// Destroys rows left over from a longer earlier table, starting from the end so
				// indices stay valid.
				if ( count < mStatsList.Count )
				{
					for ( int i = mStatsList.Count - 1; i >= count; i-- )
					{
						var itemToRemove = mStatsList[i];
						mStatsList.Remove( itemToRemove );
						NGUITools.Destroy( itemToRemove.gameObject );
					}
				}

				// Lays out the table immediately instead of waiting for the next update.
				mStatsTable.UpdateNow();
			}
		}

		void ClearItems()
		{
			for ( int i = mStatsList.Count - 1; i >= 0; i-- )
			{
				var itemToRemove = mStatsList[i];
				mStatsList.Remove( itemToRemove );
				NGUITools.Destroy( itemToRemove.gameObject );
			}
		}

		/// <summary>
		/// count is the zero-based row index. A row that already exists only has its text and
		/// background updated, so repeated calls do not duplicate rows.
		/// </summary>
		void AddStatsItem( Context c, string statInfo, bool alternate, int count )
		{
			// Check if item exists first
			if ( count < mStatsList.Count && ( mStatsList[ count ] != null ) )
			{
				mStatsList[ count ].mStatBackground.gameObject.SetActive( alternate );
				mStatsList[ count ].mStatInfo.SetText( statInfo );	
				return;
			}

			var itemObj = NGUITools.AddChild( mStatsTable.gameObject, mStatsListItemPrefab );
			// Shifts the new row's depths by mNextAvailDepth.
			NGUITools.AdjustDepth( itemObj, mNextAvailDepth );
			var item = itemObj.GetComponent<StatsListItem>();

			// A prefab without StatsListItem leaves an untracked object under the table.
			if ( item != null )
			{
				mStatsList.Add( item );
				if ( !alternate )
				{
					// Backgrounds are only switched off here. Alternate rows keep the prefab's own
					// background state.
					item.mStatBackground.gameObject.SetActive( false );
				}
				item.mStatInfo.SetText( statInfo );
			}
		}
	}
}
