/*
 * Shows a prompt asking the player to turn the device to landscape, and runs a callback once they
 * accept. After Init, Update runs every frame. It swaps the correct and incorrect tweens, the
 * background sprite and the text colour based on the landscape check. It shows the accept button
 * only while the device is landscape, until BUTTON_OVERRIDE_TIMER seconds pass; after that the
 * button stays visible in any orientation. Escape, or the button when allowed, goes through
 * DoCallback, which disables the component, runs the callback at most once and destroys the
 * dialog.
 */
using Game.UIControllers.Common;
using UnityEngine;

public class DeviceRotationDialog : MonoBehaviour {
	
	[SerializeField]
	private SimpleButton mButton;
	[SerializeField]
	private TweenScale mCorrectScale;
	[SerializeField]
	private TweenScale mIncorrectScale;
	[SerializeField]
	private UISprite mBackingSprite;
	[SerializeField]
	private UILabel mErrorText;
	[SerializeField]
	private Color mNegColour;
	
	private EventDelegate mCallback;
	private int mPreviousOrientation = -1;
	/// <summary>
	/// Last orientation other than Unknown recorded by isPhoneLandscape; it starts as the enum
	/// default, Unknown.
	/// </summary>
	private DeviceOrientation mPreviousValidState;
	/// <summary>
	/// Seconds since Init, summed from Time.deltaTime in Update.
	/// </summary>
	private float mButtonTime;
	private static int BUTTON_OVERRIDE_TIMER = 8;
	/// <summary>
	/// Set once the timer reaches BUTTON_OVERRIDE_TIMER; from then on the button stays visible and
	/// accepts in any orientation.
	/// </summary>
	private bool mButtonOverride;
	/// <summary>
	/// Keeps mCallback from running twice, e.g. if Escape and the button both fire.
	/// </summary>
	private bool mCallbackSent;
	
	public void Init(EventDelegate callback)
	{
		// Init must be called before the dialog acts: it hides the button, resets the timer and
		// the one-shot flags, then enables the component so Update runs.
		NGUITools.SetActive(mButton.gameObject, false);
		mButtonTime = 0;
		mButtonOverride = false;
		mCallbackSent = false;
		mCallback = callback;
		enabled = true;
	}
	
	/// <summary>
	/// Determines whether the device is in landscape mode
	/// </summary>
	/// <returns><c>true</c> if this instance is phone landscape; otherwise, <c>false</c>.</returns>
	private bool isPhoneLandscape()
	{
		// If the last valid state was LandscapeLeft or LandscapeRight and the device now reports
		// anything but a portrait value, the result stays landscape and the stored state is left
		// as is. E.g. LandscapeLeft then FaceUp gives true; Portrait then FaceUp stores FaceUp and
		// gives false.
		if (mPreviousValidState != DeviceOrientation.Unknown)
		{
			// previous state landscape
			if (mPreviousValidState == DeviceOrientation.LandscapeLeft ||
			    mPreviousValidState == DeviceOrientation.LandscapeRight)
			{
				if (Input.deviceOrientation != DeviceOrientation.Portrait &&
				    Input.deviceOrientation != DeviceOrientation.PortraitUpsideDown)
				{
					return true;
				}
			}
			SetPreviousOrientation();
		}
		else
		{
			SetPreviousOrientation();
		}
		
		return (Input.deviceOrientation == DeviceOrientation.LandscapeLeft || Input.deviceOrientation == DeviceOrientation.LandscapeRight);
	}
	
	private bool IsDeviceLandscape()
	{
		float yAcc = Input.acceleration.y;
		float xAcc = -Input.acceleration.x;
		float max = -1.0f;
		int loc = 0;
		
		if (max < xAcc)
		{
			max = xAcc;
			loc = 1;
		}
		if (max < -xAcc)
		{
			max = -xAcc;
			loc = 2;
		}
		if (max < yAcc)
		{
			max = yAcc;
			loc = 3;
		}
		if (max < -yAcc)
		{
			max = -yAcc;
			loc = 4;
		}
		if (max < 0.9659258f)
		{
			loc = 0;
		}
		
		//0 error
		//1 up
		//2 left
		//3 right
		//4 down
		
		if (mPreviousOrientation == -1 ||
		    (mPreviousOrientation != loc && loc > 0))
		{
			mPreviousOrientation = loc;
		}
		
		return (mPreviousOrientation >= 3);
	}
	/// <summary>
	/// Sets the previous state of the device rotation if valid.
	/// </summary>
	private void SetPreviousOrientation()
	{
		if (Input.deviceOrientation != DeviceOrientation.Unknown)
		{
			mPreviousValidState = Input.deviceOrientation;
		}
	}
	
	void Update()
	{
		// override, go back
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			DoCallback();
		}
		// The button is switched on here only on the first frame the timer reaches the limit; the
		// timer keeps counting in the else branch after that.
		if (!mButtonOverride &&
		    mButtonTime >= BUTTON_OVERRIDE_TIMER)
		{
			mButtonOverride = true;
			NGUITools.SetActive(mButton.gameObject, true);
		}
		else
		{
			mButtonTime += Time.deltaTime;
		}
		if (isPhoneLandscape())
		{
			mCorrectScale.PlayForward();
			mIncorrectScale.PlayReverse();
			mBackingSprite.spriteName = "ui_common_bg_pattern_positive";
			mErrorText.color = Color.white;
			// Before the override the button follows the orientation; after it, this branch leaves
			// the button on.
			if (!mButtonOverride)
			{
				NGUITools.SetActive(mButton.gameObject, true);
			}
		}
		else
		{
			mCorrectScale.PlayReverse();
			mIncorrectScale.PlayForward();
			mBackingSprite.spriteName = "ui_common_bg_pattern_negative";
			mErrorText.color = mNegColour;
			if (!mButtonOverride)
			{
				NGUITools.SetActive(mButton.gameObject, false);
			}
		}
	}
	
	// bypassing the detection, for devices that don't log it correctly.
	public void OnAcceptButtonPressed()
	{
		if (mButtonOverride || isPhoneLandscape())
		{
			DoCallback();
		}
	}
	
	private void DoCallback()
	{
		// Disabling first stops Update from driving the visuals or reaching DoCallback again.
		enabled = false;
		if (mCallback != null &&
		    !mCallbackSent)
		{
			mCallbackSent = true;
			mCallback.Execute();
		}
		NGUITools.Destroy(gameObject);
	}
}
