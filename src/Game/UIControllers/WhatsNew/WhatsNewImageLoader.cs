using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.WhatsNew
{
	/// <summary>
	/// Downloads the images of the release notes ("What's new") once each, keeps them by note id,
	/// and tells every caller waiting on a note when its image is in.
	/// </summary>
	public class WhatsNewImageLoader : Singleton<WhatsNewImageLoader>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(WhatsNewImageLoader));

		private Dictionary<int, Texture2D> mImages = new Dictionary<int, Texture2D>();
		private Dictionary<int, List<Action<int, Texture2D>>> mPending = new Dictionary<int, List<Action<int, Texture2D>>>();

		/// <summary>The image of the note if it has been downloaded, otherwise null.</summary>
		public Texture2D GetImageForId(int noteId)
		{
			Texture2D tex;
			mImages.TryGetValue(noteId, out tex);
			return tex;
		}

		/// <summary>Calls back with the note's image: at once if it is already here, otherwise once downloaded.</summary>
		public void GetImage(int noteId, string url, Action<int, Texture2D> callback)
		{
			Texture2D tex;
			if (mImages.TryGetValue(noteId, out tex))
			{
				if (callback != null)
				{
					callback(noteId, tex);
				}
				return;
			}

			List<Action<int, Texture2D>> waiting;
			if (mPending.TryGetValue(noteId, out waiting))
			{
				if (callback != null)
				{
					waiting.Add(callback);
				}
				return;
			}

			waiting = new List<Action<int, Texture2D>>();
			if (callback != null)
			{
				waiting.Add(callback);
			}
			mPending[noteId] = waiting;

			log.Info("Loading release note image ", noteId, ": ", url);
			Services.Inst.WebService.Load(noteId, url, new WebService.WWWRequestCallback(OnImageDownloaded), new WebService.WWWRequestCallback(OnImageFailed), null);
		}

		private void OnImageDownloaded(WebService.Request request)
		{
			Texture2D tex = new Texture2D(2, 2);
			if (request.www.bytes == null || !tex.LoadImage(request.www.bytes))
			{
				OnImageFailed(request);
				return;
			}
			mImages[request.id] = tex;

			List<Action<int, Texture2D>> waiting;
			if (mPending.TryGetValue(request.id, out waiting))
			{
				mPending.Remove(request.id);
				for (int i = 0; i < waiting.Count; i++)
				{
					waiting[i](request.id, tex);
				}
			}
		}

		private void OnImageFailed(WebService.Request request)
		{
			log.Warn("Release note image ", request.id, " failed to load: ", request.www != null ? request.www.error : string.Empty);
			// Forget the callers so that a later GetImage tries again.
			mPending.Remove(request.id);
		}
	}
}
