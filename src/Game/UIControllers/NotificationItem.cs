/*
 * Drives one on-screen entry of the HUD notification list, showing a HUDNotificationItem's
 * message, target text and a state icon. Init fills the labels and starts a fade-in. Update then
 * runs a per-frame state machine: a short spawn-protection window, vertical slides requested
 * through SlideToIndex, an optional timeout that fades the entry before closing it, and a
 * drag-left or click dismissal that slides it sideways. The timeout and dismissal paths end in
 * AutoClose, which sets mIgnoreAllInput so Update stops, marks the item read and reports back
 * through the item's close callbacks.
 */
using System;
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.UIControllers
{
	/// <summary>
	/// The class that defines the objects in the Hud notification list
	/// This controller manages the actual UI for each notification
	/// It's mostly a skin over the HUDNotification data that the
	/// hud notification controller filters through rules and such
	/// </summary>
	public class NotificationItem : MonoBehaviour
	{
		protected const float TIME_TO_FADE = 2f;
		protected const float TIME_TO_SLIDE = 0.2f;
		protected const float DISMISS_SLIDE_X = -200f;
		protected const float TIME_SPAWN_PROTECTION_COOLDOWN = 0.5f;

		[SerializeField]
		protected UILabel mMessageType;
		[SerializeField]
		protected UISprite mIcon;
		[SerializeField]
		protected UILabel mMessageTarget;
		[SerializeField]
		protected ScriptIDComponent mScriptId;
		[SerializeField]
		protected StateIcons[] mIcons;

		protected bool mTimeoutActive;
		protected PlayerFeed.HUDNotificationItem mItem;
		protected bool mIsSliding;
		protected bool mIsFading;
		protected int mSlideTargetIndex;
		/// <summary>
		/// Seconds counted while the timeout runs; it is reset to zero when the fade starts, so it
		/// measures the wait before fading first and the fade itself afterwards.
		/// </summary>
		protected float mActivationTime;
		protected float mDurationBeforeFade;
		/// <summary>
		/// Takes the value of mSlideTargetIndex only when a slide finishes, so CurrentIndex and
		/// TargetIndex differ while the entry is moving.
		/// </summary>
		protected int mCurrentIndex;
		protected Vector3 mSlideStartPos;
		protected Vector3 mSlideTargetDestination;
		protected float mCurrentSlideTime;
		protected bool mIsDismissed;
		protected bool mBarDown;
		/// <summary>
		/// Screen x of the pointer at press time, the reference point for drag-left dismissal.
		/// </summary>
		protected float mMouseDownPos;
		/// <summary>
		/// Set by AutoClose so that every later frame returns before any branch of Update runs.
		/// </summary>
		protected bool mIgnoreAllInput;
		protected bool mClicked;
		protected bool mSpawnProtectActive;
		protected float mSpawnProtectCooldown;

		public PlayerFeed.HUDNotificationItem HudNotification
		{
			get { return mItem; }
		}

		public PlayerFeed.HUDNotificationItem Item
		{
			get { return mItem; }
		}

		public int CurrentIndex
		{
			get { return mCurrentIndex; }
		}

		public int TargetIndex
		{
			get { return mSlideTargetIndex; }
		}

		protected virtual void Update()
		{
			// For the first 0.5 seconds after Init, all of Update is held back, including slides
			// and the timeout; the press and click handlers check this flag too.
			if (mSpawnProtectActive)
			{
				mSpawnProtectCooldown += Time.deltaTime;
				if (mSpawnProtectCooldown >= TIME_SPAWN_PROTECTION_COOLDOWN)
				{
					mSpawnProtectActive = false;
				}
				else
				{
					return;
				}
			}

			if (mIgnoreAllInput)
			{
				return;
			}

			if (mIsSliding)
			{
				mCurrentSlideTime += Time.deltaTime;
				if (mCurrentSlideTime < TIME_TO_SLIDE)
				{
					// Linear interpolation over 0.2 seconds, so at 0.1 s the entry is halfway
					// between start and destination.
					transform.localPosition = Vector3.Lerp(mSlideStartPos, mSlideTargetDestination, mCurrentSlideTime / TIME_TO_SLIDE);
				}
				else
				{
					mIsSliding = false;
					// Snaps to the exact destination because the last frame usually passes
					// TIME_TO_SLIDE.
					transform.localPosition = mSlideTargetDestination;
					mCurrentIndex = mSlideTargetIndex;
				}
			}

			if (mTimeoutActive)
			{
				mActivationTime += Time.deltaTime;
				// Example with dismissalTime 5: mDurationBeforeFade is 3, so after 3 seconds the
				// alpha tween to zero starts and the counter restarts, and 2 seconds later
				// AutoClose runs, 5 seconds in all. A dismissalTime below 2 gives a negative wait,
				// and the fade starts on the first timed frame.
				if (mIsFading)
				{
					if (mActivationTime > TIME_TO_FADE)
					{
						AutoClose();
					}
				}
				else if (mDurationBeforeFade < mActivationTime)
				{
					mIsFading = true;
					mActivationTime = 0f;
					TweenAlpha.Begin(gameObject, TIME_TO_FADE, 0f);
				}
			}

			// Once the pointer is more than 10 pixels left of where the bar was pressed, the entry
			// is dismissed; items without DismissAfterInteraction ignore dragging.
			if (mBarDown && !mIsDismissed && mItem.DismissAfterInteraction)
			{
				if (Input.mousePosition.x < mMouseDownPos - 10f)
				{
					Dismiss();
				}
			}

			if (mIsDismissed)
			{
				// Shares mCurrentSlideTime with normal slides; Dismiss resets it, so this phase
				// lasts 0.2 seconds before AutoClose.
				mCurrentSlideTime += Time.deltaTime;
				if (mCurrentSlideTime >= TIME_TO_SLIDE)
				{
					transform.localPosition = mSlideTargetDestination;
					AutoClose();
				}
				else
				{
					transform.localPosition = Vector3.Lerp(mSlideStartPos, mSlideTargetDestination, mCurrentSlideTime / TIME_TO_SLIDE);
				}
			}
		}

		public virtual void Init(PlayerFeed.HUDNotificationItem item, float dismissalTime, int currentIndex)
		{
			mItem = item;
			// Only AutoDismiss items run the timeout; others stay until clicked or dragged.
			mTimeoutActive = item.AutoDismiss;
			mActivationTime = 0f;
			mDurationBeforeFade = dismissalTime - TIME_TO_FADE;

			if (mMessageType != null)
			{
				mMessageType.text = item.Message;
			}
			if (mMessageTarget != null)
			{
				mMessageTarget.text = item.MessageTarget;
			}

			mCurrentIndex = currentIndex;
			// Alpha is set to zero instantly and then tweened to full over the slide time, which
			// gives a fade-in.
			TweenAlpha.Begin(gameObject, 0f, 0f);
			TweenAlpha.Begin(gameObject, TIME_TO_SLIDE, 1f);
			mSpawnProtectActive = true;
			mSpawnProtectCooldown = 0f;
			LoadIcon(item.NoteType);

			if (mScriptId != null)
			{
				// Builds "notification." followed by the item's ScriptID through the builder
				// supplied by StringUtil.
				mScriptId.ScriptID = StringUtil.EmptyStringBuilder.Append("notification.").Append(mItem.ScriptID).ToString();
			}
		}

		protected virtual void OnDestroy()
		{
		}

		protected void LoadIcon(string state)
		{
			if (mIcon == null)
			{
				return;
			}

			string defaultSprite = string.Empty;
			// The first entry whose State matches, ignoring case, wins at once. The "Default"
			// entry is used only when no entry matches; with neither, the sprite name becomes
			// empty.
			for (int i = 0; i < mIcons.Length; i++)
			{
				if (mIcons[i].State.Equals("Default", StringComparison.OrdinalIgnoreCase))
				{
					defaultSprite = mIcons[i].SpriteName;
				}
				if (mIcons[i].State.Equals(state, StringComparison.OrdinalIgnoreCase))
				{
					mIcon.spriteName = mIcons[i].SpriteName;
					return;
				}
			}
			mIcon.spriteName = defaultSprite;
		}

		public void SlideToIndex(int index, float destinationY)
		{
			// A dismissed entry keeps its sideways slide and ignores reordering.
			if (mIsDismissed)
			{
				return;
			}

			if (index != mCurrentIndex)
			{
				mSlideTargetIndex = index;
				// A new target restarts the slide from the current position, even mid-slide, and
				// only y changes.
				mSlideStartPos = new Vector3(transform.localPosition.x, transform.localPosition.y, transform.localPosition.z);
				mSlideTargetDestination = transform.localPosition;
				mSlideTargetDestination.y = destinationY;
				mCurrentSlideTime = 0f;
				if (!mIsSliding)
				{
					mIsSliding = true;
				}
			}
		}

		public void EndSlide()
		{
			mIsSliding = false;
		}

		public void AutoClose()
		{
			// Set first so that Update returns on later frames and does not call AutoClose again.
			mIgnoreAllInput = true;
			mTimeoutActive = false;
			mItem.HasBeenRead = true;
			// mClicked is true only after a left click accepted by OnBarClick; every other path
			// reports OnAutoClose.
			if (mClicked)
			{
				mItem.OnClickClose();
			}
			else
			{
				mItem.OnAutoClose();
			}
		}

		public void OnBarDoubleClick()
		{
			// NGUI reports touch ID -2 for the right mouse button, so only a right double-click
			// clears all notifications.
			if (UICamera.currentTouchID == -2)
			{
				UIEventController.onClearNotifications.Invoke();
			}
		}

		public virtual void OnBarClick()
		{
			// A right click still dismisses the entry but leaves mClicked false, so the close is
			// reported as an auto close.
			bool isRightClick = UICamera.currentTouchID == -2;
			if (mIsDismissed || mSpawnProtectActive)
			{
				return;
			}

			mTimeoutActive = false;
			mItem.HasBeenRead = true;
			mClicked = !isRightClick;
			if (mItem.DismissAfterInteraction)
			{
				Dismiss();
			}
			else
			{
				SoftDismiss();
			}
		}

		public virtual void OnBarDown()
		{
			// A press during a slide, after dismissal or inside spawn protection starts no drag.
			if (mIsSliding || mIsDismissed || mSpawnProtectActive)
			{
				return;
			}
			mBarDown = true;
			mMouseDownPos = Input.mousePosition.x;
		}

		public virtual void OnBarUp()
		{
			if (mIsDismissed)
			{
				return;
			}
			mBarDown = false;
		}

		protected void Dismiss()
		{
			mIsDismissed = true;
			// The fade and the sideways slide both take 0.2 seconds; the entry moves 200 units
			// left of its current local position.
			TweenAlpha.Begin(gameObject, TIME_TO_SLIDE, 0f);
			mSlideStartPos = transform.localPosition;
			mSlideTargetDestination = transform.localPosition;
			mSlideTargetDestination.x += DISMISS_SLIDE_X;
			mCurrentSlideTime = 0f;
		}

		protected void SoftDismiss()
		{
			// Without DismissAfterInteraction the entry stays on screen, and a left click only
			// fires OnClickClose on the item.
			if (mClicked)
			{
				mItem.OnClickClose();
			}
		}

		public void ResetActivationTime()
		{
			// Restarts whichever phase is counting, either the wait before fading or the 2-second
			// fade window; an alpha tween that has already begun keeps running.
			mActivationTime = 0f;
		}

		public string ToDEBUGString()
		{
			StringBuilder builder = new StringBuilder(" - id: ")
				.Append(Item.ID)
				.Append(" - Cur Index: ").Append(CurrentIndex)
				.Append(" - Tgt Index: ").Append(TargetIndex)
				.Append(" - Msg: ").Append(Item.Message)
				.Append(" - Msg Target").Append(Item.MessageTarget);
			return builder.ToString();
		}

		[System.Serializable]
		public struct StateIcons
		{
			/// <summary>
			/// Compared case-insensitively with the notification type; "Default" marks the fallback
			/// sprite.
			/// </summary>
			public string State;
			public string SpriteName;
		}
	}
}
