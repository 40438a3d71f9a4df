/*
 * Queues alliance searches so that only one is in flight at a time, and routes each reply to every
 * caller that asked for the same search. Each public method builds a search key and a command
 * string and passes both to Request, which appends to mRequestQueue and sends at once when nothing
 * is in flight. ResponseOnSearchData clears the in-flight slot, serves and removes every queued
 * request with the matching key, then sends the next head.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Assets.Game.Src.Game.Comms.Messages;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Game.Entity;

namespace Game.UIControllers.AllianceDialog.Components.Join {

	public class AllianceSearchRequestManager : Singleton<AllianceSearchRequestManager> {

		private static Logger log = Log.GetLoggerForClass(typeof(AllianceSearchRequestManager));
		
		/// <summary>
		/// Request whose command has been sent and whose reply is awaited; null means the next
		/// Request call sends immediately.
		/// </summary>
		private AllianceSearchRequest mActiveRequest;
		/// <summary>
		/// Pending requests in arrival order; a sent request stays here until its reply is handled
		/// or it is cancelled.
		/// </summary>
		private List<AllianceSearchRequest> mRequestQueue = new List<AllianceSearchRequest>();
		
		/// <summary>
		/// One AllianceSearchResponse is built lazily and shared by every matching request that has
		/// a callback, so a duplicate queued behind the in-flight one is answered without being
		/// sent. A reply whose key differs from the in-flight one leaves the queue unchanged.
		/// </summary>
		public void ResponseOnSearchData(string searchKey, int index, int totalResults, string results) {
			if (mActiveRequest.SearchKey == searchKey) {
				mActiveRequest = null;
				
				AllianceSearchResponse response = null;
				// Walks backwards so RemoveAt does not shift entries still to be visited.
				for (int i = mRequestQueue.Count - 1; i >= 0; i--) {
					AllianceSearchRequest request = mRequestQueue[i];
					if (request.SearchKey == searchKey) {
						mRequestQueue.RemoveAt(i);
						if (request.Callback != null) {
							if (response  == null) {
								response = new AllianceSearchResponse(searchKey, index, totalResults, results);
							}
							request.Callback.Process(response);
						}
					}
				}
				// Must follow clearing mActiveRequest, because SendNextRequest only sends when
				// that slot is empty.
				SendNextRequest();
			}
		}
		
		/// <summary>
		/// With the callback cleared, a late reply invokes nothing. A request already in flight
		/// stays in mActiveRequest, so its reply still advances the queue.
		/// </summary>
		public void CancelRequest(AllianceSearchRequest request) {
			if (request == null) {
				return;
			}
			request.ClearCallback();
			// The break stops after the first match and also keeps c from running past the end,
			// since i holds the count from before RemoveAt.
			for (int i = mRequestQueue.Count, c = 0; c < i; ++c) {
				if (mRequestQueue[c] == request) {
					mRequestQueue.RemoveAt(c);
					break;
				}
			}
		}
		
		public AllianceSearchRequest RequestByName(string searchString, int index, int count, Call<AllianceSearchResponse> callback) {
			// Key is type letter, index, count and text, e.g. index 0, count 20, text "Star" gives
			// "N0-20-Star"; equal keys share one reply.
			string searchKey = StringUtil.EmptyStringBuilder.Append('N').Append(index).Append('-').Append(count).Append('-').Append(searchString).ToString();
			string command = AllianceMessage.AllianceClient2BaseFindByName(index, count, searchString).ToString();
			return Request(searchKey, command, callback);
		}
		
		public AllianceSearchRequest RequestByTag(string searchString, int index, int count, Call<AllianceSearchResponse> callback) {
			string searchKey = StringUtil.EmptyStringBuilder.Append('T').Append(index).Append('-').Append(count).Append('-').Append(searchString).ToString();
			string command = AllianceMessage.AllianceClient2BaseFindByTag(index, count, searchString).ToString();
			return Request(searchKey, command, callback);
		}

		public AllianceSearchRequest RequestByPlanet(int index, int count, Call<AllianceSearchResponse> callback) {
			// The command carries no planet, so the home planet goes into the key to keep results
			// for different home planets apart.
			string searchKey = StringUtil.EmptyStringBuilder.Append('P').Append(index).Append('-').Append(count).Append('-').Append(RootView.Inst.HomePlanet).ToString();
			string command = AllianceMessage.AllianceClient2BaseFindByPlanet(index, count).ToString();
			return Request(searchKey, command, callback);
		}
		
		public AllianceSearchRequest RequestBySector(int index, int count, Call<AllianceSearchResponse> callback) {
			// Home sector goes into the key for the same reason as the planet search.
			string searchKey = StringUtil.EmptyStringBuilder.Append('S').Append(index).Append('-').Append(count).Append('-').Append(RootView.Inst.HomeSector).ToString();
			string command = AllianceMessage.AllianceClient2BaseFindBySector(index, count).ToString();
			return Request(searchKey, command, callback);
		}

		// With Search Parameters
		public AllianceSearchRequest RequestByName(string searchString, int index, int count, int membersMin, int membersMax, Call<AllianceSearchResponse> callback) {
			// With membersMax above -1 both bounds are appended, e.g. min 5, max 30 gives
			// "N0-20-Star-5-30"; with no max but min above 0 only the min ("N0-20-Star-5");
			// otherwise the key equals the unfiltered one.
			StringBuilder buildkey = StringUtil.EmptyStringBuilder.Append('N').Append(index).Append('-').Append(count).Append('-').Append(searchString);
			if(membersMax > -1) {
				buildkey.Append("-").Append(membersMin).Append("-").Append(membersMax);
			} else if(membersMin > 0) {
				buildkey.Append("-").Append(membersMin);
			}
			string searchKey = buildkey.ToString ();
			string command = AllianceMessage.AllianceClient2BaseFindByName(index, count, searchString, membersMin, membersMax).ToString();
			return Request(searchKey.ToString(), command, callback);
		}
		
		// With Search Parameters
		public AllianceSearchRequest RequestByTag(string searchString, int index, int count, int membersMin, int membersMax, Call<AllianceSearchResponse> callback) {
			StringBuilder buildkey = StringUtil.EmptyStringBuilder.Append('T').Append(index).Append('-').Append(count).Append('-').Append(searchString);
			if(membersMax > -1) {
				buildkey.Append("-").Append(membersMin).Append("-").Append(membersMax);
			} else if(membersMin > 0) {
				buildkey.Append("-").Append(membersMin);
			}
			string searchKey = buildkey.ToString ();
			string command = AllianceMessage.AllianceClient2BaseFindByTag(index, count, searchString, membersMin, membersMax).ToString();
			return Request(searchKey.ToString(), command, callback);
		}

		// With Search Parameters
		public AllianceSearchRequest RequestByPlanet(int index, int count, int membersMin, int membersMax,  Call<AllianceSearchResponse> callback) {
			StringBuilder buildkey = StringUtil.EmptyStringBuilder.Append('P').Append(index).Append('-').Append(count).Append('-').Append(RootView.Inst.HomePlanet);
			if(membersMax > -1) {
				buildkey.Append("-").Append(membersMin).Append("-").Append(membersMax);
			} else if(membersMin > 0) {
				buildkey.Append("-").Append(membersMin);
			}
			string searchKey = buildkey.ToString ();
			string command = AllianceMessage.AllianceClient2BaseFindByPlanet(index, count, membersMin, membersMax).ToString();
			return Request(searchKey.ToString(), command, callback);
		}
		
		// With Search Parameters
		public AllianceSearchRequest RequestBySector(int index, int count, int membersMin, int membersMax, Call<AllianceSearchResponse> callback) {
			StringBuilder buildkey = StringUtil.EmptyStringBuilder.Append('S').Append(index).Append('-').Append(count).Append('-').Append(RootView.Inst.HomeSector);
			if(membersMax > -1) {
				buildkey.Append("-").Append(membersMin).Append("-").Append(membersMax);
			} else if(membersMin > 0) {
				buildkey.Append("-").Append(membersMin);
			}
			string searchKey = buildkey.ToString ();
			string command = AllianceMessage.AllianceClient2BaseFindBySector(index, count, membersMin, membersMax).ToString();
			return Request(searchKey.ToString(), command, callback);
		}
		
		/// <summary>
		/// Sends the head without dequeuing it; removal happens when its reply is matched.
		/// </summary>
		private void SendNextRequest() {
			if (mActiveRequest == null && mRequestQueue.Count > 0) {
				mActiveRequest = mRequestQueue[0];
				mActiveRequest.Send();
			} else if (mActiveRequest == null) {
			}
		}
		
		/// <summary>
		/// The returned request is the handle callers pass to CancelRequest.
		/// </summary>
		private AllianceSearchRequest Request(string searchKey, string command, Call<AllianceSearchResponse> callback) {
			AllianceSearchRequest newRequest = new AllianceSearchRequest(searchKey, command, callback);
			mRequestQueue.Add(newRequest);
			if (mActiveRequest == null) {
				SendNextRequest();
			}
			return newRequest;
		}
		
	}
	
}
