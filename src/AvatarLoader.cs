/*
 * Caches avatar textures by integer user id, downloading missing ones over HTTP and answering
 * every callback queued for that id when a load finishes. GetAvatarImage answers from the cache at
 * once; otherwise it builds a bucket URL, and DownloadImage starts a request only when no
 * callbacks are already queued for the id. Downloads that succeed reach OnImageLoaded, which
 * caches the texture and drains the queue. Failures reach OnImageFailed, which counts attempts in
 * mFailed and retries while the count is below the limit. For the local user,
 * GetNativeDeviceAccountImage asks the framework for an avatar URL and downloads it by a route
 * chosen per integration, and OnImageLoaded may crop, scale and upload that texture once while
 * mAvatarNeedsToBeUploaded is set.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using MiniJSON;
using Game;

public class AvatarLoader : Singleton<AvatarLoader>
{
	/// <summary>
	/// Failure count at which retries stop for an id; with 2, exactly one retry follows the first
	/// failure.
	/// </summary>
	private const int MAX_DOWNLOAD_ATTEMPTS = 2;
	/// <summary>
	/// Edge length in pixels of the square texture built before upload.
	/// </summary>
	private const int AVATAR_SIZE = 100;
	public const float MIN_TIME_BETWEEN_AVATAR_REFRESH = 10;
	static private Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AvatarLoader));
	
	
	/// <summary>
	/// Set by GetNativeDeviceAccountImage; the next texture loaded for the local user id is
	/// uploaded (unless blocked) and the flag clears, so one native fetch yields at most one
	/// upload.
	/// </summary>
	private bool mAvatarNeedsToBeUploaded = false;
	/// <summary>
	/// When true, OnImageLoaded still caches the local texture and clears the upload flag but skips
	/// processing and upload; ForceUploadUserAvatar resets it.
	/// </summary>
	public bool BLOCK_AVATAR_UPLOAD = false;
	public float LastAvatarRefreshTime = 0;
	
	public delegate void AvatarImageCallback(int id, Texture2D tex);
	
	private Dictionary<int, Texture2D> mImages = new Dictionary<int, Texture2D>();
	/// <summary>
	/// A key here marks a download in flight for that id; OnImageLoaded removes the key after
	/// invoking its callbacks in queue order.
	/// </summary>
	private Dictionary<int, List<AvatarImageCallback> > mPending = new Dictionary<int, List<AvatarImageCallback>>();
	/// <summary>
	/// Counts are never reset in this class, so after MAX_DOWNLOAD_ATTEMPTS failures an id is
	/// skipped for the object's lifetime, even after ClearAvatarImage.
	/// </summary>
	private Dictionary<int, int> mFailed = new Dictionary<int, int>();
	/// <summary>
	/// Stops repeated Resources.Load calls once the default texture is found missing.
	/// </summary>
	private bool mFailedToLoadeDefaultAvatar = false;
	private Texture2D mDefaultAvatarImage;
	public Texture2D DefaultAvatarImage {
		get { 
			// Loaded lazily on first access; if the resource is missing, later reads return null
			// without trying again.
			if( mDefaultAvatarImage == null && !mFailedToLoadeDefaultAvatar )  {
				mDefaultAvatarImage = Resources.Load("GlobalTextures/playericon", typeof(Texture2D)) as Texture2D;
				if( mDefaultAvatarImage == null ) {
					mFailedToLoadeDefaultAvatar = true;
				}
			}

			return mDefaultAvatarImage;
		}
	}
	
	public void ClearAvatarImage( int userId )
	{
		AvatarLoader.log.Info("Clearing Avatar Image for id: ", userId);
		mImages.Remove(userId);
	}
	
	/// <summary>
	/// A cache hit calls back synchronously; a miss calls back later, and only on success. Once the
	/// failure limit is reached, the callback is dropped without being invoked.
	/// </summary>
	public void GetAvatarImage( int userId, AvatarImageCallback callback )
	{
		AvatarLoader.log.Info("GetAvatarImage for ", userId);
		if( mImages.ContainsKey(userId) ) {
			callback(userId, mImages[userId]);
		} else if( !mFailed.ContainsKey(userId) || mFailed[userId] < MAX_DOWNLOAD_ATTEMPTS) 
		{
			// For user id 42 the path ends in "/42", after the configured root and bucket.
			string url = StringUtil.EmptyStringBuilder.Append("http://").Append(Config.Inst.AWS_ROOT_URL).Append('/').Append(Config.Inst.AVATARS_S3_BUCKET).Append('/').Append(userId).ToString();
			DownloadImage(userId, url, callback);
		}
	}
	
	/// <summary>
	/// Creating the pending key here also makes a later GetAvatarImage for the id queue behind it
	/// instead of starting a request.
	/// </summary>
	public void AddCallbackWithoutTriggeringDownload( int userId, AvatarLoader.AvatarImageCallback callback )
	{
		if( !mPending.ContainsKey(userId) ) {
			mPending[userId] = new List<AvatarLoader.AvatarImageCallback>();
		}
		mPending[userId].Add(callback);
	}
	
	private void DownloadImage( int userId, string url, AvatarLoader.AvatarImageCallback callback )
	{
		AvatarLoader.log.Info("downloading image from : " + url);
		// The first caller for an id starts the request; later callers only join the list, so they
		// all share one download.
		if( !mPending.ContainsKey(userId) ) {
			mPending[userId] = new List<AvatarLoader.AvatarImageCallback>();
			Services.Inst.WebService.Load(userId, url, new WebService.WWWRequestCallback(this.OnWWWFinishedBase64Encoded), 
				new WebService.WWWRequestCallback(this.OnImageFailed), null);
		}
		mPending[userId].Add(callback);
	}
	
	/// <summary>
	/// Treats the body as UTF-8 base64 text and has ImageProcessing decode it; any exception while
	/// reading or decoding counts as a failed attempt.
	/// </summary>
	void OnWWWFinishedBase64Encoded( WebService.Request wwwr )
	{
		try {
			AvatarLoader.log.Info("Received Base64 Encoded Image: ", wwwr.id, " . Length of ", wwwr.www.bytes.Length);
			if( wwwr.www.bytes.Length == 0 ) { OnImageFailed(wwwr); }
			
			string s = System.Text.Encoding.UTF8.GetString( wwwr.www.bytes );
			if( string.IsNullOrEmpty(s) ) { OnImageFailed(wwwr); }
			
			OnImageLoaded( wwwr.id, ImageProcessing.Base64StringToTexture2D(s, 80, 80) );
		}catch( Exception e ) {
			AvatarLoader.log.Error("Error parsing bytes from ", wwwr.www.url, " | "+ e.Message);
			OnImageFailed(wwwr);
		}
	}
	
	/// <summary>
	/// The texture is created at the downloaded image's size, then LoadImage fills it from the raw
	/// bytes.
	/// </summary>
	void OnWWWFinishedImage( WebService.Request wwwr )
	{
		AvatarLoader.log.Info("Received Raw Image: " , wwwr.id);
		Texture2D tex = new Texture2D(wwwr.www.textureNonReadable.width, wwwr.www.textureNonReadable.height);  
        tex.LoadImage(wwwr.www.bytes);
		OnImageLoaded( wwwr.id, tex );
	}
	
	/// <summary>
	/// The block flag is cleared first, so the texture fetched next is uploaded rather than only
	/// cached.
	/// </summary>
	public void ForceUploadUserAvatar() {
		BLOCK_AVATAR_UPLOAD = false;
		GetNativeDeviceAccountImage();
	}
	
	private void OnImageLoaded( int id, Texture2D tex )
	{
		if( tex == null ) {
			AvatarLoader.log.Error( "OnImageLoaded received a null Texture2D");
			return;
		}
		
		try {
			// This check runs before caching, and HandleProcessingAndUploadingOfNewImage's
			// returned texture is ignored, so tex itself is what gets cached.
			if( mAvatarNeedsToBeUploaded && id == Config.Inst.USER_ID_INT ) { //need to validate avatar
				if( !BLOCK_AVATAR_UPLOAD ) {
					
					HandleProcessingAndUploadingOfNewImage(tex);
				}
				mAvatarNeedsToBeUploaded = false;
			}

			mImages[ id ] = tex;
			if( mPending.ContainsKey(id) ) {
				List<AvatarLoader.AvatarImageCallback> list = mPending[id];
				for( int i=0; i < list.Count; i++ ) {
					list[i].Invoke(id, tex);
				}
				mPending.Remove(id);
			}
		}catch( Exception e ) {
			// An exception from any callback lands here, skipping the rest of the list and leaving
			// the pending entry in place.
			AvatarLoader.log.Error("OnImageLoaded: " + e.Message);
		}
	}

	/// <summary>
	/// For other users the waiting callbacks are removed and re-requested through GetAvatarImage;
	/// the local user's queue stays, and a retry goes back through the native framework path
	/// instead.
	/// </summary>
	private void OnImageFailed( WebService.Request wwwr )
	{
		AvatarLoader.log.Warn("Avatar Image failed to download");
		
		List<AvatarLoader.AvatarImageCallback> waiting = null;
		if( wwwr.id != Config.Inst.USER_ID_INT && mPending.TryGetValue(wwwr.id, out waiting) ) {
			mPending.Remove(wwwr.id);
		}
		
		if( !mFailed.ContainsKey(wwwr.id) ) {
			mFailed[wwwr.id] = 1;
		} else {
			mFailed[wwwr.id]++;
		}
		
		// Example: the first failure sets the count to 1, and 1 < 2 starts a retry; a second
		// failure makes it 2 and the id is abandoned.
		if( mFailed[wwwr.id] < MAX_DOWNLOAD_ATTEMPTS ) {
			AvatarLoader.log.Info("Failed to download avatar for ", wwwr.id, " | user - ", Config.Inst.USER_ID_INT);
			if( wwwr.id == Config.Inst.USER_ID_INT ) {
				GetNativeDeviceAccountImage ();
			} else if( waiting != null ) {
				for( int i=0; i < waiting.Count; i++ ) {
					// The first re-request starts a new download because the pending key was
					// removed; the others join its list.
					GetAvatarImage(wwwr.id, waiting[i]);
				}
			}
		}
	}
	
	/// <summary>
	/// If FrameworkComms is null, nothing is requested and the upload flag stays set for any later
	/// local-user load.
	/// </summary>
	public void GetNativeDeviceAccountImage()
	{
		mAvatarNeedsToBeUploaded = true;
		
		AvatarLoader.log.Info("calling GetNativeDeviceAccountImage");

		if( Game.Entity.RootView.Inst.FrameworkComms != null ) {
			AvatarLoader.log.Info("Call to framework for local user avatar");
			Game.Entity.RootView.Inst.FrameworkComms.GetPlayerAvatar( Call<Game.Comms.Framework.FrameworkResponse>.Make(this.OnFrameworkAvatarBlobReceived) );
		} else {
			AvatarLoader.log.Info("Cannot grab default web avatar. Framework is null");
		}
	}
	
	void OnFrameworkAvatarBlobReceived( Game.Comms.Framework.FrameworkResponse fr )
	{
		AvatarLoader.log.Info("Avatar blob recevied: " + fr.Data );
		
		if( fr.Successful ) {
			AvatarLoader.log.Info("request to framework for player avatar successful");
			
			// "integ" picks the download route and "avatar" holds the URL. Every route loads under
			// the local user id, so results reach OnImageLoaded's upload check and OnImageFailed's
			// native retry.
			Dictionary<string,object> blob = MiniJSON.Json.Deserialize(fr.Data) as Dictionary<string, object>;
			string integ = blob.ContainsKey("integ") ? blob["integ"] as string : null;
			string avatar = blob.ContainsKey("avatar") ? blob["avatar"] as string : null;
			
			// Makes a handoff to the API if possibly
			if( !string.IsNullOrEmpty(avatar) ) {
				AvatarLoader.log.Info("Avatar URL from Framework: " + avatar + " | integ: "+ integ );
				// "fbg" appends redirect=false and parses the JSON that comes back, "kxp" asks for
				// JSON holding a URL, and "gpl" downloads the image directly; any other value ends
				// with a warning.
				if( integ == "fbg" ) {
					AvatarLoader.log.Warn("Unity Bug: Facebook redirect causes download to fail. Parsing Facebook url on the client" );
					Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, (avatar+"&redirect=false"), new WebService.WWWRequestCallback(this.FacebookImageRedirectWorkAround), 
						new WebService.WWWRequestCallback(this.OnImageFailed), null);
				} else if( integ == "kxp" ) {
					Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, (avatar+"?accept=application/json"), new WebService.WWWRequestCallback(this.OnKXPBlob), 
						new WebService.WWWRequestCallback(this.OnImageFailed), null);
				} else if( integ == "gpl" ) {
					Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, avatar, new WebService.WWWRequestCallback(this.OnWWWFinishedImage), 
						new WebService.WWWRequestCallback(this.OnImageFailed), null);
				} else {
					AvatarLoader.log.Warn("Platform not supported: " + integ );
				}
			} else {
				AvatarLoader.log.Warn("No Url found for avatar (OnFrameworkAvatarBlobReceived)" );
			}
		} else {
			AvatarLoader.log.Warn("request to framework for player avatar failed");
		}
	}
	
	/// <summary>
	/// Expects a JSON object with "url"; graph.facebook URLs go through the redirect workaround,
	/// and others download as raw images.
	/// </summary>
	private void OnKXPBlob( WebService.Request wwwr )
	{
		AvatarLoader.log.Info("Received callback from SELVAVO API, blob: " + wwwr.www.text );
		Dictionary<string, object> blob = MiniJSON.Json.Deserialize(wwwr.www.text) as Dictionary<string, object>;
		string url = blob.ContainsKey("url") ? blob["url"] as string : null;
		if( !string.IsNullOrEmpty(url) ) {
			// Sometimes the SELVAVO api returns a facebook image url and needs to be parsed by the WWW class
			if( url.IndexOf("graph.facebook") >= 0 ) {
				AvatarLoader.log.Warn("Unity Bug: Facebook redirect causes download to fail. Parsing Facebook url on the client" );
				Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, (url+"&redirect=false"), new WebService.WWWRequestCallback(this.FacebookImageRedirectWorkAround), 
						new WebService.WWWRequestCallback(this.OnImageFailed), null);
			} else {
				AvatarLoader.log.Info("Got SELVAVO image from SELVAVO avatar endpoint, loading...");
				Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, url, new WebService.WWWRequestCallback(this.OnWWWFinishedImage), 
						new WebService.WWWRequestCallback(this.OnImageFailed), null);
			}
		} else {
			AvatarLoader.log.Warn("URL was null from SELVAVO api endpoint");
		}
	}
	
	/// <summary>
	/// Reads data.url from a body such as {"data":{"url":"..."}}, then downloads that URL as a raw
	/// image for the local user.
	/// </summary>
	private void FacebookImageRedirectWorkAround( WebService.Request wwwr )
	{
		AvatarLoader.log.Info("Received callback from Facebook API. New url: " + wwwr.www.text );
		Dictionary<string, object> blob = MiniJSON.Json.Deserialize(wwwr.www.text) as Dictionary<string, object>;
		if (blob == null) { AvatarLoader.log.Error ("root node is null"); return; }
		
		
		if (blob.ContainsKey ("data")) {
			AvatarLoader.log.Info ("data found on root node: " + blob["data"]);
			Dictionary<string, object> blob2 = blob ["data"] as Dictionary<string, object>; 
			AvatarLoader.log.Info ("data found on dict node: " + blob2["url"]);

			string url = blob2.ContainsKey("url") ? blob2["url"] as string : null;
			AvatarLoader.log.Info ("url is : " + url);

			if( !string.IsNullOrEmpty(url) ) {
				AvatarLoader.log.Warn("Avatar URL from Facebook redirect workaround: " + url );
				Services.Inst.WebService.Load( Config.Inst.USER_ID_INT, url, new WebService.WWWRequestCallback(this.OnWWWFinishedImage), 
					new WebService.WWWRequestCallback(this.OnImageFailed), null);
			} 
			else {
				AvatarLoader.log.Warn("No Url found for avatar (FacebookImageRedirectWorkAround)" );
			}
		}
		else {
			AvatarLoader.log.Warn("root node does not contain key: data");
		}
	}

	/// <summary>
	/// On success, loads the local Social user's profile, and OnUsersLoaded hands its image to
	/// OnImageLoaded under the local user id.
	/// </summary>
	private void OnMobileSocialAuthenticate( bool success )
	{
		if( success ) {
			Debug.Log("OnMobileSocialAuthentication successful");
			string printString = "Username: " + UnityEngine.Social.localUser.userName + "\nUser ID: " + UnityEngine.Social.localUser.id +
				"\nIsUnderage: " + UnityEngine.Social.localUser.underage + "\nState: " + UnityEngine.Social.localUser.state.ToString () + "\nID: " + UnityEngine.Social.localUser.id;
			Debug.Log (printString);
			
			AvatarLoader.log.Warn("trying to grab profile pic: "+ printString );
			
			string[] id = new string[]{ UnityEngine.Social.localUser.id };
			UnityEngine.Social.LoadUsers(id, this.OnUsersLoaded);
		} else {
			Debug.Log("OnMobileSocialAuthentication failed");
		}
	}
	
	/// <summary>
	/// Only the first returned profile is used.
	/// </summary>
	private void OnUsersLoaded( UnityEngine.SocialPlatforms.IUserProfile[] users ) 
	{
		if( users.Length > 0 ) {
			AvatarLoader.log.Info("OnUsersLoaded. ", users[0].userName);
			if( users[0].image != null ) {
				OnImageLoaded(Config.Inst.USER_ID_INT, users[0].image);
			} else {
				AvatarLoader.log.Error( "user image is null" );
			}
		} else {
			AvatarLoader.log.Error( "received 0 users from Social API" );
		}
	}
	
	/// <summary>
	/// Downloads under id 0 with an empty callback, so the result only fills the cache entry for id
	/// 0.
	/// </summary>
	public void GetFacebookProfilePicture() 
	{
		AvatarLoader.log.Info("Attempting to grab FB picture");
		
		if( FB.IsLoggedIn ) {
			DownloadImage(0, "https://graph.facebook.com/" + FB.UserId + "/picture?type=large", (id, tex) => { });
		} else {
			AvatarLoader.log.Warn("FACEBOOK NOT LOGGED IN. CANT GRAB PROFILE PICTURE");
		}
	}
	
	/// <summary>
	/// Square-crops, scales to 100 by 100, encodes as PNG then base64 text, and sends it through
	/// the framework; the async result is only logged.
	/// </summary>
	private Texture2D HandleProcessingAndUploadingOfNewImage(Texture2D tex)
	{
		//square crops then resize
		tex = ImageProcessing.SquareCropAndCenterImage(tex);
		tex = ImageProcessing.ScaleTexture(tex, AvatarLoader.AVATAR_SIZE, AvatarLoader.AVATAR_SIZE);
		
		// Convert to base64 String for pssing thru the framework service
		string base64String = System.Text.Encoding.UTF8.GetString(ImageProcessing.EncodeByteArrayToBase64(ImageProcessing.TextureToPNG(tex)));
		
		// Requests an upload response from the framework. Happens at most once every app session - when we are able to grab a new image from the native portal
		string response = Game.Entity.RootView.Inst.FrameworkComms.SetPlayerAvatar(base64String, Call<Game.Comms.Framework.FrameworkResponse>.Make(this.OnFrameworkUploadResponse) );
		// SetPlayerAvatar also returns a string synchronously, which is only logged.
		AvatarLoader.log.Info("Framework return string: " + response);
		return tex;
	}
	
	void OnFrameworkUploadResponse( Game.Comms.Framework.FrameworkResponse fr )
	{
		AvatarLoader.log.Info( "Response from framework upload: Success: ", fr.Successful.ToString(), ". Data: ", fr.Data );
	}
}
