/*
 * Displays one feed entry: its message, an avatar for battle reports or a state icon otherwise,
 * and a relative age label. Init must run first, because UpdateTimeStamp and the click handlers
 * read the package and the label it stores. The row starts transparent. FadeIn only arms a timer,
 * Update starts the alpha tween once the timer passes, and OnFadeIn then removes the tween. Clicks
 * go to the package itself or, for filtering, back to the owning PlayerFeedController.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.Audio;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed
{
	public class FeedItem : MonoBehaviour
	{
		private const float FADE_IN_TIME = 0.2f;

		#region Display
	
		/// <summary>
		/// Read by PlayerFeedController when a row loads, to set the spacing between rows.
		/// </summary>
		public int mOverideItemHeight = 40;

		private PlayerFeedController mController;
		private FeedItemPackage mData;

		public GameObject mMessage;
		public GameObject mAvatar;
		public GameObject mTimeStamp;
		public GameObject mFilterButton;

		public UIWidget mTweenContainer;
		public UISprite mIcon;

		/// <summary>
		/// Maps a feed type to a sprite name; an entry whose State is Default, in any case, is the
		/// fallback LoadIcon uses.
		/// </summary>
		public StateIcons[] mIcons;
		[System.Serializable]
		public struct StateIcons
		{
			public string State;
			public string SpriteName;
		}

		#endregion
	
		#region Logic

		private float mTimeBeforeFadeBegins;
		private bool mWatchForFade;
		private float mFadeWatchCurrentTimer;
		public TweenAlpha mTweenAlpha;
		private EventDelegate mDel;

		private UILabel mTimeLabel;
		public UIDragScrollView mDragScrollView;

		#endregion

		public UIDragScrollView DragScrollView
		{
			get { return mDragScrollView; }
		}
	
	
		void Update()
		{
			if(mWatchForFade)
			{
				mFadeWatchCurrentTimer += Time.deltaTime;
				if(mFadeWatchCurrentTimer > mTimeBeforeFadeBegins)
				{
					mTweenAlpha.delay = mTimeBeforeFadeBegins;
					mTweenAlpha.PlayForward();
					mTweenAlpha.onFinished.Add(mDel);
					mWatchForFade = false;
				}
			}
		}

		public void Init(PlayerFeedController controller,FeedItemPackage data)
		{
			mController = controller;
			mData = data;
			mWatchForFade = false;

			// Zero alpha keeps the row hidden until FadeIn has been called and its delay has
			// passed.
			mTweenContainer.alpha = 0;
			mTweenAlpha.PlayForward(); //it needs to be forward forward or reverse to init properly
			mTweenAlpha.PlayReverse();
		
			UILabel messageLabel = mMessage.GetComponent<UILabel>();
			messageLabel.text = data.Message;

			mTimeLabel = mTimeStamp.GetComponent<UILabel>();

			// Battle reports show the avatar instead of the icon; if mAvatar is unassigned they
			// fall through to the icon branch like any other type.
			if(mAvatar != null && data.FeedType == "BattleReport") //a little hacky to conditionally display this
			{
				mAvatar.SetActive(true); //must keep it disabled in scene
				InitAvatarImage(data);
			}
			else if(mIcon != null)
			{
				mIcon.gameObject.SetActive(true);
				LoadIcon(data.FeedType); //only load the icon if its necessary
			}

			UpdateTimeStamp();

			mDel = new EventDelegate(this,"OnFadeIn");
		}

		public void InitAvatarImage(FeedItemPackage data)
		{
			// With no context string the avatar is shown but bound to no picture data.
			if(data.ContextString == string.Empty)
			{
				return;
			}

			// Each item gets its own root context key, for example /dialog.feed.item.42 for Id 42,
			// so rows never overwrite each other's avatar data.
			string path = StringUtil.EmptyStringBuilder.Append("/dialog.feed.item.").Append(data.Id).ToString();
			Context context = Context.Root.GetContext();
			context[path] = data.ContextString;
		
			PlayerProfilePicture setupImage = mAvatar.GetComponent<PlayerProfilePicture>();
			if(setupImage != null)
			{
				setupImage.SetBindString(path);
			}
		}	

		public void LoadIcon(string state)
		{
			string defaultIconName = string.Empty;

			// One pass: a matching state returns at once, and the Default entry is remembered so
			// it is used when the loop ends without a match; with no Default the sprite name
			// becomes empty.
			for(int i = 0;i < mIcons.Length; i++)
			{
				if(mIcons[i].State.Equals("Default", System.StringComparison.InvariantCultureIgnoreCase))
				{
					defaultIconName = mIcons[i].SpriteName;
				}

				if(mIcons[i].State.Equals(state, System.StringComparison.InvariantCultureIgnoreCase))
				{
					mIcon.spriteName = mIcons[i].SpriteName;
					return;
				}
			}

			//if no state found, do default
			mIcon.spriteName = defaultIconName;
		}

		public void UpdateTimeStamp()
		{
			// This builder context is shared by every row, so units is cleared and then set just
			// before Process, and a value left by another row cannot reach the now text.
			Context context = Context.Root.Get("dialog.feedItem.feedBuilder");
			context.ClearData("units");

			string keyText = "[/s.feed_timeStamp_now]";
			float hourValue = 3600.0f;
			float dayValue = 24.0f * hourValue;
			float weekValue = 7.0f * dayValue;

			long now = OSTime.GetUTCTimeMilli();
			long dif = now - mData.TimeStamp;
			// Example: a timestamp 5,400,000 ms old is 5400 s, past an hour but under a day, so
			// hours is 1.5, floored to 1, and the single-hour text is used. A future timestamp
			// gives negative seconds and shows now.
			float seconds = dif / 1000.0f;

			// Bands: under 120 s is now, then whole minutes below 3600 s, whole hours below 86400
			// s, whole days below 604800 s, else whole weeks.
			if(seconds < 120) //wait till its 2 minutes passed
			{
				keyText = "[/s.feed_timeStamp_now]";
			}
			else if(seconds < hourValue)
			{
				float minutes = seconds/60;
				context["units"] = Mathf.FloorToInt(minutes);
				keyText = "[/s.feed_timeStamp_minutes]";
			}
			else if(seconds < dayValue)
			{
				float hours = seconds/hourValue;
				int iHour = Mathf.FloorToInt(hours);
				context["units"] = iHour;

				if(iHour == 1)

				{
					keyText = "[/s.feed_timeStamp_hour_single]";
				}
				else
				{
					keyText = "[/s.feed_timeStamp_hours]";
				}
			}
			else if(seconds < weekValue)
			{
				float days = seconds/dayValue;
				int iDay = Mathf.FloorToInt(days);
				context["units"] = iDay;

				if(iDay == 1)
				{
					keyText = "[/s.feed_timeStamp_day_single]";
				}
				else
				{
					keyText = "[/s.feed_timeStamp_days]";
				}
			}
			else
			{
				float weeks = seconds/weekValue;
				int iWeeks = Mathf.FloorToInt(weeks);
				context["units"] = iWeeks;

				if(iWeeks == 1)
				{
					keyText = "[/s.feed_timeStamp_week_single]";
				}
				else
				{
					keyText = "[/s.feed_timeStamp_weeks]";
				}
			}

			mTimeLabel.text = context.Process(keyText);
		}



		public void OnItemClick()
		{
			mData.OnItemClick();
		}

		/// <summary>
		/// The controller toggles, clearing filters if any is set and otherwise filtering by this
		/// row's type.
		/// </summary>
		public void OnFilterClick()
		{
			mController.OnFilterClick(mData.FeedType);
		}

		#region Tweening

		/// <summary>
		/// Only arms the timer; Update starts the tween after fadeDelay seconds.
		/// </summary>
		public void FadeIn(float fadeDelay)
		{
			mTimeBeforeFadeBegins = fadeDelay;
			mWatchForFade = true;
			mFadeWatchCurrentTimer = 0.0f; 
		}

		/// <summary>
		/// Runs when the fade tween finishes; detaches and clears the delegate, destroys the tween
		/// component and drops both references.
		/// </summary>
		public void OnFadeIn()
		{
			if(mTweenAlpha != null) 
			{ 
				if(mDel != null) 
				{ 
					mTweenAlpha.onFinished.Remove(mDel); 
					mDel.Clear(); 
				} 
			
				Destroy(mTweenAlpha);
				NGUITools.Destroy(mTweenAlpha);
			}
			mDel = null;
			mTweenAlpha = null;
		}

		#endregion
	}
}
