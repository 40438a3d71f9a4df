/*
 * Runs an orthographic camera that pans and zooms from InputManager actions, coasts after a pan
 * with damped velocity, eases toward targets, follows an entity and shakes. OnUpdate is the
 * per-frame driver: it runs either a position ease or pan coasting, then follows the target, then
 * updates zoom, shake and the point-zoom focal correction in that order, and finally counts down a
 * delayed save of the zoom level. Position is kept in mGamePos and pushed to the transform through
 * the current view's SetScrollPos. Zoom is kept as a 0..1 value that SetZoom maps to
 * orthographicSize. Init registers the camera with InputManager, and Dispose unregisters it and
 * writes any zoom save still pending.
 */
using Lib.Engine.Event;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.Descriptor;
using Lib.Engine.ClientSettings;
using Lib.Engine.Graphics;
using Game.Entity;
using Game.Controllers.Managers;
using Lib.Core;


public class ScrollCamera : MonoBehaviour, IKeyboardEvent, IEvent
{
    /// <summary>
    /// Rate at which coasting speed decays in PanFollowThrough, used as a per-frame lerp fraction
    /// of dt * DampenFactor. At 60 fps that is about 0.083, so the speed drops by roughly 8% each
    /// frame.
    /// </summary>
    public float                    DampenFactor     = 5.0f;
    private const float             BUTTON_ZOOM_SPEED = 0.05f;
    /// <summary>
    /// Fraction per second of the pending zoom intensity that UpdateZoom applies. With an intensity
    /// of 0.3 and dt 0.016, a frame applies 0.3 * 10 * 0.016 = 0.048.
    /// </summary>
    protected const float           mZoomDrag = 10.0f;

	private bool				    mInputDisabled = false;

	/// <summary>
	/// Unit direction and speed in units per second left by the last Pan call. PanFollowThrough
	/// keeps moving along them after input stops.
	/// </summary>
	private Vector3                 mPanDirection = Vector3.zero;
	private float                   mPanVelocity  = 0.0f;

    /// <summary>
    /// State of a timed position ease started by LerpTo or LerpToOffset and advanced by
    /// LerpToTarget.
    /// </summary>
    private bool                    mLerping = false;
    private float                   mLerpTimeTotal = 0.0f;
    private float                   mLerpTimeCurrent = 0.0f;
    private EaseFunc                mEaseFunc;

    /// <summary>
    /// While true, UpdateZoom drives the zoom toward mZoomLerpEnd, and IsZoom rejects zoom input.
    /// </summary>
    private bool                    mZoomLerping = false;
    private float                   mZoomLerpStart = 0.0f;
    private float                   mZoomLerpEnd = 0.0f;
    private float                   mZoomLerpTimeTotal = 0.0f;
    private float                   mZoomLerpTimeCurrent = 0.0f;
    private EaseFunc                mZoomEase;


    private Vector2                 mLerpStartPos = new Vector2();
    private Vector2                 mLerpTargetPos = new Vector2();

    /// <summary>
    /// A negative timer means no save is pending. Zoom resets it to SettingSaveDelay, and OnUpdate
    /// writes the zoom once the timer reaches zero or below.
    /// </summary>
    private string                  mClientSettingsPath = null;
    private float                   mClientSettingSaveTimer = -1f;
    public float                    SettingSaveDelay = 1f;

    /// <summary>
    /// Pending zoom change in normalized units. UpdateZoom drains it into mCurrentZoomNormalized a
    /// fraction at a time, so one wheel notch zooms smoothly over several frames.
    /// </summary>
    protected float                 mZoomIntensity   = 0.0f;
	protected float		            mMouseWheelSensitivity = 0.3f;
	/// <summary>
	/// 0 maps to the smallest orthographic size (closest view) and 1 to the largest.
	/// </summary>
	protected float 				mCurrentZoomNormalized = 0.5f;
    protected float                 mZoomWorldSizeMax = 1000f;
    protected float                mZoomWorldSizeMinMultiplier = 1f;
    /// <summary>
    /// Limit on mZoomIntensity in either sign, applied only when Zoom is called with capIntensity.
    /// </summary>
    private float                   maxIntensity = 0.1f;

    /// <summary>
    /// World units per screen pixel of height, set by SetZoom. Handheld pinch deltas are scaled by
    /// it so the pinch tracks the fingers.
    /// </summary>
    public float                    CurrentZoomSizeMultiplier
    {
        get;
        private set;
    }
    
    /// <summary>
    /// Captured by SetState when entering Zoom: the pinch centre on screen and the point under it.
    /// AdjustZoomFocalPoint shifts the camera so that point stays under that screen position.
    /// </summary>
    private Vector3                 mLockedWorldPoint = Vector3.zero;
    private Vector2                 mZoomPointScreenPosition = Vector2.zero;
    protected bool                  mPointZoom = false;
    private ControlledEntity        mFollowTarget = null;
    private float                   mShakeIntensity = 0.0f;
    private float                   mShakeDecay = 0.0f;

	/// <summary>
	/// Per-axis multiplier applied to pan and LerpToOffset offsets.
	/// </summary>
	private Vector2                 mScale = Vector2.one;
    private Vector2                 mGamePos = new Vector2();
	/// <summary>
	/// With a current view, the value returned is mGamePos passed through the view's
	/// GameToScrollPos. Without a view, mGamePos is returned as it is.
	/// </summary>
	public Vector2                  CurrentGamePos
	{
		get
		{
			if (RootView.Inst.CurrentView == null)
			{
				return mGamePos;
			}
			else
			{
				Vector2                 scrollPos = Vector2.zero;
				RootView.Inst.CurrentView.GameToScrollPos(mGamePos, ref scrollPos );

				return scrollPos;
			}
		}
	}
    public ControlledEntity         FollowTarget
    {
        get
        {
            return mFollowTarget;
        }
        set 
        {
            mFollowTarget = value;
        }
    }
    private STATE	                mState = STATE.Normal;
    /// <summary>
    /// Set by UpdateZoom whenever it applies intensity, and consumed once by the next
    /// AdjustZoomFocalPoint.
    /// </summary>
    private bool                    mLockOnToPoint       = false;

	/// <summary>
	/// Default position and size used until Init or SetZoom replace them. An orthographicSize of
	/// 1600 corresponds to a size of 3200 in SetZoom's terms.
	/// </summary>
	void 							Start()
	{	
		mGamePos = new Vector2( 2800, 140 );
	    
	    camera.orthographicSize = 1600f;   
	}

    /// <summary>
    /// New bounds take effect on the next SetZoom. UpdateZoom calls SetZoom every frame when no
    /// zoom ease is running.
    /// </summary>
    public void SetWorldZoomSizes(float zoomMax, float zoomMinMult)
    {
        mZoomWorldSizeMax = zoomMax;
        mZoomWorldSizeMinMultiplier = zoomMinMult;
    }
	/// <summary>
	/// Dereferences RootView.Inst.CurrentView without a null check, so a view must exist at this
	/// point. A stored zoom is restored when the settings path has one. Otherwise the zoom stays at
	/// its current value, 0.5 by default.
	/// </summary>
	public void	Init( float scaleX, float scaleY, Game.Controllers.GameController controller, float maxZoomSize, string clientSettingsPath, bool pointZoom = false )
	{
		mZoomIntensity 	       = 0.0f;
        mZoomWorldSizeMax      = maxZoomSize;
		mScale.x 	  	       = scaleX;
		mScale.y 	  	 	   = scaleY;
        // Point zoom is honoured only on handheld devices, whatever is passed.
        mPointZoom = (SystemInfo.deviceType == DeviceType.Handheld) && pointZoom;

		RootView.Inst.CurrentView.InitCameraPosition( transform );
		InputManager.Inst.Register( this );

		// Converting the position to Vector2 drops z.
		mGamePos = transform.position;
        mClientSettingsPath = clientSettingsPath;

        float zoom;
        if (!string.IsNullOrEmpty(mClientSettingsPath) && ClientSettingsManager.Inst.TryGetSetting<float>(mClientSettingsPath, out zoom))
        {
            SetZoom(zoom);
        }
	}

    public void Dispose()
    {
        InputManager.Inst.Unregister(this);

        // A positive timer means a zoom change has not been written yet, so it is flushed here
        // before the path is cleared.
        if (mClientSettingSaveTimer > 0f && !string.IsNullOrEmpty(mClientSettingsPath))
        {
            ClientSettingsManager.Inst.SetSetting<float>(mClientSettingsPath, GetZoom());
        }
        mClientSettingsPath = null;
        mClientSettingSaveTimer = -1f;
    }
    public void OnUpdate(float dt)
    {
        // While a pan or zoom gesture is active, a release seen during the double-action wait ends
        // the gesture.
        if (mState != STATE.Normal && InputManager.Inst.IsWaitingForDoubleAction && InputManager.Inst.IsReleaseAction())
        {
            Deactivate();
        }

        // An ease takes priority over coasting; LerpToTarget also zeroes the pan velocity.
        if (mLerping)
        {
            LerpToTarget(dt);
            if(RootView.Inst.CurrentView != null && RootView.Inst.CurrentView is Game.MetaView )
            {
                (RootView.Inst.CurrentView as Game.MetaView ).UpdatePosText();
            }
        }
        else if (mPanVelocity != 0.0f)
        {
            PanFollowThrough(dt);
        }

        // Following snaps to the entity every frame, but only when no ease is running.
        if ( !mLerping && mFollowTarget != null )
        {
            LookAt( mFollowTarget );
        }

        // Zoom is updated before the focal correction so that the correction measures against the
        // new orthographic size.
        UpdateZoom(dt);
        UpdateShake(dt);
		AdjustZoomFocalPoint();

        if (mClientSettingSaveTimer > 0f && !string.IsNullOrEmpty(mClientSettingsPath))
        {
            mClientSettingSaveTimer -= dt;
            if (mClientSettingSaveTimer <= 0f)
            {
                ClientSettingsManager.Inst.SetSetting<float>(mClientSettingsPath, GetZoom());
            }
        }
    }

	/// <summary>
	/// Example: if the locked point now maps to scroll position (100,50) and the point under the
	/// pinch maps to (90,55), mGamePos moves by (10,-5) so the locked point returns under the
	/// fingers.
	/// </summary>
	private void AdjustZoomFocalPoint()
	{
		if (mLockOnToPoint && mPointZoom)
		{
			mLockOnToPoint = false;
			var view = RootView.Inst.CurrentView;
			if (view != null)
			{
				Vector3 currentScrollWorld = Vector3.zero;
				RootView.Inst.CurrentView.ScreenToGamePos(mZoomPointScreenPosition.x, mZoomPointScreenPosition.y, camera, out currentScrollWorld.x, out currentScrollWorld.y);
				Vector2 target = new Vector2();
				Vector2 current = new Vector2();
				view.GameToScrollPos((Vector2)mLockedWorldPoint, ref target);
				view.GameToScrollPos((Vector2)currentScrollWorld, ref current);
				Vector3 offset = target - current;
				mGamePos.x += offset.x;
				mGamePos.y += offset.y;
				view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
			}
		}
	}

    /// <summary>
    /// A stronger shake replaces the current one together with its decay. A weaker request is
    /// ignored while a stronger shake is still active.
    /// </summary>
    public void CameraShakeCallback(FxObjectEventDescrCameraShake ev)
    {
        if (mShakeIntensity < ev.Intensity)
        {
            mShakeDecay = ev.Decay;
            mShakeIntensity = ev.Intensity;
        }
    }

    public void UpdateShake(float dt)
    {
        if (mShakeIntensity > 0f)
        {
            var r0 = (UnityEngine.Random.value - 0.5f) * mShakeIntensity;
            var r1 = (UnityEngine.Random.value - 0.5f) * mShakeIntensity;

            mGamePos.x += r0;
            mGamePos.y += r1;
            mShakeIntensity -= mShakeDecay * dt;
            var view = RootView.Inst.CurrentView;
            if (view != null)
            {
                view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
            }
        }
    }

	/// <summary>
	/// Called throughout update whenever no input has happened for pan/zoom.  
	/// 
	/// Applies pan velocity to the camera until eventually it stops.
	/// </summary>
	/// <param name="dt"></param>
	private void PanFollowThrough( float dt )
	{
        // Decay is frame-rate dependent and only approaches zero, so the camera keeps creeping by
        // ever smaller amounts.
        mPanVelocity = Mathf.Lerp(mPanVelocity, 0.0f, dt * DampenFactor);

		// If ( Under normal circumstances )
		if ( mState == STATE.Normal )
		{
			var view = RootView.Inst.CurrentView;
			if (view != null)
			{
				// The position is pushed before this frame's offset is added, so each step appears
				// on the next frame. SetScrollPos takes the coordinates by ref, so the view may
				// adjust them.
				view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);

				Vector3 offset = mPanDirection * (mPanVelocity * dt);
				mGamePos.x += offset.x;
				mGamePos.y += offset.y;
			}
		}
	}

    // IEvent - Placeholders
    public virtual void OnNGUIPress( Collider collider ) {}
	public virtual void OnNGUIEnd() {}
	public virtual bool OnResize() { return false; }
	public virtual bool OnDelay() { return false; }
	public virtual bool OnEnter() { return false; }
	public virtual bool OnLeave() { return false; }
    public virtual bool OnKeyDown(KeyboardEvent k) { return false; }
    public virtual bool OnKeyUp(KeyboardEvent k) { return false; }
	
	#region ICameraEvent

	/// <summary>
	/// Entering Zoom from another state records the pinch centre and the game point under it for
	/// AdjustZoomFocalPoint.
	/// </summary>
	private void SetState( STATE newState )
	{
		if (newState == STATE.Zoom && mState != newState)
		{
			mZoomPointScreenPosition = InputManager.Inst.AbsoluteCenterPoint;
            RootView.Inst.CurrentView.ScreenToGamePos(mZoomPointScreenPosition.x, mZoomPointScreenPosition.y, camera, out mLockedWorldPoint.x, out mLockedWorldPoint.y);
		}

		mState          = newState;
	}

	/// <summary>
	/// The follow target is cleared on every call, including when input is re-enabled.
	/// </summary>
	public void DisableInput(bool disabled = true)
	{
		mInputDisabled = disabled;
        ClearFollowTarget();
	}
    public void OnLockedUpdate()    {}
    public virtual void OnDown()        {}
    public virtual void OnMove()        {}
    public virtual void OnUp()          {}
    public virtual bool OnLockRemoved()
    {
        SetState( STATE.Normal );
        return true;
    }

    public void ClearFollowTarget()
    {
        FollowTarget = null;
        FleetManager.Inst.FollowFleet(null);
    }

    #endregion

    /// <summary>
    /// Returns true when the action was handled. While disabled it returns false, which per the
    /// existing comment avoids requesting an unlock.
    /// </summary>
    public virtual bool OnInputChanged( int action )
    {
		if ( mInputDisabled )
		{
			return false; // Don't request an unlock
		}

        // If we're zooming or zoomed, accept zoom commands.
		if( mState == STATE.Zoom || mState == STATE.Pan )
        {
			if ( IsZoom( action ) )
            {
                return Zoom( InputManager.Inst.ScaleDelta );
            }
            else if (mState == STATE.Pan && IsPan(action))
            {
                if (FollowTarget != null)
                {
                    ClearFollowTarget();
                }
                return Pan(InputManager.Inst.TranslateDelta);
            }
			else if( IsDeactivate( action ) ) // Click Up
			{
                return Deactivate();
			}
        }		

        if ( IsZoom( action ))
		{
			return Zoom( InputManager.Inst.ScaleDelta );
		}
        else if ( IsPan( action ) )
		{       
            if (FollowTarget != null)
            {
                ClearFollowTarget();
            }
            return Pan(InputManager.Inst.TranslateDelta);
		}
		else if( IsDeactivate( action ) ) // Click Up
		{
			return Deactivate();
		}
        return false;
    }

	private bool IsDeactivate( int action )
	{
		return ( action == IEvent.RELEASE_ACTION ) ;
	}

	/// <summary>
	/// Releases the input lock. In the Normal state, a release less than 1 pixel from the press
	/// point counts as a tap and goes to RootView.OnBackgroundRelease. Otherwise the state returns
	/// to Normal.
	/// </summary>
	private bool Deactivate()
	{
		InputManager.Inst.LastProcessedAction = "Deactivate";
		InputManager.Inst.UnlockMe( this );
		if ( mState == STATE.Normal && Vector2.Distance( InputManager.Inst.AbsoluteCurrentPosition,  InputManager.Inst.AbsoluteDownPosition ) < 1.0f )
		{
			RootView.Inst.OnBackgroundRelease();
		}
		else
		{
			SetState( STATE.Normal );
		}
		
		return true;
	}

	/// <summary>
	/// On handheld, panning needs exactly one finger and a drag, so a two-finger pinch does not
	/// also pan.
	/// </summary>
	private bool IsPan( int action )
	{
        return action == InputAction.DO_PAN &&
               (SystemInfo.deviceType != DeviceType.Handheld || InputManager.Inst.NumberOfFingersDown == 1 && InputManager.Inst.HasBeenDragged());
	}

	/// <summary>
	/// Unprojects the pointer and the pointer minus the screen delta. Their world difference moves
	/// the camera opposite to the drag, which keeps the dragged world point under the finger. Speed
	/// is distance divided by Time.deltaTime; for example, 8 units in 0.016 s gives 500 units per
	/// second, which PanFollowThrough then bleeds off.
	/// </summary>
	public bool Pan( Vector2 offset )
	{
		InputManager.Inst.LastProcessedAction = "Pan";
		var view = RootView.Inst.CurrentView;
		if ( view != null )
		{
            offset.x *= mScale.x;
            offset.y *= mScale.y;

            Vector3         oldPos = camera.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition - offset);
            Vector3         newPos = camera.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition);
            mPanDirection = oldPos - newPos;
            mGamePos.x += mPanDirection.x;
            mGamePos.y += mPanDirection.y;
            mPanDirection.z = 0f;

            mPanVelocity = mPanDirection.magnitude * (1.0f / Time.deltaTime);
            mPanDirection.Normalize();

			view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
			SetState( STATE.Pan );
		}
        return true;
	}

	/// <summary>
	/// The eased path passes false so SetZoom does not cancel the ease it is driving. The default
	/// ease is a quarter sine, so halfway through the time gives sin(pi/4), about 0.707 of the way.
	/// The other path always calls SetZoom so that changed bounds or screen height apply at once.
	/// </summary>
	public void UpdateZoom(float dt)
	{
		if (mZoomLerping)
		{
			mZoomLerpTimeCurrent += dt;
			
			// First check if we have surpassed the end point.
			if (mZoomLerpTimeCurrent >= mZoomLerpTimeTotal)
			{
				SetZoom(mZoomLerpEnd);
				
			}
			else
			{
                float easedT = 0f;
                if (mZoomEase != null)
                {
                    easedT = mZoomEase(mZoomLerpTimeCurrent, 0f, 1f, mZoomLerpTimeTotal);
                }
                else
                {
                    float ratio = mZoomLerpTimeCurrent / mZoomLerpTimeTotal;
                    easedT = Mathf.Sin(ratio * Mathf.PI * 0.5f);
                }

				SetZoom(Mathf.Lerp(mZoomLerpStart, mZoomLerpEnd, easedT), false);
			}
		}
		else
		{
			if (Mathf.Abs(mZoomIntensity) > 0.001f)
			{
				float zoomAmt= mZoomIntensity * mZoomDrag * dt;

				mCurrentZoomNormalized += zoomAmt;
				mZoomIntensity      -= zoomAmt;

				mLockOnToPoint = true;
			}
			SetZoom(mCurrentZoomNormalized); 
		}
	}

	/// <summary>
	/// Zoom is accepted only if: no zoom ease is running; the action is not a release; on
	/// non-desktop devices, a drag has happened; and the last UI hit is empty or has
	/// ColliderProperties that allow zoom-through.
	/// </summary>
	private bool IsZoom( int action )
	{
        bool zoomThrough = false;
        var go = UICamera.lastHit.collider;
        if (go != null && go.gameObject != null)
        {
            ColliderProperties clickProperties = go.gameObject.GetComponent<ColliderProperties>();            
            if (clickProperties != null)
            {
                zoomThrough = clickProperties.AllowsZoomThrough;
            }
        }

		return ( !mZoomLerping && action == InputAction.DO_ZOOM && !InputManager.Inst.IsReleaseAction() && (SystemInfo.deviceType == DeviceType.Desktop || InputManager.Inst.HasBeenDragged()) && (UICamera.lastHit.collider == null || zoomThrough) );
	}

	/// <summary>
	/// On desktop only the sign of delta counts: a positive delta subtracts 0.3 from intensity
	/// (zoom in) and a negative one adds 0.3. On handheld, delta becomes world size over the
	/// orthographic size; for example, delta 20 with multiplier 2 and orthographicSize 800
	/// subtracts 40/800 = 0.05. Both paths stop coasting and restart the save delay.
	/// </summary>
	public bool Zoom( float delta, bool capIntensity = false )
	{
		SetState( STATE.Zoom );

        if (SystemInfo.deviceType == DeviceType.Desktop)
        {
            if (Mathf.Abs(delta) != 0f)
            {
                float normalize = -(delta / Mathf.Abs(delta));
                mZoomIntensity += normalize * mMouseWheelSensitivity;
                if (capIntensity)
                {
                    if (mZoomIntensity > 0 && mZoomIntensity > maxIntensity)
                    {
                        mZoomIntensity = maxIntensity;
                    }
                    else if (mZoomIntensity < 0 && mZoomIntensity < -maxIntensity)
                    {
                        mZoomIntensity = -maxIntensity;
                    }
                }
            }
        }
        else if (SystemInfo.deviceType == DeviceType.Handheld)
        {
            float size = delta * CurrentZoomSizeMultiplier;

            float camSize = camera.orthographicSize;
            float mouseZoom = size / camSize;

            mZoomIntensity -= mouseZoom;
        }

		InputManager.Inst.LastProcessedAction = "Zoom";
		mPanVelocity                          = 0.0f; // Kill Velocity
        mClientSettingSaveTimer               = SettingSaveDelay;
		return true;
	}

	private bool IsMinZoom( int action )
	{
		return ( action == InputAction.DO_MIN_ZOOM_GESTURE || action == InputAction.DO_ZOOM_OUT );
	}	
	
	/// <summary>
	/// 1.0 is the largest orthographic size, the widest view.
	/// </summary>
	public bool ZoomOut()
	{
		SetZoom( 1.0f );
        return true;
	}

	private bool IsMaxZoom( int action )
	{
		return ( action == InputAction.DO_MAX_ZOOM_GESTURE || action == InputAction.DO_ZOOM_IN );
	}
	
	/// <summary>
	/// 0.0 is the smallest orthographic size, the closest view.
	/// </summary>
	public bool ZoomIn()
	{
		SetZoom( 0.0f );
        return true;
	}
	
	public float GetZoom()
	{
		return mCurrentZoomNormalized;
	}
	
	/// <summary>
	/// Size spans from a minimum tied to screen height up to mZoomWorldSizeMax, never below the
	/// minimum. Example: height 1000, both multipliers 1, max 3000 and zoom 0.5 give size 2000,
	/// orthographicSize 1000 (half height) and a multiplier of 2.
	/// </summary>
	public void SetZoom(float zoomNormalized, bool cancelZoomEase = true)
	{
		zoomNormalized = Mathf.Clamp01(zoomNormalized);
		
		mCurrentZoomNormalized = zoomNormalized;

        float min = Screen.height * Gfx.Inst.QualitySettings.ExtaMinZoomMultiplier * mZoomWorldSizeMinMultiplier;
        float max = Mathf.Max(min, mZoomWorldSizeMax);

        float size = Mathf.Lerp(min, max, zoomNormalized);

        CurrentZoomSizeMultiplier = size / Screen.height;

        camera.orthographicSize = 0.5f * size;

        if (cancelZoomEase)
        {
            mZoomLerping = false;
            mZoomEase = null;
        }
    }

	/// <summary>
	/// Eases from the current zoom to the target over time and discards pending intensity so it
	/// cannot fight the ease. The ease function receives (elapsed, 0, 1, total).
	/// </summary>
	public void SetZoom(float zoomNormalised, float time, EaseFunc ease)
	{
        mZoomLerping = true;
        mZoomLerpTimeCurrent = 0f;
        mZoomLerpTimeTotal  = time;
        mZoomEase           = ease;

        mZoomLerpStart      = GetZoom();
        mZoomLerpEnd        = zoomNormalised;
        mZoomIntensity      = 0f; // cancel zoom intensity
	}
		
	#region Look At/ Lerp To

	public void LookAt( ControlledEntity entity )
	{
		JumpTo( entity.Pos );
	}

	/// <summary>
	/// Cancels coasting but not a running ease, which overwrites mGamePos on its next step.
	/// </summary>
	public void JumpTo( Vector2 target )
	{
		var view = RootView.Inst.CurrentView;
		if (view == null)
		{
			return;
		}
		
		// First cancel any panning
        mPanVelocity = 0.0f;

        view.GameToScrollPos(target, ref mGamePos);
		view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
	}

	/// <summary>
	/// The target is converted to scroll coordinates while the start is mGamePos as it stands. Pan
	/// state is used unless a zoom gesture is active, so a release ends it through Deactivate.
	/// </summary>
	public void LerpTo( Vector2 target, float t, EaseFunc easeFunc = null )
	{
		var view = RootView.Inst.CurrentView;
		if (view == null)
		{
			return;
		}

        if (FollowTarget != null)
        {
            ClearFollowTarget();
        }

        mLerpTimeCurrent    = 0.0f;
        mLerpTimeTotal      = t;
        mLerping            = true;
        mLerpStartPos       = mGamePos;  
        mEaseFunc           = easeFunc;

		view.GameToScrollPos(target, ref mLerpTargetPos);
		
		if ( mState != STATE.Zoom )
		{
			SetState(STATE.Pan);
		}
	}

	/// <summary>
	/// Moves the camera by offset relative to the current screen pos
	/// </summary>
	/// <param name="offset"></param>
	public void LerpToOffset( Vector2 offset, float t, EaseFunc easeFunc = null )
	{
		mLerpTimeCurrent    = 0.0f;
		mLerpTimeTotal      = t;
		mLerping            = true;
		mLerpStartPos       = mGamePos;  
		mEaseFunc           = easeFunc;
		
		offset.x *= mScale.x;
		offset.y *= mScale.y;
		mLerpTargetPos = mGamePos + offset;
		
		SetState(STATE.Pan);
	}

	/// <summary>
	/// With a total time of zero or less, the ease finishes on the first update and jumps straight
	/// to the target. The state returns to Normal unless a zoom gesture is active.
	/// </summary>
	private void LerpToTarget( float dt )
	{
        mPanVelocity = 0.0f;
        mLerpTimeCurrent += dt;

		var view = RootView.Inst.CurrentView;
		if (view == null)
		{
			return;
		}

		// First check if we have surpassed the end point.
		if (mLerpTimeCurrent >= mLerpTimeTotal)
		{
			mGamePos            = mLerpTargetPos;
			mLerping            = false;
			mLerpTimeTotal      = 0.0f;
			
			if ( mState != STATE.Zoom )
			{
				SetState(STATE.Normal);
			}	
		}
		else
		{
            float easedT = 0f;
            if (mEaseFunc != null)
            {
                easedT = mEaseFunc(mLerpTimeCurrent, 0f, 1f, mLerpTimeTotal);
            }
            else
            {
                float ratio = mLerpTimeCurrent / mLerpTimeTotal;
                easedT = Mathf.Sin(ratio * Mathf.PI * 0.5f);
            }

            mGamePos = Vector2.Lerp(mLerpStartPos, mLerpTargetPos, easedT);
		}

		view.SetScrollPos(ref mGamePos.x, ref mGamePos.y, transform);
    }
    #endregion

    private enum STATE
	{
		Normal,
		Pan,
		Zoom,
	}
}
