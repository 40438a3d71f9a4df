/*
 * Animated progress bar with an optional whole-number label. Awake builds the bind string from the
 * min, current and max settings, then parks the positive and negative overlay sprites on the
 * foreground sprite, hidden. The first UpdateValue snaps the bar. Later changes start a tween
 * lasting mSpeed seconds: Update calls AnimateToTarget, which eases the label and bar widths from
 * the old target to the new one, then snaps to final positions and disables the component. On a
 * decrease the foreground jumps to the target while the negative sprite shrinks from the old
 * width; on an increase the positive sprite shows the target width while the foreground grows.
 */
using System.Text;
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Progress")]
	public class ContextProgressComponent : ContextBindComponent
	{
		#region Properties
		[SerializeField]
		private string mDefaultMinValueContext = "0";
		[SerializeField]
		private string mDefaultCurValueContext = "[cur]";
		[SerializeField]
		private string mDefaultMaxValueContext = "[max]";
		[SerializeField]
		private UILabel			mLabel;
		[SerializeField]
		private UISprite		mBarForegroundSprite;
		[SerializeField]
		private UISprite		mBarBackgroundSprite;
		[SerializeField]
		private UISprite		mNegativeSprite;
		[SerializeField]
		private UISprite		mPositiveSprite;
		[SerializeField]
		private Easing.EaseFuncType mEaseType = Easing.EaseFuncType.EaseInOutQuad;
		[SerializeField]
		private float				mSpeed = 2.0f;
		#endregion

		#region Overidden behaviours
		protected override void Awake()
		{
			base.Awake();

			// Build the bind string from the optional parameters
			StringBuilder builder = StringUtil.SharedStringBuilder;
			builder.Length = 0;
			SetupOptionalBindFloat( builder, mDefaultMinValueContext, out mDefaultMinValueContext, out mMinValue, 0.0f );
			SetupOptionalBindFloat( builder, mDefaultCurValueContext, out mDefaultCurValueContext, out mCurrentValue, 0.0f );
			SetupOptionalBindFloat( builder, mDefaultMaxValueContext, out mDefaultMaxValueContext, out mMaxValue, 1.0f );
			
			mBindString = builder.ToString();
			
			// The ease function is chosen once here; changing mEaseType later has no effect.
			mEaseFunc = Easing.GetEaseFunc(mEaseType);
			// Fallback values seed the previous state until the first update.
			mPreviousMax = mMaxValue;
			mPreviousCurrent = mCurrentValue;
			
			DebugUtils.Assert(mSpeed > 0.0f, "Speed must be greater than 0");

			// Overlays are placed on the foreground bar and hidden until a change shows one.
			if (mBarForegroundSprite != null)
			{
				if (mNegativeSprite != null)
				{
					mNegativeSprite.transform.position = mBarForegroundSprite.transform.position;				
					NGUITools.SetActive(mNegativeSprite.gameObject, false);
				}
				
				if (mPositiveSprite != null)
				{
					mPositiveSprite.transform.position = mBarForegroundSprite.transform.position;			
					NGUITools.SetActive(mPositiveSprite.gameObject, false);
				}
			}
		}

		public override string GetBindString()
		{
			return mBindString;
		}
		
		protected override void UpdateValue( Context context)
		{
			// Only max and current are read; min plays no part in the widths or the label.
			float maxValue = GetOptionalBindFloat( context, mDefaultMaxValueContext, mMaxValue);
			float currentValue = GetOptionalBindFloat( context, mDefaultCurValueContext, mCurrentValue);
			
			if (mInitialised)
			{
				// The tween starts from mPreviousCurrent, the last target rather than the value on
				// screen, so a change mid-tween restarts from that target.
				if (mPreviousCurrent != currentValue || mPreviousMax != maxValue)
				{
					// Modify the sprite
					mTweenCurStart = mPreviousCurrent;
					mTweenCurTarget = currentValue;
					mDecrease = currentValue < mPreviousCurrent;
					
					mPreviousCurrent = currentValue;
					mPreviousMax = maxValue;
					
					// Needs mDecrease, the tween endpoints and mPreviousMax set above.
					InitBarPosition();
					
					mLerpTimeCurrent = 0.0f;
					mLerping = true;
					// This enables Update so the tween runs; AnimateToTarget disables the
					// component again when it ends.
					enabled = true;
				}
			}
			else
			{
				mPreviousCurrent = currentValue;
				mPreviousMax = maxValue;

				// The first value is shown at once, without animation.
				SetFinalPositions();
				mInitialised = true;
			}
		}
		#endregion

		#region Unity messages
		void Update()
		{
			if(mLerping)
			{
				AnimateToTarget( Time.deltaTime);
			}
		}
		#endregion

		#region helpers
		// When Lerping our boss bars, this will draw the bars at the right location
		void AnimateToTarget( float dt)
		{
			float currentEaseValue = 0.0f;
			mLerpTimeCurrent += dt;
			
			// mSpeed is the tween length in seconds; once elapsed time reaches it, the bar snaps
			// to its final state.
			if (mLerpTimeCurrent >= mSpeed || mSpeed <= 0.0f)
			{
				mLerping = false;
				SetFinalPositions();
				enabled = false;
				return;
			}
			else if(mEaseFunc != null)
			{
				// Example: a blend of 0.25 from start 80 to target 40 gives 70.
				currentEaseValue = mEaseFunc(mLerpTimeCurrent, 0.0f, 1.0f, mSpeed);
				float newValue = Mathf.Lerp( mTweenCurStart, mTweenCurTarget, currentEaseValue);

				SetDisplayText( newValue);
				SetBarPosition( newValue);
			}
		}

		// No Easing - set the progress to the final bar position
		void SetFinalPositions()
		{
			SetDisplayText( mPreviousCurrent);
			// Width is current over max times the background width, e.g. 30/120 × 200 = 50. Both
			// the foreground and background sprites must be assigned, since neither is checked
			// here.
			mBarForegroundSprite.width = (int)((mPreviousCurrent / mPreviousMax) * mBarBackgroundSprite.width);
			
			if (mPositiveSprite != null)
			{
				NGUITools.SetActive(mPositiveSprite.gameObject, false);
			}
			if (mNegativeSprite != null)
			{
				NGUITools.SetActive(mNegativeSprite.gameObject, false);
			}
		}

		void SetDisplayText( float value)
		{
			if (mLabel != null)
			{
				// The value is floored before formatting, so 49.9 shows as 49.
				mLabel.text = StringUtil.FormatNumberPlacesStr( Mathf.FloorToInt( value).ToString());
			}
		}

		void InitBarPosition()
		{
			// Overlays are only used when both are assigned.
			if (mPositiveSprite != null && mNegativeSprite != null)
			{
				if (mDecrease)
				{
					NGUITools.SetActive(mNegativeSprite.gameObject, true);
					NGUITools.SetActive(mPositiveSprite.gameObject, false);
					// Example: max 100, background 200, drop from 80 to 40; the negative sprite
					// starts at 160 while the foreground jumps to 80 (below).
					mNegativeSprite.width = Mathf.FloorToInt( (mTweenCurStart / mPreviousMax) * mBarBackgroundSprite.width);
				}
				else
				{
					NGUITools.SetActive(mPositiveSprite.gameObject, true);
					NGUITools.SetActive(mNegativeSprite.gameObject, false);
					// On an increase the positive sprite shows the target width at once, and the
					// foreground grows toward it.
					mPositiveSprite.width = Mathf.FloorToInt( (mTweenCurTarget/ mPreviousMax) * mBarBackgroundSprite.width);
				}

				if (mBarForegroundSprite != null)
				{			
					if (mDecrease)
					{
						mBarForegroundSprite.width = Mathf.FloorToInt( (mTweenCurTarget / mPreviousMax) * mBarBackgroundSprite.width);
					}

					CheckMinimumSpriteWidth(mBarForegroundSprite);
				}
			}
		}
		
		void SetBarPosition( float value)
		{
			// On an increase the foreground width follows the tweened value.
			if (!mDecrease && mBarForegroundSprite != null)
			{
				mBarForegroundSprite.width = Mathf.FloorToInt( (value / mPreviousMax) * (float)mBarBackgroundSprite.width);
				CheckMinimumSpriteWidth(mBarForegroundSprite);
			}
			
			if (mPositiveSprite != null && mNegativeSprite != null)
			{
				if (mDecrease)
				{
					// While decreasing, the value stays at or above the target, so target plus
					// change equals value. Example: target 40, value 70 gives width 70/100 × 200 =
					// 140, shrinking toward 80.
					float change = Mathf.Abs(mTweenCurTarget - value);
					
					mNegativeSprite.width = Mathf.FloorToInt( ((mTweenCurTarget+change) / mPreviousMax) * mBarBackgroundSprite.width);
					CheckMinimumSpriteWidth(mNegativeSprite);
				}
				else
				{
					// The positive sprite width stays fixed; only its visibility is rechecked.
					CheckMinimumSpriteWidth(mPositiveSprite);
				}
			}			
		}

		void CheckMinimumSpriteWidth(UISprite sprite)
		{
			// Sprites at or below their minimum width are hidden with alpha 0 and made opaque
			// again once wider.
			if (sprite.width <= sprite.minWidth)
			{
				sprite.alpha = 0.0f;
			}
			else if (sprite.alpha <= 0.0f)
			{
				sprite.alpha = 1.0f;
			}
		}
		#endregion
		
		float				mMinValue;
		float				mCurrentValue;
		float				mMaxValue = 1.0f;
		
		EaseFunc			mEaseFunc;
		float				mLerpTimeCurrent;
		bool				mLerping;
		bool				mDecrease;
		/// <summary>
		/// mPreviousCurrent and mPreviousMax hold the latest target, not the value on screen.
		/// </summary>
		float				mPreviousCurrent;
		float				mPreviousMax;
		float				mTweenCurTarget;
		float				mTweenCurStart;
		string				mBindString = string.Empty;
		bool				mInitialised;
	}
}
