/*
 * Base for platform comms that matches asynchronous replies to callbacks by integer id. A caller
 * takes an id from UniqueResponseId and queues a typed callback under it with
 * QueuePlatformResponseCall. A later TriggerPlatformResponse or TriggerPlatformJSONResponse with
 * that id runs the callback and removes it. PreProcessResponse is the hook subclasses override to
 * adjust parsed replies first.
 */
using System.Collections.Generic;

using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Utils;
using Lib.Core.Utils;

namespace Game.Comms.Platform.Implementation
{
	public class PlatformComms : Disposable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(PlatformComms));

		/// <summary>
		/// Static, so ids are unique across all instances; the counter starts at 0 and each read
		/// increments it.
		/// </summary>
		private static int sUniquePlatformResponseId = 0;

		private List<IPendingPlatformResponse> mPlatformResponse = new List<IPendingPlatformResponse>();

		protected int UniqueResponseId
		{
			get { return sUniquePlatformResponseId++; }
		}

		protected void QueuePlatformResponseCall<T>(int responseId, Call<T> callback)
			where T : class
		{
			mPlatformResponse.Add(new PendingPlatformResponse<T>(responseId, callback));
		}

		/// <summary>
		/// Every pending entry with a matching id is run and removed, and an id with no entry does
		/// nothing. A throwing callback is logged remotely, and its entry is still removed.
		/// </summary>
		protected void TriggerPlatformResponse(int responseId, object data)
		{
			for (int i = 0; i < mPlatformResponse.Count; i++)
			{
				if (mPlatformResponse[i].ResponseId == responseId)
				{
					try
					{
						mPlatformResponse[i].SendResponse(data);
					}
					catch (System.Exception e)
					{
						log.Remote("CRITICAL.MobilePlatformComms.TriggerPlatformResponse", "Exception thrown processing platform response: ", e);
					}

					mPlatformResponse.RemoveAt(i);
					// RemoveAt shifts later entries down by one, so the index steps back to avoid
					// skipping the next entry.
					i--;
				}
			}
		}

		protected virtual object PreProcessResponse(object response)
		{
			return response;
		}

		protected bool TriggerPlatformJSONResponse<T>(int responseId, string jsonData)
			where T : class
		{
			T parsedResponse = JSONUtils.DeserialiseStr<T>(jsonData);

			if (parsedResponse == null)
			{
				log.Error("Failed to parse achievement plugin response JSON: ", jsonData);

				return false;
			}

			// The cast requires the override to return a T; a null return is rejected below.
			parsedResponse = (T)PreProcessResponse(parsedResponse);

			if (parsedResponse == null)
			{
				log.Error("PreProcessResponse returned a null object");

				return false;
			}

			TriggerPlatformResponse(responseId, parsedResponse);

			return true;
		}

		#region Nested Types

		private sealed class PendingPlatformResponse<T> : TaldevexObject, IPendingPlatformResponse
			where T : class
		{
			private int mResponseId;
			private Call<T> mCallback;

			internal PendingPlatformResponse(int id, Call<T> callback)
			{
				DebugUtils.Assert(callback != null, "Callback must not be null");

				mResponseId = id;
				mCallback = callback;
			}

			public int ResponseId { get { return mResponseId; } }

			public void SendResponse(object data)
			{
				System.Type type = typeof(T);

				// Null passes the assertion. A mismatched type would make the cast below throw,
				// and TriggerPlatformResponse catches that.
				DebugUtils.Assert(
					data is T || data == null,
					"Response data is of invalid type. Expected: ", type.FullName,
					", Received: ", data == null ? "null" : data.GetType().FullName
				);

				mCallback.Process((T)data);
			}
		}

		private interface IPendingPlatformResponse
		{
			int ResponseId { get; }
			void SendResponse(object data);
		}

		#endregion
	}
}
