/*
 * Drives one fleet tab in the UI by binding a ProxyFleet to this GameObject's context path and
 * script IDs, then mapping the fleet's simple state string to one of the inspector-configured
 * FleetTabStyle children, which is shown and marked selected or not. Input actions arriving
 * through InputManager either raise FleetTabSelected or ask FleetManager to locate the fleet.
 * Opening plays the height tween first, and its finish callback then fades the content in with the
 * alpha tween; closing runs the reverse. Awake must run before Fleet is assigned, because the
 * style lookup uses the map built there. Dispose undoes the input registration and the fleet event
 * subscriptions.
 */
namespace Game.UIControllers.FleetTabs.Components
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using global::Game.Controllers.Fleet;
    using global::Game.Controllers.Managers;
    using UnityEngine;

    using global::Lib.Core.Utils;
    using global::Lib.Engine.Components;
    using global::Lib.Engine.Event;
    using global::Lib.Engine.Graphics;
    using global::Lib.Engine.Script;

    using global::Game.UIControllers.FleetTabs;
    using global::Game.Entity;

    public class FleetTabController : MonoBehaviour, IKeyboardEvent, IEvent
    {
        public TweenHeight TabOpenTween;
        public TweenAlpha TabOpenAlpha;
        public GameObject ContentContainer;
        public ContextFilledSpriteProgressComponent HealthBar;
        public GameObject JoinButton;

        /// <summary>
        /// Inspector-filled state/style pairs, copied into mStateSprites in Awake and then set to
        /// null, so they cannot be read after Awake.
        /// </summary>
        public StatePair[] StateList;

        public event Action<FleetTabController> FleetTabSelected;
        public event Action TweenFinished;

        /// <summary>
        /// Applied to the current style through Select on every ProcessColourState call, whether or
        /// not the state changed.
        /// </summary>
        private bool mIsSelected;
        private bool mIsOpen;
        /// <summary>
        /// Last state string processed, compared with the new one to decide whether the styles and
        /// health bar binding must be swapped.
        /// </summary>
        private string mOldState = string.Empty;
        private ProxyFleet mFleet;
        private ScriptIDComponent mJoinButtonScriptId;
        private ScriptIDComponent mScriptId;
        public enum TabStates
        {
            Empty, Repairing, Damaged, Normal, Battle, Unavailable, Docked, DamagedDocked
        }

        [Serializable]
        public class StatePair
        {
            public TabStates Key;
            public FleetTabStyle Style;
        }

        private Dictionary<TabStates, FleetTabStyle> mStateSprites;
        /// <summary>
        /// Maps the fleet's simple state strings to tab states, where "docking" and "docked" share
        /// the Docked style and any string not listed falls back to Normal.
        /// </summary>
        private static readonly Dictionary<string, TabStates> StateDictionary = new Dictionary<string, TabStates>() {
            { "empty", TabStates.Empty },
            { "unavailable", TabStates.Unavailable },
            { "repairing", TabStates.Repairing },
            { "docked", TabStates.Docked },
            { "docking", TabStates.Docked },
            { "destroyed", TabStates.Damaged },
            { "battle", TabStates.Battle },
            { "dockedanddestroyed", TabStates.DamagedDocked},
        };
        /// <summary>
        /// Collected in Awake, including inactive children, and refreshed when the fleet layout
        /// changes.
        /// </summary>
        private ContextAtlasAndSprite[] ShipIconArray;
        /// <summary>
        /// Style currently shown, null until the first state change is processed.
        /// </summary>
        private FleetTabStyle mCurrentFleetTabStyle;

        #region IEvent Members
        /// <summary>
        /// Returning true consumes the action: Select raises FleetTabSelected, and MetaBookmarkOpen
        /// locates the fleet by its base fleet id. Both are ignored when the FleetTabs view is
        /// absent or fleet selection is disabled.
        /// </summary>
        bool IEvent.OnInputChanged(int action)
        {
            if (IsSelectFleetTab(action))
            {
                OnFleetTabSelected();
                return true;
            }

            if (IsDoubleTabFleetTab(action))
            {
                Singleton<FleetManager>.Inst.LocateFleet(Fleet.BaseFleet.Id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The remaining IEvent members do nothing, and those with a bool result return false.
        /// </summary>
        void IEvent.OnNGUIPress(Collider collider)
        {
        }

        void IEvent.OnNGUIEnd()
        {
        }

        bool IEvent.OnResize()
        {
            return false;
        }

        bool IEvent.OnDelay()
        {
            return false;
        }

        bool IEvent.OnEnter()
        {
            return false;
        }

        bool IEvent.OnLeave()
        {
            return false;
        }

        void IEvent.OnLockedUpdate()
        {
        }

        bool IEvent.OnLockRemoved()
        {
            return false;
        }

        void IEvent.OnDown()
        {
        }

        void IEvent.OnMove()
        {
        }

        void IEvent.OnUp()
        {
        }
        #endregion

        /// <summary>
        /// Write-only, and it reapplies the style immediately so the highlight follows the new
        /// value.
        /// </summary>
        public bool Selected
        {
            set
            {
                mIsSelected = value;
                ProcessColourState();
            }
        }

        public bool IsOpen
        {
            get { return mIsOpen; }
        }

        public ProxyFleet Fleet
        {
            get { return mFleet; }
            // Sets the context path and refreshes the style first, then gives the tab and its join
            // button script IDs, then subscribes to the fleet's change events.
            set
            {
                mFleet = value;
                SetContext(mFleet.FullContextStr);

                // The first string is taken before ".join" is appended to the same builder, so a
                // fleet with id 7 gives "7" for the tab and "7.join" for the join button.
                StringBuilder buffer = StringUtil.EmptyStringBuilder.Append(mFleet.Id);

                string scriptIDStr = buffer.ToString();
                string joinScriptIDStr = buffer.Append(".join").ToString();

                ScriptID.ScriptID = scriptIDStr;
                JoinButtonScriptId.ScriptID = joinScriptIDStr;

                Fleet.OnContextMenuStateChange += OnFleetContextChange;
                Fleet.OnFleetLayoutChange += OnFleetLayoutChange;

                Fleet.OnRedirectBindsUpdated += HandleOnRedirectBindsUpdated;
            }
        }

        /// <summary>
        /// Gets the join button's ScriptIDComponent, adding one if none exists, and caches it after
        /// the first call.
        /// </summary>
        public ScriptIDComponent JoinButtonScriptId
        {
            get
            {
                if (mJoinButtonScriptId == null)
                {
                    mJoinButtonScriptId = JoinButton.GetComponent<ScriptIDComponent>();
                    if (mJoinButtonScriptId == null)
                    {
                        mJoinButtonScriptId = JoinButton.AddComponent<ScriptIDComponent>();
                    }
                }
                return mJoinButtonScriptId;
            }
        }

        /// <summary>
        /// Same get-or-add caching as JoinButtonScriptId, but for this GameObject.
        /// </summary>
        public ScriptIDComponent ScriptID
        {
            get
            {
                if (mScriptId == null)
                {
                    mScriptId = GetComponent<ScriptIDComponent>();
                    if (mScriptId == null)
                    {
                        mScriptId = gameObject.AddComponent<ScriptIDComponent>();
                    }
                }
                return mScriptId;
            }
        }

        private void HandleOnRedirectBindsUpdated()
        {
            // Rebinding the context picks up the fleet's updated redirect bindings.
            gameObject.ForceUpdateContext();
        }

        void Awake()
        {
            Singleton<InputManager>.Inst.RegisterNGUIForActions(this);

            // EventDelegate refers to the callbacks by method name, so renaming
            // OnTabHeightTweenFinished or OnTabAlphaTweenFinished breaks these hooks without a
            // compile error.
            TabOpenTween.onFinished.Add(new EventDelegate(this, "OnTabHeightTweenFinished"));
            TabOpenAlpha.onFinished.Add(new EventDelegate(this, "OnTabAlphaTweenFinished"));

            InitColourStates();
            // Passing true also finds icons under inactive objects, since the content container
            // can be hidden when this runs.
            ShipIconArray = ContentContainer.GetComponentsInChildren<ContextAtlasAndSprite>(true);
        }

        void Start()
        {
            // NASTY HACK!!!!!!!
            // only way i could find to force the animation "components" to set themselves up so it can play
            TabOpenTween.PlayForward();
            TabOpenTween.PlayReverse();
        }

        #region Cleanup
        void OnDestroy()
        {
            Dispose();
        }

        public void Dispose()
        {
            Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);

            // Clear removes every onFinished delegate on these tweens, not only the ones added in
            // Awake.
            TabOpenTween.onFinished.Clear();
            TabOpenAlpha.onFinished.Clear();
            if (Fleet != null)
            {
                Fleet.OnContextMenuStateChange -= OnFleetContextChange;
                Fleet.OnFleetLayoutChange -= OnFleetLayoutChange;
                Fleet.OnRedirectBindsUpdated -= HandleOnRedirectBindsUpdated;
            }
        }
        #endregion

        void InitColourStates()
        {
            mStateSprites = new Dictionary<TabStates, FleetTabStyle>();

            // If a state appears twice in StateList, the later style overwrites the earlier one.
            for (int i = 0; i < StateList.Length; i++)
            {
                mStateSprites[StateList[i].Key] = StateList[i].Style;
            }

            // help GC no refs for it
            StateList = null;
        }

        void SetContext(string contextStr)
        {
            // set up context pathing
            ContextPathComponent path = gameObject.GetComponent<ContextPathComponent>();
            path.Path = contextStr;

            ProcessColourState();
        }

        void OnFleetLayoutChange()
        {
            for (int i = 0; i < ShipIconArray.Length; i++)
            {
                ShipIconArray[i].RefreshContext();
            }
        }

        public void OnFleetContextChange()
        {
            ProcessColourState();
        }

        void ProcessColourState()
        {
            // Without a fleet nothing is shown or selected.
            TabStates currentState = TabStates.Normal;
            if (Fleet != null)
            {
                string state = Fleet.GetSimpleState();

                if (StateDictionary.ContainsKey(state)) 
                {
                    currentState = StateDictionary[state];
                } 
                else 
                {
                    currentState = TabStates.Normal;
                }

                // For example, going from "docking" to "docked" maps both to the same Docked
                // style, so the style is not hidden, only shown again.
                if (mOldState != state)
                {
                    // hide all other states for "auto history capture"
                    if (mCurrentFleetTabStyle != null && mStateSprites[currentState] != mCurrentFleetTabStyle)
                    {
                        mCurrentFleetTabStyle.Hide();
                    }
                    // set new state
                    mCurrentFleetTabStyle = mStateSprites[currentState];
                    mCurrentFleetTabStyle.Show();

                    // Moving into repairing binds the health bar to the repair yard's progress,
                    // and leaving repairing binds it back to the fleet's health.
                    if (state == "repairing")
                    {
                        // If it changed to repairing, set the repairing status.
                        HealthBar.SetValues("0", "[/instances.base.RepairYard.repairfleet.cur]", "1");
                        gameObject.ForceUpdateContext();
                    }
                    else if (mOldState == "repairing")
                    {
                        // If the state changed to another one and the old state was repairing, then simply bind health value to the health bar.
                        HealthBar.SetValues("0", "[health]", "1");
                        gameObject.ForceUpdateContext();
                    }
                }

                // select state
                mCurrentFleetTabStyle.Select(mIsSelected);

                mOldState = state;
            }
        }

        public void OnJoinCombatPress()
        {
            Singleton<FleetManager>.Inst.JoinCombat(Fleet);
        }

        public void OpenTab(bool value)
        {
            // Returning early on an unchanged value keeps repeated calls from restarting the
            // tweens.
            if(value == mIsOpen)
            {
                return;
            }
            
            mIsOpen = value;
            // Skip animations only on mobile due to there is no way to disable them via custom settings
            if(Singleton<Gfx>.Inst.QualitySettings.CurrentDevice != GfxQualitySettings.DeviceType.Mobile)
            {
                if (value)
                {
                    // Content stays hidden while the height animates in either direction; it is
                    // shown only after the height tween finishes opening.
                    NGUITools.SetActive(ContentContainer.gameObject, false);
                    TabOpenTween.PlayForward();
                }
                else
                {
                    NGUITools.SetActive(ContentContainer.gameObject, false);
                    TabOpenTween.PlayReverse();
                }
            }

            ProcessColourState();
        }

        /// <summary>
        /// Only an opening tab continues to the fade-in, which starts from the beginning so a
        /// partly played fade does not resume midway.
        /// </summary>
        void OnTabHeightTweenFinished()
        {
            if (mIsOpen)
            {
                NGUITools.SetActive(ContentContainer.gameObject, true);
                TabOpenAlpha.ResetToBeginning();
                TabOpenAlpha.PlayForward();
            }
        }

        /// <summary>
        /// If the tab was closed while fading in, the content is hidden here and the height tween
        /// is reversed to finish the close.
        /// </summary>
        void OnTabAlphaTweenFinished()
        {
            if (mIsOpen)
            {
                if (TweenFinished != null)
                {
                    TweenFinished();
                }
            }
            else
            {
                NGUITools.SetActive(ContentContainer.gameObject, false);
                TabOpenTween.PlayReverse();
            }
        }

        private bool IsSelectFleetTab(int action)
        {
            // Both predicates share the FleetTabs null check and the selection-disabled check, and
            // differ only in the action compared.
            return Singleton<RootView>.Inst.FleetTabs != null && !Singleton<RootView>.Inst.FleetTabs.FleetSelectionDisabled && action == (int)GameInputMap.ACTION_TYPE.Select;
        }

        private bool IsDoubleTabFleetTab(int action)
        {
            return Singleton<RootView>.Inst.FleetTabs != null && !Singleton<RootView>.Inst.FleetTabs.FleetSelectionDisabled && action == (int)GameInputMap.ACTION_TYPE.MetaBookmarkOpen;
        }

        private void OnFleetTabSelected()
        {
            if (FleetTabSelected != null)
            {
                FleetTabSelected(this);
            }
        }

        #region IKeyboardEvent Members
        /// <summary>
        /// Keyboard events are never consumed.
        /// </summary>
        public bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }
        #endregion
    }
}
