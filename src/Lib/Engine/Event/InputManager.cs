/*
 * Turns raw mouse, touch and keyboard input into action ids and delivers them to subscribers. Each
 * Update reads device state into an ordered list of int codes: nonnegative values are KeyCodes and
 * negative values are INPUT_TYPE gesture codes. OnGUI adds and removes keyboard codes and queues
 * key events for keyboard subscribers. When the list has changed and any double-tap wait has
 * passed, it is matched against the current control scheme's key maps, and each matching action
 * goes to the locked subscriber, or to subscribers in registration order until one consumes it.
 * While an NGUI press is active, the NGUI subscribers under the hit collider get the actions
 * instead. Init must run before Update because it creates the code list.
 */
using System.Collections.Generic;
using System.Text;
using Lib.Engine.GameData;
using Lib.Engine.ClientSettings;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Game.Entity;

namespace Lib.Engine.Event
{
    public class InputManager : Singleton<InputManager>
    {
		/// <summary>
		/// Key of the child context under Context.Root that WriteControlSchemeContext fills with
		/// the active scheme's context object.
		/// </summary>
		private const string INPUT_CONTEXT_STR = "input";
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(InputManager));

        public enum NGUI_STATE
        {
            None,
            Active,
            End
        };

        /// <summary>
        /// Base value multiplied by the scroll camera's zoom multiplier when a current view and
        /// camera exist. On handheld, Init sets the base to 0.3 * Screen.dpi, so at 320 dpi the
        /// base is 96, and with a multiplier of 2 this returns 192.
        /// </summary>
        public float MetaHitDistInches
		{
			get 
			{ 
				if(Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentView.ScrollCamera != null)
				{
					return mMetaHitDistInches * Singleton<RootView>.Inst.CurrentView.ScrollCamera.CurrentZoomSizeMultiplier;
				
				}
				return mMetaHitDistInches;
			}
		}
        public Vector2 TranslateDelta { get { return mTranslateDelta; }}
        public float RotationDelta { get { return mRotationDelta; } }
        public float ScaleDelta { get { return mScaleDelta; } }
        public Vector2 AbsoluteDownPosition{get { return mAbsoluteDownPosition; } }
        public Vector2 AbsoluteCurrentPosition{get { return mAbsoluteCurrentPosition; } }
        /// <summary>
        /// On handheld, this is the average touch position built in UpdateTouchState; on every
        /// other device type it is simply the current mouse position.
        /// </summary>
        public Vector2 AbsoluteCenterPoint
        {
            get {
                return SystemInfo.deviceType == DeviceType.Handheld ? mAbsoluteCenterPoint : mAbsoluteCurrentPosition;
            }
        }
        public float AbsoluteRotation { get { return mAbsoluteRotation; } }
        public int NumberOfFingersDown { get { return mNumberOfFingersDown; } }
		public int LastNumKey { get { return mLastNumKey; } }
        public float LastInputTime { get { return mLastInputTime; } }
        /// <summary>
        /// Seconds since mLastInputTime, which is refreshed on key down, on the first frame of
        /// shift or control, on mouse button 0 or 1 down, and on touch began; movement alone does
        /// not reset it.
        /// </summary>
        public float IdleTime { get { return Time.time - mLastInputTime; } }

        public NGUI_STATE NGUIInput
        {
            get { return mNGUIInput; }
            set { mNGUIInput = value; }
        }

        /// <summary>
        /// True while dispatch is being held back after a release, so that a second click or tap
        /// within the window can be turned into a double action before anything is sent.
        /// </summary>
        public bool IsWaitingForDoubleAction
        {
            get
            {
                return WaitToProcess >= UnityEngine.Time.time;
            }
        }
        public float WaitTimeForDoubleAction
        {
            get { return mWaitTimeForDoubleAction; }
            set { mWaitTimeForDoubleAction = value; }
        }

		/// <summary>
		/// Forces the next Update to dispatch the current code list even if nothing new arrived,
		/// though still only after any double-action wait has passed.
		/// </summary>
		public void FlushInput()
		{
			mInputChanged = true;
		}

        public string LastProcessedAction
        {
            get { return mLastProcessedAction; }
            set 
            { 
                mLastProcessedAction = value;
                // mPrintProcessedAction starts false and nothing in this class sets it, so logging
                // only happens if it is changed by hand.
                if( mPrintProcessedAction ) 
                    log.Info(Time.time + " @ input action processed: " + mLastProcessedAction);
            }
        }

        /// <summary>
        /// Takes effect on the next Update, after device state has been read: pending dispatch is
        /// dropped, the lock is released through SetLocked(null), and all gesture codes are
        /// removed.
        /// </summary>
        public void BlockThisInput()
        {
            mBlockInput = true;
        }

        /// <summary>
        /// On handheld, thresholds scale with screen density, for example 320 dpi gives a 160 pixel
        /// pinch threshold and a 64 pixel drag threshold; other devices keep the field defaults.
        /// Removing the handler before adding it keeps a repeated Init from subscribing twice.
        /// </summary>
        public void Init()
        {
            mKeys = new List<int>();

            if( SystemInfo.deviceType == DeviceType.Handheld )
            {
                VALID_PINCH_DISTANCE = Screen.dpi * 0.5f;
                VALID_DRAG_DISTANCE = Screen.dpi * 0.2f;
				
				mMetaHitDistInches = Screen.dpi * .3f;
            }

            InputMap.OnSchemeChanged -= InputMap_OnSchemeChanged;
            InputMap.OnSchemeChanged += InputMap_OnSchemeChanged;
            mCurrentScheme = InputMap.GetCurrentScheme();


            // This subscription is removed again by OnClientSettingsLoaded itself, so it fires
            // once.
            ClientSettingsManager.Inst.OnClientSettingsLoadedCallback += OnClientSettingsLoaded;
		}

        public override void Dispose()
        {
            base.Dispose();

            InputMap.OnSchemeChanged -= InputMap_OnSchemeChanged;
        }

		/// <summary>
		/// Only desktop reads the saved keybind. A name that converts to Scheme.None is ignored.
		/// UpdateControlScheme(false) is called so the value just loaded is not written straight
		/// back to settings.
		/// </summary>
		public void OnClientSettingsLoaded()
		{
			ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
			
			string schemeStr;
			if (SystemInfo.deviceType == DeviceType.Desktop &&
			    ClientSettingsManager.Inst.TryGetSetting("interface.keybind", out schemeStr))
			{
				log.Info("loaded in control scheme: " + schemeStr);
				GameInputMap.Scheme scheme = GameInputMap.SettingStringToScheme(schemeStr);
				if (scheme != GameInputMap.Scheme.None)
				{
					InputMap.SetSchemeFromId((int)scheme);
					UpdateControlScheme(false);
				}
			}
		}
		
		public void WriteControlSchemeContext()
		{
			Context inputCtx = Context.Root.Get(INPUT_CONTEXT_STR);
			// The scheme's context object is written by reflection, so whatever reads the "input"
			// context sees the fields of the active scheme.
			inputCtx.WriteTypeReflected(mCurrentScheme.context);
		}
		
		/// <summary>
		/// Re-reads the scheme from InputMap before anything else so that both the context and the
		/// saved setting reflect the new scheme. Only desktop persists it, and a scheme with no
		/// setting name is not saved.
		/// </summary>
		public void UpdateControlScheme(bool save = true)
		{
			mCurrentScheme = InputMap.GetCurrentScheme();
			WriteControlSchemeContext();
			
			if (save && SystemInfo.deviceType == DeviceType.Desktop)
			{
				string schemeStr = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)mCurrentScheme.schemeId);
				if (!string.IsNullOrEmpty(schemeStr))
				{
					ClientSettingsManager.Inst.SetSetting("interface.keybind", schemeStr);
				}
			}
		}

        void InputMap_OnSchemeChanged(ControlScheme cs)
        {
            // Scheme changes raised by InputMap refresh local state and context but are not
            // persisted here.
            UpdateControlScheme(false);
        }

		/// <summary>
		/// Order matters: device state is read first, then a pending block is applied, then either
		/// the NGUI path or the keyboard queue runs, and world dispatch comes last. While NGUI is
		/// active but still waiting, a locked subscriber's OnLockedUpdate is reached both here and
		/// again at the end.
		/// </summary>
		public void Update()
		{
			if(SystemInfo.deviceType == DeviceType.Desktop)
				UpdateMouseState();
			
			if(SystemInfo.deviceType == DeviceType.Handheld)
				UpdateTouchState();

            if (mBlockInput)
            {
                mInputChanged = false;
                mBlockInput = false;
                SetLocked(null);
                RemoveAllGesturesFromLog();
            }
			
			// OnPress sets Active on a UI press and End once the last press is released. End is
			// only turned back into None when the wait has passed, so the release itself still
			// gets one NGUI dispatch.
			if(NGUIInput != NGUI_STATE.None)
			{
                if (WaitToProcess < UnityEngine.Time.time)
                {
                    if (NGUIInput == NGUI_STATE.End)
                    {
                        NGUIInput = NGUI_STATE.None;
                    }
                    CopyToPreviousKeys();
                    // Clearing the flag here keeps the world dispatch below from also handling the
                    // same codes in this frame.
                    mInputChanged = false;
                    SendDownMoveUpNGUI();
                    SendActionsToNGUI();
                    RemoveAllGesturesFromLog();
                    ClearKeyboardBuffer();
                }
                else if (mLockedEvent != null)
                {
                    mLockedEvent.OnLockedUpdate();
                }
			}
			else
			{
				// Keyboard events reach keyboard subscribers only while no NGUI press is active;
				// during an NGUI press they are discarded by ClearKeyboardBuffer instead.
				SendOutKeyboardEvent();
			}
			
		    // While the wait holds, the flag and the gesture codes stay in the list, so for
		    // example MOUSE_0_UP collected at release is still present when dispatch finally runs.
		    if (mInputChanged && WaitToProcess < UnityEngine.Time.time)
			{			    
			    mInputChanged = false;
				CopyToPreviousKeys();
			    SendDownMoveUp();
			    SendInputOut();
                RemoveAllGesturesFromLog();		  
			}
            else if (mLockedEvent != null)
            {
                mLockedEvent.OnLockedUpdate();
            }
		}

		/// <summary>
		/// Minimum change in two-finger distance, in pixels, for IsValidScaleDistance; it stays 0
		/// unless Init ran on handheld.
		/// </summary>
		public float VALID_PINCH_DISTANCE;
		
		/// <summary>
		/// Time.time before which dispatch is held back; 0 means no hold.
		/// </summary>
		float WaitToProcess = 0;
        private NGUI_STATE mNGUIInput = NGUI_STATE.None;
		
        //local
        List<IEvent> mSubscribers = new List<IEvent>();
		List<IEvent> mNGUISubscribers = new List<IEvent>();
		List<IKeyboardEvent> mKeyboardSubscribers = new List<IKeyboardEvent>();
		/// <summary>
		/// Ordered, and kept free of duplicates by AddKeyToList (InsertKeyAtIndex is the one path
		/// around that). Order matters because CheckKeyFromPoint searches from a position in this
		/// list.
		/// </summary>
		List<int> mKeys;
		/// <summary>
		/// Snapshot taken just before each dispatch, read only by PrintPreviousKeyLog.
		/// </summary>
		int[] mPreviousKeys;
        ControlScheme mCurrentScheme;
		bool mInputChanged = false;
		/// <summary>
		/// Modifier edges are tracked from the OnGUI flags, and either side is recorded as the
		/// left-side KeyCode.
		/// </summary>
		bool mShiftWasTrue = false;
		bool mControlWasTrue = false;
		
		bool mHasBeenDragged = false;
		float mWaitTimeForDoubleAction;
		
		Vector2 mPreviousPrimaryTouchPos = Vector2.zero;
		Vector2 mPreviousSecondaryTouchPos = Vector2.zero;
		float mLastInputTime = 0;
		
		/// <summary>
		/// While set, actions from both dispatch paths go only to this subscriber.
		/// </summary>
		IEvent mLockedEvent = null;
        /// <summary>
        /// Set when a lock is removed mid-press; stops action dispatch until a mouse button 0 down
        /// or up, a primary touch ends, or all touches are lifted.
        /// </summary>
        bool mBlockUntilRelease = false;
		
		
		Vector2 mTranslateDelta = Vector2.zero;
		int mNumberOfFingersDown = 0;
		/// <summary>
		/// Set when a down qualified as the second of a double; the following release reads it to
		/// decide on a double-up code.
		/// </summary>
		bool mValidDoubleTapRange = false;
		public bool ApplicationHasFocus = true;
		int mPressCount = 0;
		float mMetaHitDistInches = 40f;
        bool mPrintProcessedAction = false;
        bool mBlockInput = false;
		
		/// <summary>
		/// Remembers the last collider NGUI hit, so that a drag keeps reaching the same UI after
		/// lastHit becomes empty.
		/// </summary>
		UnityEngine.Collider mPrevDraggingNGUIColider = null;
		
		float mRotationDelta = 0;
		float mScaleDelta = 0;
		float mAbsoluteRotation = 0;
		/// <summary>
		/// Distance between the first two touches when a pinch started and at the latest move; both
		/// return to 0 when any touch ends.
		/// </summary>
		float mAbsoluteDownScale = 0;
		float mAbsoluteCurrentScale = 0;
		float mTimeOfLastDownEvent = 0;
		float mTimeOfLastClickEvent = 0;
		/// <summary>
		/// Also used as a flag: -1 after a long press fired and 0 after a touch ends, so the
		/// long-press checks, which need a value above 0, are disarmed until a new down or move
		/// sets a time.
		/// </summary>
		float mTimeOfLastMoveEvent = 0;
		Vector2 mAbsoluteDownPosition = Vector2.zero;
		Vector2 mAbsoluteCurrentPosition = Vector2.zero;
		Vector2 mAbsoluteCenterPoint = Vector2.zero;
		string mLastProcessedAction = string.Empty;

        public float VALID_DRAG_DISTANCE = 30f;
        // desktop input time constants
		public const float LONG_PRESS_TIME = 0.35f;
		public const float DOUBLE_CLICK_MAX_TIME = 0.4f;
        public const float FLICK_DISTANCE = 50f;

        /// <summary>
        /// Returns before Init has created the key list. The idle time is updated before the
        /// command and text-field checks, so keys typed into an NGUI input still count as activity
        /// without entering the list.
        /// </summary>
        public void OnGUI()
        {
            if (mKeys == null)
                return;

            UnityEngine.Event e = UnityEngine.Event.current;
			if(e.isKey && e.keyCode != KeyCode.None && e.type == EventType.KeyDown)
			{
                mLastInputTime = Time.time;
            }
				
			if(e.command) // we don't like these
				return;
			
			if(UICamera.inputHasFocus)
				return;

            if (e.isKey && e.keyCode != KeyCode.None)
            {
                // The one-off code is added only once per hold, with mOneOffKeys blocking key
                // repeat. If that code is negative, it is cleared as a gesture after dispatch and
                // so is seen once per press.
                int oneOffCode = InputMap.OneOff((int)e.keyCode);

                if (e.type == EventType.KeyDown)
                {
                    // Queued for keyboard subscribers, separately from the code list used for
                    // action matching.
                    mDownKeys.Add(new KeyboardEvent(e.keyCode, e.character));
                    AddKeyToList((int)e.keyCode);

                    if (!mOneOffKeys.ContainsKey(oneOffCode))
                    {
						AddKeyToList(oneOffCode);
                        mOneOffKeys[oneOffCode] = true;
                    }
                    mInputChanged = true;
                }
                else if (e.type == EventType.KeyUp)
                {
                    // Key up removes the code without setting mInputChanged, so a release alone
                    // does not trigger action dispatch.
                    mUpKeys.Add(new KeyboardEvent(e.keyCode, e.character));
                    RemoveKeyFromList((int)e.keyCode);
                    mOneOffKeys.Remove(oneOffCode);
                }
			}
			
			// Shift and control are added only on the frame they first appear, and only that press
			// marks input as changed; their release is removed silently.
			if(e.shift && !mShiftWasTrue)
			{
				AddKeyToList((int)KeyCode.LeftShift);
                mInputChanged = true;
				mShiftWasTrue = true;
                mLastInputTime = Time.time;
            }
			else if(!e.shift && mShiftWasTrue)
			{
				RemoveKeyFromList((int)KeyCode.LeftShift);
				mShiftWasTrue = false;
            }
			
			if(e.control && !mControlWasTrue)
			{
				AddKeyToList((int)KeyCode.LeftControl);
                mInputChanged = true;
				mControlWasTrue = true;
                mLastInputTime = Time.time;
            }
			else if(!e.control && mControlWasTrue)
			{
				RemoveKeyFromList((int)KeyCode.LeftControl);
                mControlWasTrue = false;
			}
		}
		
		///////////////
		//ANY UPDATE CODE BELOW THIS LINE
		///////////////
		
		void SendDownMoveUpNGUI()
		{			
			// Runs on the NGUI path: down, move and up are sent in that order, so a frame that
			// holds both a down and an up code fires OnDown before OnUp.
			int i = 0;
			if(IsDownAction())
			{
				for(i=0; i<mNGUISubscribers.Count; i++)
					mNGUISubscribers[i].OnDown();
			}
			
			// Any nonzero movement delta this frame counts as a move, regardless of button state.
			if(mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
			{
				for(i=0; i<mNGUISubscribers.Count; i++)
					mNGUISubscribers[i].OnMove();
			}
			
			if(IsReleaseAction())
			{
				for(i=0; i<mNGUISubscribers.Count; i++)
					mNGUISubscribers[i].OnUp();
			}
		}
		
		void SendDownMoveUp()
		{
			int i = 0;
			if(IsDownAction())
			{
				for(i=0; i<mSubscribers.Count; i++)
					mSubscribers[i].OnDown();
			}
			
			if(mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
			{
				for(i=0; i<mSubscribers.Count; i++)
					mSubscribers[i].OnMove();
			}
			
			if(IsReleaseAction())
			{
				for(i=0; i<mSubscribers.Count; i++)
					mSubscribers[i].OnUp();
			}
		}
		
        /// <summary>
        /// Key maps are walked in scheme order, so earlier maps have priority. The first subscriber
        /// returning true ends the whole dispatch, including any later matching actions.
        /// </summary>
        void SendInputOut()
        {
            if (mBlockUntilRelease)
                return;

			int action = -1;
            int index = 0;
			while(GetNextValidAction(index, out index, out action))
			{
                // Moves past the matched map; for example, a match at index 3 makes the next
                // search start at 4.
                index++;
                if (mLockedEvent != null)
                {
                    if (OnInputChanged(mLockedEvent, action))
                        return;
                }
                else
                {
                    for (int i = 0; i < mSubscribers.Count; i++)
                    {
                        if (OnInputChanged(mSubscribers[i], action))
                            return;
                    }
                }
			}
		}

		IEvent mCurrentlySendingInputTo = null;

		/// <summary>
		/// Recording the current target lets a subscriber call LockCurrent from inside its
		/// OnInputChanged handler.
		/// </summary>
		bool OnInputChanged(IEvent e, int action)
		{
			mCurrentlySendingInputTo = e;
			bool isTrue = e.OnInputChanged(action);
			mCurrentlySendingInputTo = null;
			return isTrue;
		}
		
		void SendActionsToNGUI()
		{
            if (mBlockUntilRelease)
                return;

			int action = -1;
			int index = 0;
			
			while(GetNextValidAction(index, out index, out action))
			{
                index++;
				if(mLockedEvent != null)
				{
					if(OnInputChanged(mLockedEvent, action))
						return;
				}
				else
				{
					// Only NGUI subscribers that are MonoBehaviours on the hit, or cached,
					// collider's GameObject receive actions here; other NGUI subscribers are
					// skipped.
					for(int i=0; i<mNGUISubscribers.Count; i++)
					{
						//restrict ability to capture input to only currently hit UIs
						if(mNGUISubscribers[i] is MonoBehaviour)
						{
							MonoBehaviour mb = ((MonoBehaviour) mNGUISubscribers[i]);
							UnityEngine.Collider coll = UICamera.lastHit.collider;
							
							// if you click on something, its going to lose its lastHit stuff.. so cache it so you can drag
							if(coll != null)
								mPrevDraggingNGUIColider = coll;
							else
								coll = mPrevDraggingNGUIColider;
							
							// The mb != null test uses Unity's overloaded equality, so a destroyed
							// component is treated as null and skipped.
							if(mb != null && coll != null && mb.gameObject == coll.gameObject)
							{
								if(OnInputChanged(mNGUISubscribers[i], action))
									return;
							}
						}
					}
				}
			}
		}
		
		public void Register(IEvent e)
		{
			// No duplicate check: a subscriber registered twice is called twice per action.
			mSubscribers.Add(e);
		}
		
		public void Unregister(IEvent e)
		{
			mSubscribers.Remove(e);
		}

		public void RegisterKeyboard(IKeyboardEvent e)
		{
			mKeyboardSubscribers.Add(e);
		}
		
		public void UnregisterKeyboard(IKeyboardEvent e)
		{
			mKeyboardSubscribers.Remove(e);
		}
		
		
		public void RegisterNGUIForActions(IEvent e)
		{
			mNGUISubscribers.Add(e);
		}
		
		public void UnregisterNGUIForActions(IEvent e)
		{
			mNGUISubscribers.Remove(e);
		}
		
		/// <summary>
		/// Re-locking the current holder succeeds at once. Otherwise the current holder must agree
		/// through OnLockRemoved before it is replaced; passing null clears the lock under the same
		/// rule.
		/// </summary>
		public bool SetLocked(IEvent e)
		{
			if(mLockedEvent == e)
				return true;
			
			if(mLockedEvent == null || mLockedEvent.OnLockRemoved())
			{
				mLockedEvent = e;
				return true;
			}
			
			return false;
		}

		public IEvent LockedEvent { get { return mLockedEvent; } }
		
		/// <summary>
		/// Meaningful only during OnInputChanged dispatch; outside it, the target is null, so this
		/// tries to clear the lock and returns null either way.
		/// </summary>
		public IEvent LockCurrent()
		{
			if(SetLocked(mCurrentlySendingInputTo))
				return mCurrentlySendingInputTo;
			return null;
		}
		
		/// <summary>
		/// Only the current holder can unlock, and the result of OnLockRemoved is ignored here. If
		/// the press has not been released yet, action dispatch is blocked until release, so the
		/// rest of the gesture does not spill onto other subscribers.
		/// </summary>
		public void UnlockMe(IEvent e)
		{
			if(mLockedEvent == null)
				return;
			
			if(mLockedEvent == e)
			{
				mLockedEvent.OnLockRemoved();
				mLockedEvent = null;
				
				if(!IsReleaseAction())
                {
                    mBlockUntilRelease = true;
                }
				
				NGUIInput = NGUI_STATE.None;
                ClearKeyboardBuffer();
            }
		}
		
		public void CopyToPreviousKeys()
		{
			mPreviousKeys = mKeys.ToArray();		
		}
		
		/// <summary>
		/// Negative entries print as INPUT_TYPE names and the rest as KeyCode names, followed by
		/// the last action set through LastProcessedAction.
		/// </summary>
		public string PrintPreviousKeyLog(bool printToConsole = false)
		{
			StringBuilder sb = new StringBuilder("Keys: ");
			
            if (mPreviousKeys != null)
            {
			    for(int i = 0; i < mPreviousKeys.Length; i++)
			    {
				    if(mPreviousKeys[i] < 0)
					    sb.Append((INPUT_TYPE)mPreviousKeys[i]).Append(", ");
				    else
					    sb.Append((KeyCode)mPreviousKeys[i]).Append(", ");
			    }
            }
			
			sb.Append(" | last action: " ).Append(LastProcessedAction);
			
			string log = sb.ToString();
			
			if(printToConsole)
				InputManager.log.Info(log);
			
			return log;
		}
		
		public string PrintKeyLog(bool printToConsole = false)
		{
			StringBuilder sb = new StringBuilder("Keys: ");
			
			for(int i = 0; i < mKeys.Count; i++)
			{
				if(mKeys[i] < 0)
					sb.Append((INPUT_TYPE)mKeys[i]).Append(", ");
				else
					sb.Append((KeyCode)mKeys[i]).Append(", ");
			}
			
			string log = sb.ToString();
			
			if(printToConsole)
				InputManager.log.Info(log);
			
			return log;
		}
		
		/// <summary>
		/// Returns -1 when the list is empty.
		/// </summary>
		public int LastInput()
		{
			if(mKeys.Count > 0)
				return mKeys[mKeys.Count-1];
		
			return -1;
		}
		
		/// <summary>
		/// Straight-line distance from the down point, not path length: down at (100,100) and
		/// current at (118,124) gives 30, which meets the default threshold.
		/// </summary>
		public bool IsValidDragDistance()
		{
			if( Vector2.Distance(mAbsoluteDownPosition, mAbsoluteCurrentPosition) >= VALID_DRAG_DISTANCE)
				return true;
			return false;
		}

        public bool HasBeenDragged()
        {
            return mHasBeenDragged;
        }

        public float GetDistanceFromDownPoint()
        {
            return Vector2.Distance(mAbsoluteDownPosition, mAbsoluteCurrentPosition);
        }
		
		/// <summary>
		/// On desktop, any wheel movement counts. Elsewhere, the two-finger distance must have
		/// changed by more than VALID_PINCH_DISTANCE since the pinch began.
		/// </summary>
		public bool IsValidScaleDistance()
		{
			if( (SystemInfo.deviceType == DeviceType.Desktop && mScaleDelta != 0) ||
			    Mathf.Abs(mAbsoluteDownScale - mAbsoluteCurrentScale) > VALID_PINCH_DISTANCE)
				return true;
			return false;
		}
		
        /// <summary>
        /// Looks only at codes currently in the list; because gesture codes stay until dispatch, a
        /// release stays visible during the double-action wait. Device types other than desktop and
        /// handheld always give false.
        /// </summary>
        public bool IsReleaseAction()
        {
			if(SystemInfo.deviceType == DeviceType.Desktop)
			{
                for (int i = 0; i < mKeys.Count; i++)
                {
                    if (mKeys[i] == (int)INPUT_TYPE.MOUSE_0_UP || mKeys[i] == (int)INPUT_TYPE.MOUSE_1_UP)
                    {
                        return true;
                    }
                }
                return false;
			}
			
			if(SystemInfo.deviceType == DeviceType.Handheld)
			{
				for(int i=0; i<mKeys.Count; i++)
				{
					if(mKeys[i] == (int)INPUT_TYPE.MULTI_0_UP)
					{
						return true;
					}
				}
				return false;
			}
			
			return false;
		}
		
        public bool IsDownAction()
        {
			if(SystemInfo.deviceType == DeviceType.Desktop)
			{
                for (int i = 0; i < mKeys.Count; i++)
                {
                    if (mKeys[i] == (int)INPUT_TYPE.MOUSE_0_DOWN || mKeys[i] == (int)INPUT_TYPE.MOUSE_1_DOWN)
                    {
                        return true;
                    }
                }
                return false;
			}
			
			if(SystemInfo.deviceType == DeviceType.Handheld)
			{
				for(int i=0; i<mKeys.Count; i++)
				{
					if(mKeys[i] == (int)INPUT_TYPE.MULTI_0_DOWN)
					{
						return true;
					}
				}
				return false;
			}
			
			return false;
		}

        private void RemoveLastGestureFromLog()
        {
            // Strips only the trailing run of negative codes and stops at the first key code from
            // the end.
            while (mKeys.Count > 0 && mKeys[mKeys.Count - 1] < 0)
            {
                mKeys.RemoveAt(mKeys.Count - 1);
            }
        }

        private void RemoveAllGesturesFromLog()
        {
            // Walks backwards so that RemoveAt does not shift unvisited entries.
            for(int i = mKeys.Count - 1; i >= 0; i--)
            {
                if (mKeys[i] < 0)
                    mKeys.RemoveAt(i);
            }
        }
		
		/// <summary>
		/// Returns whether the code was new; UpdateMouseState uses that to mark a change only the
		/// first time MOUSE_MOVE appears.
		/// </summary>
		private bool AddKeyToList(int key)
		{
			for(int i=0; i<mKeys.Count; i++)
			{
				if(mKeys[i] == key)
					return false;
			}
			mKeys.Add(key);
			return true;
		}
		
		private void InsertKeyAtIndex(int key, int index)
		{
			mKeys.Insert(index, key);
		}
		
		private void RemoveKeyFromList(int key)
		{
			for(int i=0; i<mKeys.Count; i++)
			{
				if(mKeys[i] == key)
				{
					mKeys.RemoveAt(i);
					// Steps back so the entry shifted into this slot is checked too.
					i--;
				}
			}
		}

		private void RemoveReleasedKeys()
		{
			for (int i = 0; i < mKeys.Count; i++)
			{
				// Only positive codes are polled with Input.GetKey, so gesture codes and code 0
				// are never removed here.
				if(mKeys[i] > 0)
				{
					if(!Input.GetKey((KeyCode)mKeys[i]))
					{
						mKeys.RemoveAt(i);
						i--;
					}
				}
			}
		}
		
		public void ClearInputBuffer()
		{
            // Guards against calls before Init.
            if (mKeys == null)
                return;

			mKeys.Clear();
			mInputChanged = false;
            NGUIInput = NGUI_STATE.None;
		}
		
		public void ConvertLastKeyFromLongPressToNormalUp()
		{
			// Rewrites the last code in place, and only when it is exactly the long-press code.
			if(LastInput() == (int)INPUT_TYPE.MULTI_0_LONG)
				mKeys[mKeys.Count-1] = (int)INPUT_TYPE.MULTI_0_UP;
		}
		
		public void ConvertLongHoldToDrag()
		{
			if(LastInput() == (int)INPUT_TYPE.MULTI_0_LONG_DOWN)
				mKeys[mKeys.Count-1] = (int)INPUT_TYPE.MULTI_0_DRAG;
		}
		
		/// <summary>
		/// Scans from start and returns the index of the first map whose keys match through index;
		/// the caller must advance past it before calling again.
		/// </summary>
		public bool GetNextValidAction(int start, out int index, out int action)
		{
			index = start;
			action = -1;
			int actLen = mCurrentScheme.keyMaps.Count;
            while (index < actLen)
            {
                if (IsInputForActionValid(index))
                {
                    action = mCurrentScheme.keyMaps[index].action;
                    return true;
                }
                index++;
            }
			return false;
		}

		public bool IsInputForActionValid(int actionIndex)
		{
			if(actionIndex < mCurrentScheme.keyMaps.Count && mCurrentScheme.keyMaps[actionIndex].keys != null)
			{
				return CheckForKeySequence(mCurrentScheme.keyMaps[actionIndex].keys);
			}
			return false;
		}
		
		/// <summary>
		/// Entry i of the map is searched in the list from position i onward, not after the
		/// previous match. For map [A,B], list [A,B] matches, while list [B,A] fails because B is
		/// not found at index 1 or later. An empty map always matches.
		/// </summary>
		bool CheckForKeySequence(int[] list)
		{
			int temp = 0;

			for(int i=0; i < list.Length; i++)
			{
				temp = CheckKeyFromPoint(list[i], i);
				if(temp == -1)
					return false;
			}
			return true;
		}
		
		int CheckKeyFromPoint(int key, int start)
		{
			for(int i=start; i<mKeys.Count; i++)
			{
				// NUM_PAD, or its one-off code, matches any code from NUM_0 to NUM_9 and records
				// the digit; for example, NUM_0 + 7 sets mLastNumKey to 7. This relies on those
				// codes being consecutive.
				if(key == (int)INPUT_TYPE.NUM_PAD || key == InputMap.OneOff((int)INPUT_TYPE.NUM_PAD))
				{
					if(mKeys[i] >= (int)INPUT_TYPE.NUM_0 && mKeys[i] <= (int)INPUT_TYPE.NUM_9)
					{
						mLastNumKey = mKeys[i] - (int)INPUT_TYPE.NUM_0;
						return i;
					}
				}
				else if(key == mKeys[i])
				{
					return i;
				}
			}			
			return -1;
		}

		int mLastNumKey = -1;
		
		/// <summary>
		/// Order: wheel, held left button (long press and drag), held right button drag, movement
		/// delta, then button edges. Button edges come last because the double-click test reads the
		/// previous down position.
		/// </summary>
		void UpdateMouseState()
		{	
			if(!Input.mousePresent)
				return;

			//MOUSE WHEEL
			if(ApplicationHasFocus || Screen.fullScreen)
			{
				mScaleDelta = Input.GetAxis("Mouse ScrollWheel");
				if(mScaleDelta != 0 && SystemInfo.deviceType == DeviceType.Desktop)
				{
					// Wheel axis is scaled by 100, so 0.1 becomes 10. It is read only while the
					// app has focus or is fullscreen.
					mScaleDelta *= 100f;
					AddKeyToList((int)INPUT_TYPE.MOUSE_WHEEL);
					mInputChanged = true;
				}
			}

			if(Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0))
			{
				// Fires once the button has been held past LONG_PRESS_TIME without passing the
				// drag threshold. Setting the move time to -1 disarms it, but any later movement
				// sets a positive time again and re-arms it.
				if(Time.time - mTimeOfLastDownEvent > LONG_PRESS_TIME 
				   	&& !HasBeenDragged()
				   	&& mTimeOfLastMoveEvent > 0)
				{
					mTimeOfLastMoveEvent = -1;
					AddKeyToList((int)INPUT_TYPE.MOUSE_0_LONG_DOWN);
					mInputChanged = true;
				}

				// Compared with the position stored last frame, so this runs before
				// mAbsoluteCurrentPosition is updated below.
				if(mAbsoluteCurrentPosition.x != Input.mousePosition.x
				   || mAbsoluteCurrentPosition.y != Input.mousePosition.y)
				{ 
					mTimeOfLastMoveEvent = Time.time;
					AddKeyToList((int)INPUT_TYPE.MOUSE_0_DRAG);
					if(!mHasBeenDragged && IsValidDragDistance())
						mHasBeenDragged = true;
					
					mInputChanged = true;
				}
			}
			else if(Input.GetMouseButton(1))
			{
				if(mAbsoluteCurrentPosition.x != Input.mousePosition.x
				   || mAbsoluteCurrentPosition.y != Input.mousePosition.y)
				{ 
					AddKeyToList((int)INPUT_TYPE.MOUSE_1_DRAG);
					if(!mHasBeenDragged && IsValidDragDistance())
						mHasBeenDragged = true;
					
					mInputChanged = true;
				}
			}
			
			mTranslateDelta.x = (Input.mousePosition.x - mAbsoluteCurrentPosition.x);
			// Y is negated so that the delta grows downward, opposite to Unity's upward screen y.
			mTranslateDelta.y = -(Input.mousePosition.y - mAbsoluteCurrentPosition.y);
			if(mTranslateDelta.x != 0 || mTranslateDelta.y != 0)
			{
				// Movement on the frame of a left-button down is not reported as MOUSE_MOVE.
				if(!Input.GetMouseButtonDown(0))
				{
					if(AddKeyToList((int)INPUT_TYPE.MOUSE_MOVE))
						mInputChanged = true;
				}
			}
			
			mAbsoluteCurrentPosition = Input.mousePosition;

			if(Input.GetMouseButtonDown(0))
			{
				// A second down within 0.4 s and 30 pixels of the previous down becomes a double:
				// down at t=1.00 at (200,200), then at t=1.25 at (210,205), is about 11 pixels
				// apart. The earlier DOWN and UP codes are removed, and MOUSE_0_DOWN is added back
				// below.
				if(Time.time - mTimeOfLastDownEvent < DOUBLE_CLICK_MAX_TIME 
				   && Vector3.Distance(mAbsoluteDownPosition, Input.mousePosition) < VALID_DRAG_DISTANCE)
				{
					RemoveKeyFromList((int)INPUT_TYPE.MOUSE_0_DOWN);
					RemoveKeyFromList((int)INPUT_TYPE.MOUSE_0_UP);
					AddKeyToList((int)INPUT_TYPE.MOUSE_0_DOUBLE_DOWN);
					mValidDoubleTapRange = true;
				}
				else
				{
					mValidDoubleTapRange = false;
				}
				
                mLastInputTime = Time.time;
				mTimeOfLastMoveEvent = Time.time;

				// A click restores the focus flag, which re-enables wheel reading.
				if(!ApplicationHasFocus)
					ApplicationHasFocus = true;
				
				AddKeyToList((int)INPUT_TYPE.MOUSE_0_DOWN);
                mBlockUntilRelease = false;
				mAbsoluteDownPosition = Input.mousePosition;
				mHasBeenDragged = false;
				mInputChanged = true;
				mTimeOfLastDownEvent = Time.time;
			}
			else if(Input.GetMouseButtonUp(0))
			{				
				// The difference check excludes a click recorded at this same frame time. A
				// release within 0.4 s of the previous click ends the wait so it dispatches now;
				// if its down was a double, MOUSE_0_UP is swapped for DOUBLE_UP and then re-added
				// after it. Any other release starts the wait of mWaitTimeForDoubleAction.
				if(Time.time - mTimeOfLastClickEvent <= DOUBLE_CLICK_MAX_TIME
					&& Time.time - mTimeOfLastClickEvent != 0)
				{
					if(mValidDoubleTapRange)
					{	
						RemoveKeyFromList((int)INPUT_TYPE.MOUSE_0_UP);
						AddKeyToList((int)INPUT_TYPE.MOUSE_0_DOUBLE_UP);
					}
					else
					{
						mTimeOfLastClickEvent = Time.time;
					}

					WaitToProcess = 0;
				}
                else
                {
                    WaitToProcess = Time.time + mWaitTimeForDoubleAction;
                    mTimeOfLastClickEvent = Time.time;
                }
					
					
				AddKeyToList((int)INPUT_TYPE.MOUSE_0_UP);
				mInputChanged = true;
                mBlockUntilRelease = false;
            }
			else if(Input.GetMouseButtonDown(1))
			{
				// The right button has no double-click detection and no dispatch wait.
				AddKeyToList((int)INPUT_TYPE.MOUSE_1_DOWN);
				mAbsoluteDownPosition = Input.mousePosition;
				mHasBeenDragged = false;
				mInputChanged = true;
				mTimeOfLastDownEvent = Time.time;
                mLastInputTime = Time.time;
			}
			else if(Input.GetMouseButtonUp(1))
			{
				AddKeyToList((int)INPUT_TYPE.MOUSE_1_UP);
				mInputChanged = true;
			}
		}

        private List<KeyboardEvent> mDownKeys = new List<KeyboardEvent>();
        private List<KeyboardEvent> mUpKeys = new List<KeyboardEvent>();

        /// <summary>
        /// Tracks one-off codes already added for keys still held.
        /// </summary>
        private Dictionary<int, bool> mOneOffKeys = new Dictionary<int, bool>();
		
		void UpdateTouchState()
		{
			bool multitouchMove = false;
			int movingFingers = 0;
			
			int i = 0;
			// Per-frame deltas start at zero, so a frame without movement reports none.
			mScaleDelta = 0;
			mRotationDelta = 0;
			mTranslateDelta.x = 0;
			mTranslateDelta.y = 0;
			
			mAbsoluteCenterPoint.x = 0;
			mAbsoluteCenterPoint.y = 0;
			
			Touch touch;
			
			int fingerCounter = 0;
			for(i=0; i<Input.touchCount; i++)
			{
				touch = Input.touches[i];
				fingerCounter++;
				
				// The center sums all touches, including ones ending this frame, and is divided by
				// touchCount after the loop.
				mAbsoluteCenterPoint += touch.position;
				
				if(touch.phase == TouchPhase.Began)
				{
					// Same double-tap rule as the mouse, plus the requirement of exactly one
					// touch.
					if(Time.time - mTimeOfLastDownEvent < DOUBLE_CLICK_MAX_TIME 
					   	&& Input.touchCount == 1
					   	&& Vector3.Distance(mAbsoluteDownPosition, touch.position) < VALID_DRAG_DISTANCE)
					{
						RemoveKeyFromList((int)INPUT_TYPE.MULTI_0_DOWN);
						RemoveKeyFromList((int)INPUT_TYPE.MULTI_0_UP);
						AddKeyToList((int)INPUT_TYPE.MULTI_0_DOUBLE_DOWN);
						mValidDoubleTapRange = true;
					}
					else
					{
						mValidDoubleTapRange = false;
					}
					
                    mLastInputTime = Time.time;
					AddKeyToList((int)INPUT_TYPE.MULTI_0_DOWN);
					mInputChanged = true;
					mTimeOfLastDownEvent = Time.time;
					mTimeOfLastMoveEvent = Time.time;
					mAbsoluteRotation = 0;

					if(touch.fingerId == 0)
					{
						mHasBeenDragged = false;
						mAbsoluteDownPosition = touch.position;
						mAbsoluteCurrentPosition = touch.position;
						mPreviousPrimaryTouchPos = touch.position;
					}
					else if(touch.fingerId == 1)
					{
						mPreviousSecondaryTouchPos = touch.position;
					}
				}
				else if(touch.phase == TouchPhase.Moved)
				{
					if(touch.fingerId == 0)
					{
						AddKeyToList((int)INPUT_TYPE.MULTI_0_DRAG);
						mTranslateDelta.x = touch.position.x - mAbsoluteCurrentPosition.x;
						mTranslateDelta.y = -(touch.position.y - mAbsoluteCurrentPosition.y);
						
						mAbsoluteCurrentPosition.x = touch.position.x;
						mAbsoluteCurrentPosition.y = touch.position.y;
						
						if(IsValidDragDistance())
							mHasBeenDragged = true;
					}
					else if(movingFingers == 1)
					{
						RemoveKeyFromList((int)INPUT_TYPE.MULTI_0_DRAG);
						AddKeyToList((int)INPUT_TYPE.MULTI_MOVE);
						
						if(mAbsoluteDownScale == 0)
						{
							mAbsoluteDownScale = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
						}
						else
						{
							mAbsoluteCurrentScale = Vector2.Distance(Input.touches[0].position, Input.touches[1].position);
						}
					}
					
					movingFingers++;
					mInputChanged = true;
					multitouchMove = true;
					
					// Only a per-frame move larger than the drag threshold restarts the long-hold
					// timer, so small jitter does not stop a long hold.
					if(touch.deltaPosition.magnitude > VALID_DRAG_DISTANCE)
						mTimeOfLastMoveEvent = Time.time;
				}
				else if(touch.phase == TouchPhase.Canceled || touch.phase == TouchPhase.Ended)
				{
					// An ending touch is not counted in NumberOfFingersDown and resets the pinch
					// baseline.
					fingerCounter--;
					mAbsoluteDownScale = 0;
					mAbsoluteCurrentScale = 0;
					// Double-up needs one touch, a previous touch end within 0.4 s but not at this
					// same time, and a down that qualified as a double; such a release dispatches
					// at once, while others wait.
					if(Input.touchCount == 1
						&& Time.time - mTimeOfLastClickEvent <= DOUBLE_CLICK_MAX_TIME
						&& Time.time - mTimeOfLastClickEvent != 0
						&& mValidDoubleTapRange)
					{	
						RemoveKeyFromList((int)INPUT_TYPE.MULTI_0_UP);
						AddKeyToList((int)INPUT_TYPE.MULTI_0_DOUBLE_UP);
						WaitToProcess = 0;
					}
					else
					{
						WaitToProcess = Time.time + mWaitTimeForDoubleAction;
					}
					
					// Only the primary finger produces UP, and LONG when held at least 0.35 s
					// since the most recent down of any finger.
					if(touch.fingerId == 0)
					{
						if(Time.time - mTimeOfLastDownEvent >= LONG_PRESS_TIME)
							AddKeyToList((int)INPUT_TYPE.MULTI_0_LONG);

						AddKeyToList((int)INPUT_TYPE.MULTI_0_UP);
                        mBlockUntilRelease = false;
                    }
					
					mTimeOfLastClickEvent = Time.time;
					mTimeOfLastMoveEvent = 0;
					mInputChanged = true;
				}
				else if(!mHasBeenDragged && 
				        Input.touchCount == 1 && touch.phase == TouchPhase.Stationary && 
				        mTimeOfLastMoveEvent > 0 && Time.time - mTimeOfLastMoveEvent > LONG_PRESS_TIME)
				{
					AddKeyToList((int)INPUT_TYPE.MULTI_0_LONG_DOWN);
					mTimeOfLastMoveEvent = -1;
					mInputChanged = true;
				}
			}
			
			mNumberOfFingersDown = fingerCounter;
			mAbsoluteCenterPoint /= Input.touchCount;
			
			// When a second finger is down and the newest code is MULTI_0_DOWN, DOUBLE_DOWN is
			// inserted just before it, without the duplicate check.
			if(fingerCounter > 1 && LastInput() == (int)INPUT_TYPE.MULTI_0_DOWN)
			{
				InsertKeyAtIndex((int)INPUT_TYPE.MULTI_0_DOUBLE_DOWN, mKeys.Count-1);
			}
			else if(Input.touchCount == 0)
			{
				mBlockUntilRelease = false;
			}
			
			if(multitouchMove && Input.touchCount > 1)
			{
				Vector2 lastPrimTouch = mPreviousPrimaryTouchPos;
				Vector2 lastSecondTouch = mPreviousSecondaryTouchPos;
				// Scale delta is the change in distance between the first two touches since their
				// previous positions: 100 pixels apart before and 110 now gives +10.
				mScaleDelta = Vector3.Distance(Input.touches[0].position, Input.touches[1].position)- Vector3.Distance(lastPrimTouch, lastSecondTouch);
				mPreviousPrimaryTouchPos = Input.touches[0].position;
				mPreviousSecondaryTouchPos = Input.touches[1].position;
				
				Vector2 c0 = (lastPrimTouch + lastSecondTouch)*0.5f;
				// Vector2.Angle is unsigned in the range 0 to 180, so the sign of the difference
				// comes from whether the primary touch is right or left of the midpoint.
				float tempAngle = Vector2.Angle(Vector2.up, lastPrimTouch - c0);
				c0 = (Input.touches[0].position + Input.touches[1].position)*0.5f;
				mRotationDelta = Vector2.Angle(Vector2.up, Input.touches[0].position - c0);
				mRotationDelta -= tempAngle;
				if(Vector2.Dot(Vector2.right, Input.touches[0].position - c0) < 0)
					mRotationDelta = -mRotationDelta;
				
				mAbsoluteRotation += mRotationDelta;
				
				// Rotation accumulates from the last touch began; more than 15 degrees counts as a
				// drag.
				if(Mathf.Abs(mAbsoluteRotation) > 15)
				{
					mHasBeenDragged = true;
				}
				
				if(Mathf.Abs(mScaleDelta) > .1f)
				{
					AddKeyToList((int)INPUT_TYPE.MULTI_SCALE);

					mInputChanged = true;
					mHasBeenDragged = true;
				}
				
				
				// mTranslateDelta holds only the primary finger's movement this frame.
				if(mTranslateDelta.magnitude != 0)
				{
					AddKeyToList((int)INPUT_TYPE.MULTI_MOVE);

					mInputChanged = true;
					mHasBeenDragged = true;
				}
			}
		}

        void SendOutKeyboardEvent()
		{
            // Events are handled first in, first out; each one goes to keyboard subscribers in
            // registration order until one returns true, and all downs are sent before any ups.
            while (mDownKeys.Count > 0)
			{
                KeyboardEvent kbEvent = mDownKeys[0];
                for (int i = 0; i < mKeyboardSubscribers.Count; i++)
                {
                    if (mKeyboardSubscribers[i].OnKeyDown(kbEvent))
                        break;
                }
                mDownKeys.RemoveAt(0);
            }

            while (mUpKeys.Count > 0)
            {
                KeyboardEvent kbEvent = mUpKeys[0];
                for (int i = 0; i < mKeyboardSubscribers.Count; i++)
                {
                    if (mKeyboardSubscribers[i].OnKeyUp(kbEvent))
                        break;
                }
                mUpKeys.RemoveAt(0);
            }
		}
		
		void ClearKeyboardBuffer()
		{
            mDownKeys.Clear();
            mUpKeys.Clear();
		}
		
		//NGUI Events
		public void OnPress(bool isPressed)
		{
			// mPressCount tracks overlapping UI presses: each press on a collider raises it and
			// notifies subscribers. A release counts only while Active, and the last one moves the
			// state to End and calls OnNGUIEnd on subscribers.
			if(isPressed && UICamera.lastHit.collider != null)
			{
				mPressCount++;
				NGUIInput = NGUI_STATE.Active;
				for(int i = 0; i < mSubscribers.Count; i++)
				{
					mSubscribers[i].OnNGUIPress(UICamera.lastHit.collider);
				}
			}
			else if(!isPressed && NGUIInput == NGUI_STATE.Active)
			{
				mPressCount--;
				if(mPressCount < 1)
				{
					mPressCount = 0;
					
					NGUIInput = NGUI_STATE.End;
					for(int i = 0; i < mSubscribers.Count; i++)
					{
						mSubscribers[i].OnNGUIEnd();
					}
				}
			}
		}
	}
}
