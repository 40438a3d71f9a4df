// Stand-in for Unity's WWW, WWWForm, AssetBundle and Caching (UnityEngine): HTTP requests over HttpClient on a background task; asset bundles are never available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		// https to this machine: the stand-in servers make their own certificates, which the client takes as the
		// game's own servers' certificates
		private static readonly HttpClient sClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = delegate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None || IsLoopback(request.RequestUri.Host); } });
		private readonly CancellationTokenSource mCancel = new CancellationTokenSource();
		private volatile bool mDone;
		private byte[] mBytes = new byte[0];
		private string mError;
		private Texture2D mTexture;

		public WWW(string url) : this(url, null, null, "GET")
		{
		}

		public WWW(string url, WWWForm form) : this(url, form.data, form.headers, "POST")
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, postData, headers, null)
		{
		}

		private WWW(string url, byte[] postData, Dictionary<string, string> headers, string method)
		{
			this.url = url;
			if (method == null)
			{
				method = postData == null ? "GET" : "POST";
			}
			Start(url, postData, headers, method);
		}

		private WWW(string url, string failure)
		{
			this.url = url;
			mError = failure;
			mDone = true;
		}

		public string url { get; private set; }

		public bool isDone
		{
			get { return mDone; }
		}

		public override bool keepWaiting
		{
			get { return !mDone; }
		}

		public string error
		{
			get { return mDone ? mError : null; }
		}

		public byte[] bytes
		{
			get { return mDone ? mBytes : new byte[0]; }
		}

		public int bytesDownloaded
		{
			get { return mDone ? mBytes.Length : 0; }
		}

		public string text
		{
			get
			{
				byte[] b = bytes;
				int start = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(b, start, b.Length - start);
			}
		}

		public Texture2D texture
		{
			get
			{
				// The texture is built once and kept for later reads, unlike Unity, where each
				// read of texture allocates a new Texture2D.
				if (mTexture == null && mDone)
				{
					mTexture = new Texture2D(2, 2);
					mTexture.LoadImage(mBytes);
				}
				return mTexture;
			}
		}

		public Texture2D textureNonReadable
		{
			// Returns the same readable texture as texture, unlike Unity, which returns a texture
			// that cannot be read back.
			get { return texture; }
		}

		public AssetBundle assetBundle
		{
			get { return null; }
		}

		public void Dispose()
		{
			mCancel.Cancel();
		}

		public static string EscapeURL(string s)
		{
			return HttpUtility.UrlEncode(s, Encoding.UTF8);
		}

		// There is no bundle cache and no bundles: the request fails at once.
		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			return new WWW(url, "Asset bundles are not available in this player");
		}

		public static WWW LoadFromCacheOrDownload(string url, int version, uint crc)
		{
			return LoadFromCacheOrDownload(url, version);
		}

		internal static bool IsLoopback(string host)
		{
			IPAddress ip;
			if (host == "localhost" || host.EndsWith(".localhost"))
			{
				return true;
			}
			return IPAddress.TryParse(host.Trim('[', ']'), out ip) && IPAddress.IsLoopback(ip);
		}

		private void Start(string address, byte[] postData, Dictionary<string, string> headers, string method)
		{
			Uri uri;
			if (!Uri.TryCreate(address, UriKind.Absolute, out uri))
			{
				Finish(null, "<url> malformed");
				return;
			}
			if (uri.IsFile)
			{
				Task.Run(delegate
				{
					try
					{
						Finish(File.ReadAllBytes(uri.LocalPath), null);
					}
					catch (Exception e)
					{
						Finish(null, "Couldn't open file " + uri.LocalPath + ": " + e.Message);
					}
				});
				return;
			}
			// Any host other than this machine fails at once with an error and no request is sent,
			// unlike Unity, which would try to reach that host.
			if (!IsLoopback(uri.Host))
			{
				Finish(null, "Couldn't resolve host '" + uri.Host + "' (only this machine is reachable)");
				return;
			}
			HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), uri);
			if (postData != null)
			{
				req.Content = new ByteArrayContent(postData);
				req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
			}
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> h in headers)
				{
					if (req.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
					{
						req.Content.Headers.Remove(h.Key);
						req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
					else
					{
						req.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				}
			}
			Task.Run(async delegate
			{
				try
				{
					using (HttpResponseMessage resp = await sClient.SendAsync(req, mCancel.Token))
					{
						byte[] body = await resp.Content.ReadAsByteArrayAsync();
						string err = resp.IsSuccessStatusCode ? null : (int)resp.StatusCode + " " + resp.ReasonPhrase;
						Finish(body, err);
					}
				}
				catch (OperationCanceledException)
				{
					Finish(null, "Request aborted");
				}
				catch (Exception e)
				{
					Finish(null, e.GetBaseException().Message);
				}
			});
		}

		private void Finish(byte[] body, string err)
		{
			mBytes = body ?? new byte[0];
			mError = err;
			mDone = true;
		}
	}

	public sealed class WWWForm
	{
		private List<string> mNames = new List<string>();
		private List<string> mValues = new List<string>();

		public void AddField(string fieldName, string value)
		{
			mNames.Add(fieldName);
			mValues.Add(value ?? "");
		}

		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = "application/x-www-form-urlencoded";
				return h;
			}
		}

		// The fields URL-encoded, as name=value pairs joined by '&'.
		public byte[] data
		{
			get
			{
				StringBuilder s = new StringBuilder();
				for (int i = 0; i < mNames.Count; i++)
				{
					s.Append(i > 0 ? "&" : "").Append(WWW.EscapeURL(mNames[i])).Append('=').Append(WWW.EscapeURL(mValues[i]));
				}
				return Encoding.UTF8.GetBytes(s.ToString());
			}
		}
	}

	public sealed class AssetBundle : Object
	{
		private AssetBundle()
		{
		}

		public Object Load(string name)
		{
			return null;
		}

		public Object[] LoadAll()
		{
			return new Object[0];
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
		}
	}

	public static class Caching
	{
		// Nothing is ever cached here.
		public static bool IsVersionCached(string url, int version)
		{
			return false;
		}
	}
}
