/*
 * Starts HTTP requests through Unity's WWW and reports their outcomes. Load queues a request that
 * Update polls every frame; Update then calls its failure or success callback once and drops it.
 * ResolveDns goes through Load with its own failure handler. Get and Post return the WWW at once
 * and run a coroutine that only logs the result, so callers poll it themselves. CaptureScreenshot
 * encodes the screen as a base64 PNG and passes it to a named function of the hosting page.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Logging;

/*
 * WebService
 * Services for loading asynchronously in game
 */
public class WebService : MonoBehaviour
{
	/// <summary>
	/// A value type, so the copy Load returns and the copies passed to callbacks are separate from
	/// the queued one; only the WWW inside is shared.
	/// </summary>
	public struct Request
	{
		public int id;
		public WWW www;
		public WWWRequestCallback success;
		public WWWRequestCallback failed;
	}
	
	public delegate void WWWRequestCallback(Request wwwr);
	
	List<Request> mRequests = new List<Request>();
	private static Logger log = Log.GetLoggerForClass(typeof(WebService));

	private static string BELVORA_RESOLVE_SERVER = "https://hostnameresolution.example/host/";

	// Use this for initialization
	void Start ()
	{
	}

	// Returns Request object for caller to check status themselves
	public Request Load(int id, string url, WWWRequestCallback successCallback, WWWRequestCallback failedCallback, Dictionary<string,string> headers = null)
	{
		Request r = new Request();
		r.id = id;
		r.success = successCallback;
		r.failed = failedCallback;
		if (headers != null)
		{
			r.www = new WWW(url, null, headers);
		}
		else
		{
			r.www = new WWW(url);
		}
		
		mRequests.Add(r);

		return r;
	}

	public void ResolveDns(string host, WWWRequestCallback successCallback)
	{
		log.Info("DNS Resolve using BELVORA server: ", host);
	
		// build the url to resolve against
		string resolveUrl = BELVORA_RESOLVE_SERVER + host;
		// Resolve requests always carry id 0; success goes to the caller, while failure is only
		// logged locally and reported remotely.
		Load(0, resolveUrl, successCallback, OnKxDnsFailed);
	}

	private void OnKxDnsFailed(WebService.Request wwwr)
	{
		log.Info("DNS Failed to resolve using BELVORA server: ", wwwr.www.url, ", Error " , wwwr.www.error);
		log.RemoteGameError("WebService.ResolveDns", "Failed to resolve address using BELVORA server: " + wwwr.www.url, null);
	}

	public WWW Get(string url)
	{
		WWW www = new WWW(url);
		StartCoroutine(WaitForRequest(www, "GET"));
		return www;
	}
	
	public WWW Post(string url, WWWForm form, Dictionary<string,string> headers)
	{
		// Sends the form's raw bytes with the caller's headers instead of passing the form itself.
		WWW www = new WWW(url, form.data, headers);
		StartCoroutine(WaitForRequest(www, "POST"));
		return www;
	}

	public WWW Post(string url, WWWForm form)
	{
		WWW www = new WWW(url, form);
		StartCoroutine(WaitForRequest(www, "POST"));
		return www;
	}
	
	public WWW Post(string url, Dictionary<string,string> post)
	{
		WWWForm form = new WWWForm();
		foreach(KeyValuePair<string,string> post_arg in post)
		{
			form.AddField(post_arg.Key, post_arg.Value);
		}
		return Post(url, form);
	}
	
	private IEnumerator WaitForRequest(WWW www, string name)
	{
		yield return www;
		
		// check for errors
		if (www.error != null) 
		{
			log.Error("WebService " + name + " error, url: " + www.url + ", error: "+ www.error);
		} 
		else 
		{
			log.Info("WebService " + name + " success, url: " + www.url);
		}
	}

	public void CaptureScreenshot(string returnFunctionName)
	{
		log.Info("CaptureScreenshot called");
		StartCoroutine(ScreenshotEncode(returnFunctionName));
	}

	private IEnumerator ScreenshotEncode(string returnFunctionName)
	{
		// wait for graphics to render
		yield return new WaitForEndOfFrame();

		// create a texture the size of the screen, RGB24 format
		var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
		// read screen contents into the texture
		texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
		texture.Apply();

		// encode texture into PNG
		byte[] bytes = texture.EncodeToPNG();
		// The texture is destroyed right after encoding, since only the PNG bytes are used from
		// here on.
		Destroy(texture);

		// convert bytes to base 64 string
		string bytesString = Convert.ToBase64String(bytes);

		log.Info("Screenshot captured");
		
		// if return function was provided, return encoded png
		if (!String.IsNullOrEmpty(returnFunctionName))
		{
			log.Info("Screenshot returning by calling [", returnFunctionName, "], data size ", bytesString.Length);
			// ExternalCall invokes the named JavaScript function in the page hosting the player,
			// with the base64 string as its argument.
			Application.ExternalCall(returnFunctionName, bytesString);
		}
	}

	public void Update()
	{
		// process requests
		for (int i = 0; i < mRequests.Count; ++i)
		{
			Request r = mRequests[i];
			
			// error downloading
			if (!String.IsNullOrEmpty(r.www.error))
			{
				log.Error("Could not download from ", r.www.url, " with id: ", r.id, " | ERROR: ", r.www.error);
				
				if (r.failed != null)
				{
					r.failed(r);
				}
				
				// Decrementing i after RemoveAt keeps the loop from skipping the element that
				// shifted into this slot; a request with neither an error nor completion stays
				// queued for the next frame.
				mRequests.RemoveAt(i);
				i--;
			}
			// completed
			else if (r.www.isDone)
			{
				if (r.success != null)
				{
					r.success(r);
				}
				
				mRequests.RemoveAt(i);
				i--;
			}
		}
	}
}
