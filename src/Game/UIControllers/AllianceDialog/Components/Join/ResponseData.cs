/*
 * Holds one page of alliance search results: the key of the search it answers, the index and total
 * count the server reported, and the rows parsed from the raw results string.
 */
using System;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Game.Controllers;


namespace Game.UIControllers.AllianceDialog.Components.Join {
	public class AllianceSearchResponse : TaldevexObject {
		
		public AllianceSearchResponse(string searchKey, int index, int totalNumRows, string results) {
			SearchKey = searchKey;
			Index = index;
			TotalNumRows = totalNumRows;
			Rows = AllianceSearchResult.GenerateSearchResults(results);
		}
		
		/// <summary>
		/// Rows on this page, whereas TotalNumRows is the count for the whole search.
		/// </summary>
		public int NumRows { get { return Rows.Length; } }
		public string SearchKey { get; protected set; }
		public int Index { get; protected set; }
		public int TotalNumRows { get; protected set; }
		public AllianceSearchResult[] Rows { get; private set; }
		
		/// <summary>
		/// index is a position within Rows, not a global result index; outside that range the array
		/// access throws.
		/// </summary>
		public void WriteToContext(int index, Context context) {
			Rows[index].WriteToContext(context);
		}
		
	}
	
}
