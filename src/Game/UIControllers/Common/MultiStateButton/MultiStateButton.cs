/*
 * Drives a button's UISprite visuals from two independent keys. One is a named visual set chosen
 * with SetState. The other is an interaction state (normal, hover, pressed, disabled, selected)
 * moved by OnHover, OnPress, OnClick and the selection calls. Awake turns the serialized
 * StateObjects into a lookup from lowercase set name to per-interaction sprite arrays, and
 * UpdateVisualState applies the array for the current pair. OnDisable doubles as the refresh that
 * recomputes interactability, the collider and the resting or disabled state, and enabling, spam
 * protection and its expiry all go through it.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.Interfaces;


namespace Game.UIControllers.Common.MultiStateButton
{
    /// <summary>
    /// Multi-state button, including hover, down, disabled and selected states.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(UISoundScript))]
    public sealed class MultiStateButton : UnityEngine.MonoBehaviour, IContextConditionEnableable
    {
        /// <summary>
        /// Seconds a spam-protected button stays blocked after a click, measured against Time.time.
        /// </summary>
        public const float BUTTON_SPAM_PROTECTION_TIME  = 1f;
        public const string BUTTON_STATE_NORMAL         = "normal";
        public const string BUTTON_STATE_SELECTED       = "selected";
        public const string BUTTON_STATE_HOVER          = "hover";
        public const string BUTTON_STATE_PRESSED        = "pressed";
        public const string BUTTON_STATE_DISABLED       = "disabled";


        /// <summary>
        /// Name of the active visual set. Setting it goes through SetState, which lowercases the
        /// name and only asserts on unknown names.
        /// </summary>
        public string CurrentState
        {
            get
            {
                return mCurrentState;
            }
            set
            {
                SetState(value);
            }
        }
        [Obsolete("MultiStateButton.Enabled is obsolete (and confusing), please use MultiStateButton.ButtonEnabled instead")]
        public bool Enabled
        {
            get { return ButtonEnabled; }
            set { ButtonEnabled = value; }
        }
        /// <summary>
        /// A new value reruns OnDisable, which updates the collider and switches between the
        /// disabled and resting states. Assigning the same value does nothing.
        /// </summary>
        public bool ButtonEnabled
        {
            get{ return isEnabled; }
            set
            {
                if (value == isEnabled)
                    return;

                isEnabled = value;    
                   
                OnDisable();
            }
        }
        /// <summary>
        /// True only when the button is enabled and no spam-protection window is running.
        /// </summary>
        public bool IsInteractable
        {
            get { return ButtonEnabled && !IsDisabledBySpamProtection; }
        }
        /// <summary>
        /// OnSelectedChanged fires only when the value actually changes, but OnSelected redraws on
        /// every assignment unless the button is disabled.
        /// </summary>
        public bool Selected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    if (OnSelectedChanged != null)
                        OnSelectedChanged();
                }

                OnSelected(value);
            }
        }

        /// <summary>
        /// Seconds left until the click block ends. This is negative once the block has passed and
        /// has no meaning while the unlock time is -1.
        /// </summary>
        public float SpamProtectionTimeRem
        {
            get { return mSpamProtectionUnlockTime - UnityEngine.Time.time; }
        }
        /// <summary>
        /// -1 marks no active block, so any positive unlock time counts as blocked until Update
        /// clears it.
        /// </summary>
        public bool IsDisabledBySpamProtection
        {
            get { return mSpamProtectionUnlockTime > 0; }
        }


        [UnityEngine.SerializeField]
        private UILabel mLabel;

        [UnityEngine.SerializeField] private bool isEnabled = true;

        /// <summary>
        /// Source data for mStates. It is read once in ProcessData and then set to null.
        /// </summary>
        [UnityEngine.SerializeField]
        private StateObject[] StateObjects;

        /// <summary>
        /// Its enabled flag follows IsInteractable, so a disabled or blocked button gets no
        /// collider input.
        /// </summary>
        [UnityEngine.SerializeField] private UnityEngine.Collider mButtonCollider;

        /// <summary>
        /// A switch keeps the selected look while Selected is true instead of returning to normal.
        /// </summary>
        [UnityEngine.SerializeField]
        private bool isSwitch;

        /// <summary>
        /// Only takes effect together with isSwitch, in which case a click flips Selected.
        /// </summary>
        [UnityEngine.SerializeField]
        private bool isToggle;

        [UnityEngine.SerializeField]
        private bool isSelected;

        /// <summary>
        /// When set, a click that lands in the plain branch of OnClick blocks the button for
        /// BUTTON_SPAM_PROTECTION_TIME seconds.
        /// </summary>
        [UnityEngine.SerializeField]
        private bool SpamProtection;

        /// <summary>
        /// The outer key is the lowercase set name and the inner key is one of the BUTTON_STATE
        /// constants. Inner entries exist for normal and for each interaction state whose array is
        /// non-empty.
        /// </summary>
        private Dictionary<string, Dictionary<string, MultiStateVisual[]>> mStates;
        private bool mInitialised;

        private float mSpamProtectionUnlockTime                                     = -1;
        /// <summary>
        /// Name of the active visual set. It must be a key of mStates for drawing to work.
        /// </summary>
        private string mCurrentState                                                = BUTTON_STATE_NORMAL;
        /// <summary>
        /// The interaction state, tried as the inner key when drawing.
        /// </summary>
        private string mButtonState                                                 = BUTTON_STATE_NORMAL;
        /// <summary>
        /// Set in OnDestroy so that later calls stop touching sprites that are being torn down.
        /// </summary>
        private bool mDisposing                                                     = false;

        private static readonly Logger log = Log.GetLoggerForClass(typeof(MultiStateButton));

        //////////////////////////////////////////////////////////////
        // Event Delegates.
        //
        public event Action OnSelectedChanged;

        //////////////////////////////////////////////////////////////
        // MonoBehaviour Functions.
        //
        public void OnContextConditionEnabled(bool enabled)
        {
            // Context-driven enabling goes through ButtonEnabled, so only a real change triggers a
            // refresh.
            ButtonEnabled = enabled;
        }
        private void Awake()
        {
            ProcessData();
        }

        private void OnEnable()
        {
            // On activation, reusing OnDisable recomputes the collider and state, so changes made
            // while the object was inactive become visible.
            OnDisable();
        }

        private void OnDestroy()
        {
            mDisposing = true;
        }

        private void Update()
        {
            // Once the unlock time has passed, the block is cleared and the refresh restores the
            // collider and resting state.
            if (mSpamProtectionUnlockTime > 0 && SpamProtectionTimeRem < 0)
            {
                mSpamProtectionUnlockTime = -1;

                OnDisable();
            }
        }

        public void SetText(string text)
        {
            if (mLabel != null)
            {
                mLabel.text = text;
            }
        }

        //////////////////////////////////////////////////////////////
        // Event Functions.
        //

        /// <summary>
        ///  Process the data
        /// </summary>
        private void ProcessData()
        {
            // Only one build is supported, because StateObjects is discarded afterwards.
            DebugUtils.Assert(mStates == null,"ProcessData() called more than once");

            mStates = new Dictionary<string, Dictionary<string, MultiStateVisual[]>>(StateObjects.Length);
            DebugUtils.Assert(StateObjects != null && StateObjects.Length > 0, "Multi State Button has no states. At least 1 'Normal' state is required.");
            
            if (StateObjects == null)
            {
                return;
            }

            for (int iStateObj = 0; iStateObj < StateObjects.Length; ++iStateObj)
            {
                /////////////////
                // Get the State Object
                //
                StateObject stObj = StateObjects[iStateObj];
                DebugUtils.Assert(!string.IsNullOrEmpty(stObj.State), "Multi State Button ", gameObject.name, " has a BLANK state.");

                /////////////////
                // Create our Multi State Dictionary
                //
                Dictionary<string, MultiStateVisual[]> dict = new Dictionary<string, MultiStateVisual[]>();
                
                // Normal is always stored, because UpdateVisualState falls back to it.
                dict[BUTTON_STATE_NORMAL] = stObj.Normal;

                // Empty arrays are left out, so the lookup misses and drawing falls back to the
                // normal sprites.
                if (stObj.Hover.Length > 0)
                {
                    dict[BUTTON_STATE_HOVER] = stObj.Hover;
                }

                if (stObj.Down.Length > 0)
                {
                    dict[BUTTON_STATE_PRESSED] = stObj.Down;
                }
                
                if (stObj.Disabled.Length > 0)
                {
                    dict[BUTTON_STATE_DISABLED] = stObj.Disabled;
                }

                if (stObj.Selected.Length > 0)
                {
                    dict[BUTTON_STATE_SELECTED] = stObj.Selected;
                }

                // Set names are lowercased here to match SetState. If two entries differ only in
                // case, the later one replaces the earlier.
                mStates[stObj.State.ToLower()] = dict;
            }

            StateObjects = null;
            mInitialised = true;

            // We've been initialised after we've already been initialised ourselves.  We need to update.
            if (mButtonState != BUTTON_STATE_NORMAL)
            {
                // UpdateVisualState returns early before initialisation, so a state set earlier is
                // drawn now. A normal state is not redrawn here.
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Because of Conditional("FALSE"), calls to this method are compiled away unless a FALSE
        /// symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("FALSE")]
        private void CheckStateArray(MultiStateVisual[] visualArray, string stateName)
        {
            for (int iStateVisual = 0; iStateVisual < visualArray.Length; ++iStateVisual)
            {
                DebugUtils.Assert(visualArray[iStateVisual].SpriteName != string.Empty && visualArray[iStateVisual].SpriteObject != null,
                    stateName, " state on ", gameObject.name, " is missing sprite name or sprite object");
            }
        }

        /// <summary>
        /// Hover (or un-hovering) the button
        /// </summary>
        public void OnHover(bool isOver)
        {
            // A disabled button ignores hover, and only the OnDisable refresh leaves the disabled
            // state.
            if (mButtonState == BUTTON_STATE_DISABLED)
                return;

            // For toggle buttons only, let toggled state override hover state
            if (isSwitch && Selected)
            {
                // A selected switch keeps its selected look both when hovered and when the pointer
                // leaves.
                mButtonState = BUTTON_STATE_SELECTED;
            }
            else
            {
                mButtonState = isOver ? BUTTON_STATE_HOVER : BUTTON_STATE_NORMAL;
            }

            UpdateVisualState();
        }

        /// <summary>
        /// Click the button
        /// </summary>
        public void OnClick()
        {
            if (mButtonState == BUTTON_STATE_DISABLED)
                return;
            
            // For a toggle switch, flipping Selected raises OnSelectedChanged and redraws before
            // the interaction state is set here.
            if (isSwitch && isToggle)
            { 
                if(Selected)
                {
                    Selected = false;
                    mButtonState = BUTTON_STATE_NORMAL;
                }
                else
                {
                    Selected = true;
                    mButtonState = BUTTON_STATE_SELECTED;
                }
            }
            else if (isSwitch && Selected)
            {   
                // If button is switching and in an active state (eg has been selected)
                //   don't return back to normal but keep selected state
                mButtonState = BUTTON_STATE_SELECTED;
            }            
            else
            {
                mButtonState = BUTTON_STATE_NORMAL;

                // Unselected switches also land in this branch. Setting the unlock time makes
                // IsInteractable false, so OnDisable turns off the collider and shows the disabled
                // sprites until Update lifts the block. For example, a click at Time.time 10.2
                // blocks the button until 11.2.
                if (SpamProtection)
                {
                    mSpamProtectionUnlockTime = UnityEngine.Time.time + BUTTON_SPAM_PROTECTION_TIME;

                    OnDisable();
                }
            }
            UpdateVisualState();    
        }

        /// <summary>
        /// Press down or press up the button
        /// </summary>
        public void OnPress(bool isDown)
        {
            if (mButtonState == BUTTON_STATE_DISABLED)
                return;

            // Releasing always returns to normal, even for a selected switch, and a later hover,
            // click or refresh brings the selected look back.
            mButtonState = isDown ? BUTTON_STATE_PRESSED : BUTTON_STATE_NORMAL;
            UpdateVisualState();
        }

        /// <summary>
        /// Serves both as Unity's OnDisable message and as the internal refresh. It sets the
        /// collider to IsInteractable, picks disabled, selected (for a selected switch) or normal,
        /// and then redraws.
        /// </summary>
        void OnDisable()
        {
            if (mButtonCollider != null)
            {
                mButtonCollider.enabled = IsInteractable;
            }
            if (IsInteractable)
            {
                if (isSwitch && Selected)
                {
                    mButtonState = BUTTON_STATE_SELECTED;
                }
                else
                {
                    mButtonState = BUTTON_STATE_NORMAL;
                }
            }
            else
            {
                mButtonState = BUTTON_STATE_DISABLED;
            }
            
            UpdateVisualState();
        }

        void OnSelected(bool selectButt)
        {
            if (mButtonState == BUTTON_STATE_DISABLED)
                return;

            // Buttons that are not switches never show the selected state through selection and go
            // back to normal.
            mButtonState = isSwitch && selectButt ? BUTTON_STATE_SELECTED : BUTTON_STATE_NORMAL;
            UpdateVisualState();
        }        

        /// <summary>
        /// Sets the current state of the button.
        /// </summary>
        /// <param name="newState">The name of the new state to use</param>
        public void SetState(string newState)
        {
            // Make sure the state name is lower case for consistency
            newState = newState.ToLower();

            // The name was lowercased first so that lookups match the keys built in ProcessData. A
            // null name throws at that ToLower call.
            if (mCurrentState == newState)
            {
                // Nothing to do...
                return;
            }

            if (mStates.ContainsKey(newState))
            {
                mCurrentState = newState;
                UpdateVisualState();
            }
            else
            {
                // An unknown name asserts and keeps the previous set.
                DebugUtils.Assert(false, "Button ", gameObject.name, " is missing state : ", newState);
            }
        }

        /// <summary>
        /// Determines whether this instance has the requested state.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance has the requested state; otherwise, <c>false</c>.
        /// </returns>
        /// <param name="state">State to check</param>
        public bool HasState(string state)
        {
            // The name is looked up as given. Keys are stored in lowercase, so a mixed-case name
            // is not found here, unlike in SetState.
            return mStates.ContainsKey(state);
        }

        /// <summary>
        /// Gets the current state of the button.
        /// </summary>
        /// <returns>
        /// The current state.
        /// </returns>
        public string GetState()
        {
            return mCurrentState;
        }

        /// <summary>
        /// Updates the current visual state.
        /// </summary>
        private void UpdateVisualState()
        {
            // Drawing is skipped before ProcessData has finished, once OnDestroy has run, and
            // after the game has quit.
            if ((!mInitialised || mDisposing) || Game.GameHasQuit)
            {
                return;
            }

            DebugUtils.Assert(mStates != null, "MultiStateButton has not yet been initialised.  Name: ", name);
            DebugUtils.Assert(mStates.ContainsKey(mCurrentState),"Button ", gameObject.name, " is missing state : ", mCurrentState);

            MultiStateVisual[] visuals;
            // A missing or null entry for the interaction state falls back to the set's normal
            // sprites. For example, a set with no hover array draws its normal sprites while
            // hovered.
            if (!mStates[mCurrentState].TryGetValue(mButtonState, out visuals) || visuals == null)
            {
                // Fall back to normal state
                visuals = mStates[mCurrentState][BUTTON_STATE_NORMAL];
            }
            DebugUtils.Assert(visuals != null, "Visuals are null for button state: ", mButtonState);

            int numVisuals = visuals.Length;
            for (int iVisual = 0; iVisual < numVisuals; iVisual++)
            {
                // Make the object visible or not depending on the state value
                if(visuals[iVisual].SpriteObject == null || string.IsNullOrEmpty(visuals[iVisual].SpriteName))
                {
                    // An incomplete entry is logged with the button's hierarchy path and skipped,
                    // while the other sprites are still drawn.
                    log.Error("Missing Sprite Object On '", StringUtil.EmptyStringBuilder.AppendHierarchy(base.gameObject, '/').ToString(), "'.  SpriteName is '", visuals[iVisual].SpriteName, "'");
                    continue;
                }

                // The sprite name BLANK, in any letter case, hides that sprite for this state
                // instead of naming a sprite.
                if (visuals[iVisual].SpriteName.Equals("BLANK", StringComparison.OrdinalIgnoreCase))
                {
                    visuals[iVisual].SpriteObject.enabled = false;
                }
                else
                {
                    visuals[iVisual].SpriteObject.enabled = true;
                    visuals[iVisual].SpriteObject.spriteName=  visuals[iVisual].SpriteName;
                }
            }
        }

        /// <summary>
        /// Rewrites the sprite name of the first visual in the given set and interaction state that
        /// uses sprite. The element is written in place in the stored array, so the change lasts
        /// for later draws. Nothing is redrawn here. A missing set or state key throws from the
        /// dictionary lookup, and names are not lowercased.
        /// </summary>
        public void ChangeSpriteStates(string state, string buttonState, UISprite sprite, string newSprite)
        {
            MultiStateVisual[] visuals = mStates[state][buttonState];
            int numVisuals = visuals.Length;
            for (int iVisual = 0; iVisual < numVisuals; iVisual++)
            {
                if (visuals[iVisual].SpriteObject != sprite) continue;

                visuals[iVisual].SpriteName = newSprite;
                return;
            }
        }

        /// <summary>
        /// Redraws the current set and interaction state, for example after ChangeSpriteStates.
        /// </summary>
        public void Refresh()
        {
            UpdateVisualState();
        }

        //////////////////////////////////////////////////////////////
        // Structs.
        //

        /// <summary>
        /// Multi-state visual.
        /// </summary>
        [System.Serializable]
        public struct MultiStateVisual
        {
            /// <summary>
            /// Sprite source
            /// </summary>
            public string SpriteName;

            /// <summary>
            /// Sprite reference
            /// </summary>
            public UISprite SpriteObject;
        }

        /// <summary>
        /// State Object, containing an array of Multi-state visuals, one for each possible multi-state button state.
        /// </summary>
        [System.Serializable]
        public struct StateObject
        {
            /// <summary>
            /// Set name, lowercased when the lookup is built. A blank name triggers an assert.
            /// </summary>
            public string State;
            public MultiStateVisual[] Normal;
            /// <summary>
            /// An empty Hover, Down, Disabled or Selected array means the normal sprites are used
            /// for that interaction state.
            /// </summary>
            public MultiStateVisual[] Hover;
            public MultiStateVisual[] Down;
            public MultiStateVisual[] Disabled;
            public MultiStateVisual[] Selected;
        }
    }
}
