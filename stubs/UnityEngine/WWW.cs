// Stand-in for Unity's WWW, WWWForm, AssetBundle and Caching (UnityEngine): HTTP requests over HttpClient on a background task; asset bundles are never available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		private static readonly HttpClient sClient = new HttpClient();
		private readonly CancellationTokenSource mCancel = new CancellationTokenSource();
		private volatile bool mDone;
		private byte[] mBytes = new byte[0];
		private string mError;
		private Dictionary<string, string> mResponseHeaders = new Dictionary<string, string>();
		private Texture2D mTexture;

		// Stand-in-only switch (not in Unity): requests to hosts other than this machine fail unless a test turns this on.
		public static bool AllowRemoteHosts { get; set; }

		public WWW(string url) : this(url, null, null, "GET")
		{
		}

		public WWW(string url, WWWForm form) : this(url, form.data, form.headers, "POST")
		{
		}

		public WWW(string url, byte[] postData) : this(url, postData, null, null)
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

		public float progress
		{
			get { return mDone ? 1f : 0f; }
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

		// Header names in upper case, with the status line under "STATUS", as Unity 4 gave them.
		public Dictionary<string, string> responseHeaders
		{
			get { return mDone ? mResponseHeaders : new Dictionary<string, string>(); }
		}

		public Texture2D texture
		{
			get
			{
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

		public static string UnEscapeURL(string s)
		{
			return HttpUtility.UrlDecode(s, Encoding.UTF8);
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
				Finish(null, null, "<url> malformed");
				return;
			}
			if (uri.IsFile)
			{
				Task.Run(delegate
				{
					try
					{
						Finish(File.ReadAllBytes(uri.LocalPath), null, null);
					}
					catch (Exception e)
					{
						Finish(null, null, "Couldn't open file " + uri.LocalPath + ": " + e.Message);
					}
				});
				return;
			}
			if (!AllowRemoteHosts && !IsLoopback(uri.Host))
			{
				Finish(null, null, "Couldn't resolve host '" + uri.Host + "' (only this machine is reachable)");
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
						Dictionary<string, string> rh = new Dictionary<string, string>();
						rh["STATUS"] = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
						foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Headers)
						{
							rh[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						}
						foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Content.Headers)
						{
							rh[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						}
						string err = resp.IsSuccessStatusCode ? null : (int)resp.StatusCode + " " + resp.ReasonPhrase;
						Finish(body, rh, err);
					}
				}
				catch (OperationCanceledException)
				{
					Finish(null, null, "Request aborted");
				}
				catch (Exception e)
				{
					Finish(null, null, e.GetBaseException().Message);
				}
			});
		}

		private void Finish(byte[] body, Dictionary<string, string> headers, string err)
		{
			mBytes = body ?? new byte[0];
			if (headers != null)
			{
				mResponseHeaders = headers;
			}
			mError = err;
			mDone = true;
		}
	}

	public sealed class WWWForm
	{
		private List<string> mNames = new List<string>();
		private List<byte[]> mValues = new List<byte[]>();
		private List<string> mFileNames = new List<string>();
		private List<string> mTypes = new List<string>();
		private string mBoundary = "----UnityStandIn" + Guid.NewGuid().ToString("N");

		public void AddField(string fieldName, string value)
		{
			Add(fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, "text/plain; charset=\"utf-8\"");
		}

		public void AddField(string fieldName, int i)
		{
			AddField(fieldName, i.ToString());
		}

		public void AddBinaryData(string fieldName, byte[] contents)
		{
			AddBinaryData(fieldName, contents, fieldName + ".dat", "application/octet-stream");
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName)
		{
			AddBinaryData(fieldName, contents, fileName, "application/octet-stream");
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
		{
			Add(fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream");
		}

		private void Add(string name, byte[] value, string fileName, string type)
		{
			mNames.Add(name);
			mValues.Add(value);
			mFileNames.Add(fileName);
			mTypes.Add(type);
		}

		private bool IsMultipart
		{
			get { return mFileNames.Exists(delegate(string f) { return f != null; }); }
		}

		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = IsMultipart ? "multipart/form-data; boundary=\"" + mBoundary + "\"" : "application/x-www-form-urlencoded";
				return h;
			}
		}

		// URL-encoded fields, or a multipart body when binary data was added.
		public byte[] data
		{
			get
			{
				MemoryStream s = new MemoryStream();
				if (!IsMultipart)
				{
					for (int i = 0; i < mNames.Count; i++)
					{
						string part = (i > 0 ? "&" : "") + WWW.EscapeURL(mNames[i]) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(mValues[i]));
						byte[] b = Encoding.UTF8.GetBytes(part);
						s.Write(b, 0, b.Length);
					}
					return s.ToArray();
				}
				for (int i = 0; i < mNames.Count; i++)
				{
					string head = "--" + mBoundary + "\r\nContent-Type: " + mTypes[i] + "\r\nContent-disposition: form-data; name=\"" + mNames[i] + "\"" + (mFileNames[i] != null ? "; filename=\"" + mFileNames[i] + "\"" : "") + "\r\n\r\n";
					byte[] hb = Encoding.UTF8.GetBytes(head);
					s.Write(hb, 0, hb.Length);
					s.Write(mValues[i], 0, mValues[i].Length);
					s.Write(new byte[] { 13, 10 }, 0, 2);
				}
				byte[] tail = Encoding.UTF8.GetBytes("--" + mBoundary + "--\r\n");
				s.Write(tail, 0, tail.Length);
				return s.ToArray();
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
