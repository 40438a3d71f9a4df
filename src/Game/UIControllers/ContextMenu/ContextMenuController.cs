/*
 * Runs a pooled context menu for the selected object, or for a point in space. Init builds the
 * button pools and slot map, then asks DescrManager for the menu descriptor. When it arrives,
 * OnDataLoaded compiles each button's disable conditions and registers their bind tokens.
 * SetController and SpawnCustomMenu both go through DisplayContextMenu. It looks up the descriptor
 * data for a tag and state, fills the info or process panel, and moves pooled buttons into
 * ContextButtonContainer at slot positions. Controller state events, module activity events and
 * bind updates feed SwitchStateTo, which diffs the displayed buttons against the new state.
 * ApplyFleetModifier re-runs the disable conditions against the selected fleet or module. Hide
 * detaches everything and returns buttons to their pools.
 */
using System;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Descriptor.UIMobile;
using Game.Entity;
using Game.Entity.Base;
using Game.Utils;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ContextMenu.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Game.UIControllers.ContextMenu
{
    /// <summary>
    /// A dialog whose content and buttons come from descriptor data keyed by a context menu tag and
    /// state. Init must run before any menu is shown, and the descriptor must be loaded before
    /// DisplayContextMenu or SwitchStateTo can read it.
    /// </summary>
    public class ContextMenuController : DialogController
    {
        #region MAIN

        //
        // MAIN 
        //

        #region CLASS ATTRIBUTES

        //
        // CLASS ATTRIBUTES
        //
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ContextMenuController));
        /// <summary>
        /// Pixels added to the x position of the instant button in ReplacePlaceholder. A
        /// placeholder at x = 100 puts the instant button at x = 148.
        /// </summary>
        private static int INSTANT_BUTTON_OFFSET = 48;
        /// <summary>
        /// Matches bracketed tokens, as short as possible, whose inner text has no apostrophe or
        /// digit. In "[fleet.cargo] &gt; 5" it matches "[fleet.cargo]". It does not match "[x1]",
        /// because digits are excluded. ProcessButtonStates uses it to collect the binds that
        /// disable conditions depend on.
        /// </summary>
        public static Regex BindExpression = new Regex(@"(\[[^'\d]+?\])");

        #endregion CLASS ATTRIBUTES


        #region PUBLIC MEMBER ATTRIBUTES

        //
        // PUBLIC MEMBER ATTRIBUTES
        //

        /// <summary>
        /// Root for the Context Menu.  Set iactive to show and hide context menu.
        /// NOTE: Must be active at boot time to populate context menu properly.
        /// </summary>
        public GameObject MenuRoot;

        /// <summary>
        /// Receives the concatenated bind tokens from ProcessButtonStates and raises OnBindUpdate.
        /// OnDataLoaded subscribes to that event once the descriptor is processed.
        /// </summary>
        public ContextBindDispatchComponent BindDispatchComponent;

        /// <summary>
        /// OnNewSelectedFleet sets this path to the selected fleet's full context string, or to an
        /// empty string when no fleet is selected.
        /// </summary>
        public ContextPathComponent FleetBindPath;

        /// <summary>
        /// Filled from part 0 of the descriptor's title details for the current tag.
        /// </summary>
        public ContextLabelComponent TitleLabel;

        /// <summary>
        /// Filled from part 1 of the title details. SetTitleAndLevel replaces it with "-" for a
        /// fleet in the "empty" state.
        /// </summary>
        public ContextLabelComponent LevelLabel;

        /// <summary>
        /// World-anchored object that LateUpdate repositions every frame. Init takes its first
        /// ContextLabelComponent and first UISprite child, inactive ones included, as the floating
        /// title and target sprite.
        /// </summary>
        public GameObject FloatingModuleLabel;

        /// <summary>
        /// Instantiated MaxContextButtons * 2 times into ContextButtonPool by Init.
        /// </summary>
        public GameObject ContextButtonPrefab;

        /// <summary>
        /// Instantiated once by Init, so the menu can show at most one instant button.
        /// </summary>
        public GameObject ContextInstantButtonPrefab;

        /// <summary>
        /// Instantiated once by Init, so the menu can show at most one alliance button.
        /// </summary>
        public GameObject ContextAllianceButtonPrefab;

        public ExpandableContextPanel InfoPanel;

        /// <summary>
        /// Parent of idle regular buttons. AddButton always takes its child 0, so the pool must
        /// still hold a child whenever a regular button is added.
        /// </summary>
        public GameObject ContextButtonPool;

        /// <summary>
        /// Holds the single instant button while it is not displayed.
        /// </summary>
        public GameObject InstantButtonPool;

        /// <summary>
        /// Holds the single alliance button while it is not displayed.
        /// </summary>
        public GameObject AllianceButtonPool;

        /// <summary>
        /// The regular pool is built with twice this count. The default of 4 gives 8 pooled
        /// buttons.
        /// </summary>
        public int MaxContextButtons = 4;

        /// <summary>
        /// Parent of the buttons currently shown. Button diffing, enable refresh, primary action
        /// lookup and key triggers all walk its children.
        /// </summary>
        public GameObject ContextButtonContainer;

        public ContextMenuInfoPanel PanelInfo;

        public ContextMenuProcessPanel PanelProcess;

        /// <summary>
        /// Paired by index with ButtonOrders to build mButtonSlots. Nothing is mapped when the two
        /// lists differ in length.
        /// </summary>
        public List<ContextButton> ButtonCollection;

        /// <summary>
        /// Slot index for the button at the same index in ButtonCollection. A slot indexes
        /// EmptyPool for position and the four-element array used by key triggers.
        /// </summary>
        public List<int> ButtonOrders;

        /// <summary>
        /// Placeholders whose local positions give each slot's button position. ClearContextMenu
        /// reactivates every one.
        /// </summary>
        public GameObject[] EmptyPool;

        /// <summary>
        /// Button types that count as the primary action for each context tag.
        /// PerformPrimaryInteraction walks the displayed buttons in container order. So for "VEGA",
        /// whichever of Attack or Collect comes first among the enabled displayed buttons is used.
        /// </summary>
        public static readonly Dictionary<string, ContextButton[]> DEFAULT_ACTIONS =
            new Dictionary<string, ContextButton[]>()
            {
                {"Asteroid", new[] { ContextButton.Move }},
                {"Artifact", new[] { ContextButton.Move }},
                {"Complex", new[] { ContextButton.Move }},
                {"Bookmark", new[] { ContextButton.Move }},
                {"Planet", new[] { ContextButton.Enter }},
                {"WarpGate", new[] { ContextButton.Enter }},
                {"PlayerBase", new[] { ContextButton.Recall }},
                {"EnemyBase", new[] { ContextButton.Attack }},
                {"PlayerFleet", new[] { ContextButton.Escort }},
                {"EnemyFleet", new[] { ContextButton.Attack }},
                {"VEGA", new[] { ContextButton.Attack, ContextButton.Collect }}
            };

        #endregion PUBLIC MEMBER ATTRIBUTES


        #region PRIVATE MEMBER ATTRIBUTES

        //
        // PRIVATE MEMBER ATTRIBUTES
        //

        const string ENEMY_BASE = "EnemyBase";

        /// <summary>
        /// Created on first use. Add appends even if the type is already listed, and Remove deletes
        /// one occurrence. A type ignored twice must therefore be un-ignored twice before its
        /// clicks work again.
        /// </summary>
        private List<ContextButton> mIgnoreButtons;

        /// <summary>
        /// First label under FloatingModuleLabel. It mirrors TitleLabel's text and starts inactive.
        /// </summary>
        private ContextLabelComponent FloatingTitleLabel;

        /// <summary>
        /// First sprite under FloatingModuleLabel. It is active only for a menu spawned by
        /// SpawnCustomMenu, which is how IsEmptySpaceMenu tells that menu apart.
        /// </summary>
        private UISprite FloatingSpriteTarget;

        /// <summary>
        /// Supplies the display label for each regular button type. Init initializes it.
        /// </summary>
        private ContextMenuButtonSetup mButtonNames;

        /// <summary>
        /// Button type to slot index. AddButton, ReplacePlaceholder and
        /// GetCurrentButtonsInSlotOrder index it directly, so every displayed type needs an entry.
        /// </summary>
        private Dictionary<ContextButton, int> mButtonSlots;

        /// <summary>
        /// Stays null until OnDataLoaded casts the loaded descriptor into it.
        /// </summary>
        private MobileContextMenuDescr mContextButtonDescr;
        /// <summary>
        /// For each button type, pairs of (reason text, condition). If any condition is true
        /// against the relevant context, ApplyFleetModifier disables the button and shows that
        /// reason.
        /// </summary>
        private Dictionary<ContextButton, KeyValuePair<string,Func<IContext,bool>>[]> mButtonUpdateStates;

        /// <summary>
        /// Point given to SpawnCustomMenu. LateUpdate anchors the floating label and sprite here
        /// when no controller or entity is selected.
        /// </summary>
        private Vector2 mTriggerLocation = Vector2.zero;

        /// <summary>
        /// The info and process panels keyed by ExtraInfo. Filled in Init and used for all label
        /// and image output.
        /// </summary>
        private Dictionary<ExtraInfo, ContextMenuPanel> mPanels;

        /// <summary>
        /// World entity behind the selected controller. It stays null for a ProxyFleet or an
        /// empty-space menu, and LateUpdate uses it to place the floating label.
        /// </summary>
        private ControlledEntity mCurrentEntity;

        /// <summary>
        /// Backing field. Code that must not trigger the setter's handler swap or entity refresh
        /// reads and writes it directly.
        /// </summary>
        private ObjectController mCurrentSelectedController;
        /// <summary>
        /// Setting this moves event subscriptions from the previous controller to the new one.
        /// Because OnDisposed is wired to Hide, disposing the selected controller closes the menu.
        /// </summary>
        private ObjectController CurrentSelectedController
        {
            get
            {
                return mCurrentSelectedController;
            }

            // Old handlers are removed before the field changes. Otherwise a replaced controller
            // would keep calling Hide and SwitchStateTo on this menu.
            set
            {
                // Clean event handlers from the prev selected controller first.
                if (mCurrentSelectedController != null)
                {
                    mCurrentSelectedController.OnDisposed -= Hide;
                    mCurrentSelectedController.OnContextMenuStateChange -= OnControlledEntityStateChanged;

                    if (mCurrentSelectedController is ModuleController)
                    {
                        (mCurrentSelectedController as ModuleController).OnActivityStateChange -= HandleOnActivityStateChange;
                    }
                }

                mCurrentSelectedController = value;
                
                if (mCurrentSelectedController != null)
                {
                    mCurrentSelectedController.OnDisposed += Hide;
                    mCurrentSelectedController.OnContextMenuStateChange += OnControlledEntityStateChanged;

                    if (mCurrentSelectedController is ModuleController)
                    {
                        (mCurrentSelectedController as ModuleController).OnActivityStateChange += HandleOnActivityStateChange;
                    }

                    // Resolves and subscribes to the entity for the new controller, replacing any
                    // previous entity.
                    RefreshControlledEntity();
                }
                else
                {
                    // With no controller there is no entity to track. Dropping it here makes
                    // LateUpdate fall back to mTriggerLocation.
                    if (mCurrentEntity != null)
                    {
                        mCurrentEntity.OnDisposed -= EntityDisposed;
                        mCurrentEntity = null;
                    }
                }
            }
        }

        /// <summary>
        /// State last displayed. SwitchStateTo compares against it to choose between a full button
        /// diff and a refresh of enable states only.
        /// </summary>
        private string mCurrentState;

        /// <summary>
        /// Single instant button reused between menus.
        /// </summary>
        private ContextMenuButton mInstantButton;

        /// <summary>
        /// Single alliance button reused between menus.
        /// </summary>
        private ContextMenuButton mAllianceButton;

        /// <summary>
        /// Asks InfoPanel to open when panels load. AddLabelText, a disabling condition in
        /// ApplyFleetModifier, or an added instant button sets it. ClearContextMenu and an enemy
        /// base tag reset it.
        /// </summary>
        private bool mForceOpen = false;
        /// <summary>
        /// Remembers whether the user left the info panel open after a toggle. ClearContextMenu
        /// does not reset it, so it carries over to the next menu, except for enemy bases.
        /// </summary>
        private bool mKeepOpen = false;

        /// <summary>
        /// Called for module controllers when their activity changes. The context under this object
        /// is refreshed before the state switch, so new bindings are in place when buttons are
        /// re-evaluated.
        /// </summary>
        private void HandleOnActivityStateChange(string obj)
        {
            gameObject.ForceUpdateContext();
            OnControlledEntityStateChanged();
        }

        /// <summary>
        /// Reference comparison against the backing field. A null argument is true when nothing is
        /// selected.
        /// </summary>
        public bool IsCurrentContextTarget(ObjectController controller)
        {
            return controller == mCurrentSelectedController;
        }

        public ObjectController CurrentContextTarget()
        {
            return CurrentSelectedController;
        }

        public Vector2 ContextMenuTargetPoint
        {
            get
            {
                return mTriggerLocation;
            }
        }

        /// <summary>
        /// True only between SpawnCustomMenu and the next ClearContextMenu, which deactivates the
        /// sprite.
        /// </summary>
        public bool IsEmptySpaceMenu()
        {
            return FloatingSpriteTarget.gameObject.activeSelf;
        }
        #endregion PRIVATE MEMBER ATTRIBUTES



        #region PUBLIC METHODS

        //
        // PUBLIC METHODS
        //

        public void Init()
        {
            // Enlarges the whole menu by 1.2 on mobile devices, leaving z at 1.
            if (Gfx.Inst.QualitySettings.CurrentDevice == GfxQualitySettings.DeviceType.Mobile)
            {
                transform.localScale = new Vector3(1.2f, 1.2f, 1f);
            }

            // GetComponentsInChildren with true includes inactive children, so the label is found
            // even while hidden. Index 0 requires at least one match.
            FloatingTitleLabel = FloatingModuleLabel.GetComponentsInChildren<ContextLabelComponent>(true)[0];
            NGUITools.SetActive(FloatingTitleLabel.gameObject, false);

            FloatingSpriteTarget = FloatingModuleLabel.GetComponentsInChildren<UISprite>(true)[0];
            
            // The button name source must be initialized before AddButton asks it for labels.
            mButtonNames = GetComponentsInChildren<ContextMenuButtonSetup>(true)[0];
            mButtonNames.Init();

            // Builds the slot map only when the two inspector lists match in length.
            if (ButtonOrders.Count == ButtonCollection.Count)
            {
                mButtonSlots = new Dictionary<ContextButton, int>();

                for (int i = 0; i < ButtonOrders.Count; ++i)
                {
                    mButtonSlots.Add(ButtonCollection[i], ButtonOrders[i]);
                }
            }

            // load the descriptor
            Singleton<DescrManager>.Inst.Load("uimobile/contextmenus/mobilecontextmenudescriptor.txt", Call<Descr>.Make(OnDataLoaded));

            // prepopulate context button pool
            for (int i = 0; i < MaxContextButtons * 2; i++)
            {
                // Each pooled button gets the same click handler, so every click goes through
                // TriggerContextMenuButton.
                var button = NGUITools.AddChild(ContextButtonPool, ContextButtonPrefab);
                var contextButton = button.GetComponent<ContextMenuButton>();

                UIEventListener.Get(contextButton.gameObject).onClick += OnButtonClick;
            }

            // The instant and alliance buttons live in their own pools. ClearContextMenu and
            // RemoveButton route them back there by button type.
            mInstantButton = NGUITools.AddChild(InstantButtonPool.gameObject, ContextInstantButtonPrefab).GetComponent<ContextMenuButton>();
            UIEventListener.Get(mInstantButton.gameObject).onClick += OnButtonClick;

            mAllianceButton = NGUITools.AddChild(AllianceButtonPool.gameObject, ContextAllianceButtonPrefab).GetComponent<ContextMenuButton>();
            UIEventListener.Get(mAllianceButton.gameObject).onClick += OnButtonClick;

            // Keeps FleetBindPath in step with fleet selection. OnDestroy removes this handler.
            FleetManager.Inst.OnFleetSelected += OnNewSelectedFleet;

            mPanels = new Dictionary<ExtraInfo, ContextMenuPanel>();
            PanelInfo.Init();
            // Panels are keyed by ExtraInfo so AddPanels can swap between info and process
            // content.
            mPanels[ExtraInfo.Info] = PanelInfo;
            PanelProcess.Init();
            mPanels[ExtraInfo.ProcessPanel] = PanelProcess;

            // Starts hidden, with no selection and all buttons in their pools.
            Hide();
        }

        /// <summary>
        /// Casts the loaded descriptor and builds the disable conditions. OnBindUpdate is
        /// subscribed last, after mButtonUpdateStates exists, because the bind handler reaches
        /// ApplyFleetModifier, which reads that map.
        /// </summary>
        private void OnDataLoaded(Descr descr)
        {
            mContextButtonDescr = descr as MobileContextMenuDescr;
            mContextButtonDescr.LoadConditionFunctions();
            ProcessButtonStates(mContextButtonDescr.GetButtonStates());
            BindDispatchComponent.OnBindUpdate += OnBindUpdate;
        }

        /// <summary>
        /// A null array returns at once, leaving mButtonUpdateStates as it was.
        /// </summary>
        private void ProcessButtonStates(MobileContextMenuDescr.ButtonStateStruct[] buttonStates)
        {
            if (buttonStates == null) return;
            var count = buttonStates.Length;
            // Each button type's disable entries become (reason, compiled condition) pairs.
            // Condition functions come from ExpressionManager.Lookup using the state expression
            // text.
            mButtonUpdateStates = new Dictionary<ContextButton, KeyValuePair<string, Func<IContext, bool>>[]>();
            var binds = new List<string>();

            for (int i = 0; i < count; ++i)
            {
                var bstate = buttonStates[i];
                var dcount = bstate.DisabledStates.Length;
                var ustates = new KeyValuePair<string,Func<IContext,bool>>[dcount];
                for (int j = 0; j < dcount; ++j)
                {
                    ustates[j] = new KeyValuePair<string,Func<IContext, bool>>(bstate.DisabledStates[j].Reason, ExpressionManager.Inst.Lookup(bstate.DisabledStates[j].State));
                    // Collects every distinct bind token across all expressions, in first-seen
                    // order. Expressions "[a.x]" and "[a.x] && [b.y]" yield "[a.x]" and "[b.y]".
                    var matches = BindExpression.Matches(bstate.DisabledStates[j].State);
                    foreach (Match match in matches)
                    {
                        if (!binds.Contains(match.Value))
                        {
                            binds.Add(match.Value);
                        }
                    }
                }
                // Enum.Parse here is case-sensitive. Two entries for the same button type make
                // Dictionary.Add throw.
                mButtonUpdateStates.Add((ContextButton)Enum.Parse(typeof(ContextButton), bstate.ButtonType), ustates);
            }
            var textBinds = StringUtil.EmptyStringBuilder;
            for (int i = 0; i < binds.Count; ++i)
            {
                textBinds.Append(binds[i]);
            }
            // Tokens are joined with no separator. The example above sends "[a.x][b.y]", so a
            // change to any of them raises OnBindUpdate.
            BindDispatchComponent.SetBindString(textBinds.ToString());
        }

        /// <summary>
        /// Detaches from the selected controller, entity, fleet manager and bind dispatcher so none
        /// of them call back into a destroyed menu.
        /// </summary>
        protected override void OnDestroy()
        {
            if (mCurrentSelectedController != null)
            {
                mCurrentSelectedController.OnDisposed -= Hide;
                mCurrentSelectedController.OnContextMenuStateChange -= OnControlledEntityStateChanged;
                mCurrentSelectedController = null;
            }

            if (mCurrentEntity != null)
            {
                mCurrentEntity.OnDisposed -= EntityDisposed;
                mCurrentEntity = null;
            }

            FleetManager.Inst.OnFleetSelected -= OnNewSelectedFleet;
            BindDispatchComponent.OnBindUpdate -= OnBindUpdate;
            base.OnDestroy();
        }

        public override void Show()
        {
            base.Show();
        }

        /// <summary>
        /// Clearing the selection first detaches its handlers. The view's selected entity is then
        /// cleared, and the buttons return to their pools.
        /// </summary>
        public override void Hide()
        {
            CurrentSelectedController = null;
            base.Hide();

            if (RootView.Inst.CurrentView != null)
            {
                RootView.Inst.CurrentView.SelectedEntity = null;
            }

            ClearContextMenu();
        }

        /// <summary>
        /// Repositions the floating label every frame. A fleet follows its meta position, a module
        /// follows its grid center, another entity follows its position, and an active empty-space
        /// menu stays at mTriggerLocation with its target sprite.
        /// </summary>
        void LateUpdate()
        {
            if (RootView.Inst.CurrentView == null) return;

            if (mCurrentSelectedController != null && mCurrentSelectedController is ProxyFleet)
            {
                FleetControllerLateUpdate();
            }
            else if (mCurrentEntity != null)
            {
                if (mCurrentEntity is Module)
                {
                    NGUIHelper.AttachToWorldPosition(FloatingModuleLabel, (mCurrentEntity as Module).ModuleCenterPointFromGridPosition());
                }
                else
                {
                    NGUIHelper.AttachToWorldPosition(FloatingModuleLabel, mCurrentEntity.Pos);
                }
            }
            else if(NGUITools.GetActive(this))
            {
                NGUIHelper.AttachToWorldPosition(FloatingModuleLabel, mTriggerLocation);
                NGUIHelper.AttachToWorldPosition(FloatingSpriteTarget.gameObject, mTriggerLocation);                
            }
        }

        /// <summary>
        /// The label follows the fleet only when a MetaView is showing and the fleet's MapId
        /// matches that view's map.
        /// </summary>
        private void FleetControllerLateUpdate()
        {
            if (RootView.Inst.CurrentView is MetaView)
            {
                var metaFleet = mCurrentSelectedController as ProxyFleet;

                if (metaFleet.MetaFleet != null &&
                    metaFleet.MetaFleet.MapId == (RootView.Inst.CurrentView as MetaView).MapId)
                {
                    ShowLabel(true);
                    NGUIHelper.AttachToWorldPosition(FloatingModuleLabel, metaFleet.MetaFleet.Pos);
                }
                else
                {
                    ShowLabel(false);
                }
            }
            else
            {
                ShowLabel(false);
            }
        }

        private void ShowLabel(bool value)
        {
        }

        /// <summary>
        /// Choosing the controller already selected closes the menu, so repeated selection toggles
        /// it.
        /// </summary>
        public void SetController(ObjectController controller)
        {
            if (CurrentSelectedController != controller)
            {
                CurrentSelectedController = controller;

                UpdateContextMenu();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Unsubscribes from any previous entity first. A ProxyFleet has no entity here. Any other
        /// controller is resolved through the current view, which must be non-null and must return
        /// a ControlledEntity.
        /// </summary>
        void RefreshControlledEntity()
        {
            if (mCurrentEntity != null)
            {
                mCurrentEntity.OnDisposed -= EntityDisposed;
                mCurrentEntity = null;
            }

            if (mCurrentSelectedController is ProxyFleet)
            {
                 // NOP
            }
            else
            {
                mCurrentEntity = RootView.Inst.CurrentView.GetEntityFromController(mCurrentSelectedController) as ControlledEntity;
                mCurrentEntity.OnDisposed += EntityDisposed;
            }
        }

        /// <summary>
        /// Forgets the entity when it is disposed, so LateUpdate stops following it.
        /// </summary>
        void EntityDisposed()
        {
            mCurrentEntity.OnDisposed -= EntityDisposed;
            mCurrentEntity = null;
        }

        /// <summary>
        /// Requires a selected controller, whose context string, tag and current state drive the
        /// display.
        /// </summary>
        public void UpdateContextMenu()
        {
            DisplayContextMenu(CurrentSelectedController.FullContextStr, CurrentSelectedController.GetContextMenuTag(), CurrentSelectedController.GetCurrentContextMenuState());
        }

        /// <summary>
        /// Clearing the controller first detaches it and drops the entity, so LateUpdate follows
        /// the given position. The target sprite is activated after DisplayContextMenu because the
        /// clear inside it deactivates the sprite.
        /// </summary>
        public void SpawnCustomMenu(string tag, string state, string contextString, Vector2 position)
        {
            CurrentSelectedController = null;

            mTriggerLocation = position;
            DisplayContextMenu(contextString, tag, state);
            FloatingSpriteTarget.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the previous buttons and panels, points MenuRoot at the target context, and sets
        /// the title. It then fills panels and buttons only if the descriptor has a state entry.
        /// Panels come before buttons, because each added button may write its disable reason into
        /// the info panel.
        /// </summary>
        void DisplayContextMenu(string contextString, string tag, string state)
        {
            ClearContextMenu();
            
            log.Info("Context Menu for ", tag, ":", state, ".  Target Context: ", contextString);

            MenuRoot.SetContext(contextString);

            mCurrentState = state;
            SetTitleAndLevel(tag);
            var stateData = mContextButtonDescr.GetDataForState(tag, mCurrentState);

            if (stateData.State != null)
            {
                // Add Info panels first
                AddPanels(stateData);

                // Add context buttons
                AddButtons(stateData.Buttons, stateData.DynamicButtons);
            }

            // Enemy bases never force or keep the info panel open.
            if (tag == ENEMY_BASE)
            {
                mKeepOpen = false;
                mForceOpen = false;
            }
            
            InfoPanel.OnPanelsLoaded(mForceOpen, mKeepOpen);
        }

        /// <summary>
        /// Get the list for strings to display in the enemy info popup
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public List<string> GetObjectData(ObjectController controller)
        {
            // Builds display strings for a controller without changing the menu. Each descriptor
            // Info value is processed against the controller's current context. An empty list
            // means the state has no Info.
            var stateData = 
                mContextButtonDescr.GetDataForState(
                    controller.GetContextMenuTag(),
                    controller.GetCurrentContextMenuState());

            var texts = new List<string>();
            
            if (stateData.Info != null)
            {
                for (int i = 0; i < stateData.Info.Length; i++)
                {
                    texts.Add(controller.CurrentContext.Process(stateData.Info[i].Value));
                }
            }

            return texts;
        }

        private void SetTitleAndLevel(string tag)
        {
            // The title details must have at least two parts: the title, and the level text.
            string[] titleParts = mContextButtonDescr.GetTitleDetails(tag);
            TitleLabel.SetText(titleParts[0]);
            FloatingTitleLabel.SetText(titleParts[0]);
            LevelLabel.SetText(titleParts[1]);

            // A fleet in the "empty" state shows "-" as its level, whatever the descriptor says.
            if (CurrentSelectedController is ProxyFleet &&
                CurrentSelectedController.GetCurrentContextMenuState() == "empty")
            {
                LevelLabel.SetText("-");
            }
        }

        public void AddLabelText(string text, bool isDynamic, string context, bool forceOpen)
        {
            // Add expression parser here Ideal format is something like [strings.flight_instructor_nextstep]

            // Should fall through to this because the BindSourceUGui.InitialBindings.UnityContext variable should never be null.
            if (string.IsNullOrEmpty(context))
            {
                // An empty context falls back to the selected controller's context string. In that
                // case a controller must be selected.
                context = CurrentSelectedController.FullContextStr;
            }

            mPanels[ExtraInfo.Info].SetLabel(text, isDynamic, context);

            // The panel is added only when not already visible, which avoids adding it twice.
            if (!InfoPanel.IsPanelVisible(mPanels[ExtraInfo.Info]))
            {
                InfoPanel.AddPanel(mPanels[ExtraInfo.Info]);
            }

            // Overwrites the flag, so a later call with false cancels an earlier forced open.
            mForceOpen = forceOpen;
        }
        
        public void SetButtonActionIgnored(ContextButton btn, bool ignored)
        {
            // Ignored types still display, but TriggerContextMenuButton returns false for them
            // before any action or script trigger.
            if (ignored)
            {
                if (mIgnoreButtons == null)
                {
                    mIgnoreButtons = new List<ContextButton>();
                }
                mIgnoreButtons.Add(btn);
            }
            else if (mIgnoreButtons != null)
            {
                mIgnoreButtons.Remove(btn);
            }
        }

        public void SwitchStateTo(string newState)
        {
            // On a state change, buttons are diffed instead of rebuilt. Displayed [Move, Attack,
            // Info] against required [Info, Recall] keeps Info, returns Move and Attack to the
            // pool, and adds Recall. Existing buttons get their enable state refreshed while being
            // listed.
            string tag = CurrentSelectedController.GetContextMenuTag();
            var stateData = mContextButtonDescr.GetDataForState(tag, newState);

            if (mCurrentState != newState)
            {
                List<ContextButton> required = new List<ContextButton>();
                foreach (string button in stateData.Buttons)
                {
                    // Parsing ignores case here, unlike ProcessButtonStates.
                    required.Add((ContextButton)Enum.Parse(typeof(ContextButton), button, true));
                }

                List<ContextButton> current = new List<ContextButton>();

                for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
                {
                    var child = ContextButtonContainer.transform.GetChild(i);
                    var contextButton = child.GetComponent<ContextMenuButton>();
                    ApplyFleetModifier(contextButton);
                    current.Add(contextButton.ButtonType);
                }

                // Remove the ones we already have from the required list
                for (int needed = required.Count - 1; needed >= 0; needed--)
                {
                    // Walking backwards lets RemoveAt run without skipping entries. current.Remove
                    // drops one match, so duplicate types pair up one to one.
                    if (current.Remove(required[needed]))
                    {
                        required.RemoveAt(needed);
                    }
                }

                // Loop over the removed and remove them from the context menu buttons
                for (int remove = 0; remove < current.Count; remove++)
                {
                    // Whatever remains in current is not needed by the new state.
                    RemoveButton(current[remove]);
                }

                // Add texts with delay
                PanelInfo.MarkRowsAsDirty();
                // Panels are refilled between marking rows dirty and cleaning them, so the refill
                // happens inside that pass.
                AddPanels(stateData);

                // Add new buts as needed
                for (int i = 0; i < required.Count; i++)
                {
                    // View becomes Join after the diff. A displayed Join therefore never matches a
                    // required View: it is removed and then added back as Join.
                    if (required[i] == ContextButton.View && IsPlayerCombat())
                    {
                        required[i] = ContextButton.Join;
                    }

                    // Dynamic states are found by the enum name, after any View to Join swap.
                    AddButton(required[i], GetButtonStates(required[i].ToString(), stateData.DynamicButtons));
                }

                // Stored only after buttons are updated, so the next call diffs against this
                // state.
                mCurrentState = newState;

                PanelInfo.CleanDirtyRows();
            }
            else
            {
                // Same state: buttons stay as they are, panels refill, and each button's
                // conditions are re-evaluated.
                PanelInfo.MarkRowsAsDirty();
                AddPanels(stateData);

                for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
                {
                    var child = ContextButtonContainer.transform.GetChild(i);
                    var contextButton = child.GetComponent<ContextMenuButton>();
                    ApplyFleetModifier(contextButton);
                }

                PanelInfo.CleanDirtyRows();
            }
            
            // Update the panel toggle state
            InfoPanel.OnPanelsLoaded(mForceOpen, mKeepOpen);
        }

        /// <summary>
        /// Raised by the selected controller. It shows the controller's current state.
        /// </summary>
        private void OnControlledEntityStateChanged()
        {
            SwitchStateTo(CurrentSelectedController.GetCurrentContextMenuState());
        }

        private void OnNewSelectedFleet(ProxyFleet pFleet)
        {
            if (pFleet != null)
            {
                // The path follows the fleet's context string, so bindings under FleetBindPath
                // track the selected fleet.
                FleetBindPath.Path = pFleet.FullContextStr;
            }
            else
            {
                FleetBindPath.Path = String.Empty;
            }
        }

        /// <summary>
        /// Does nothing without a selected fleet. A non-module selection is refreshed through
        /// SwitchStateTo, usually taking the same-state branch. Module selections update through
        /// HandleOnActivityStateChange instead. An empty-space menu only re-evaluates its buttons.
        /// </summary>
        private void OnBindUpdate(Context context)
        {
            if (FleetManager.Inst.CurrentSelectedFleet == null) return;
            if (CurrentSelectedController != null && !(CurrentSelectedController is ModuleController))
            {
                SwitchStateTo(CurrentSelectedController.GetCurrentContextMenuState());
            }
            else if (IsEmptySpaceMenu())
            {
                PanelInfo.MarkRowsAsDirty();
                for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
                {
                    var child = ContextButtonContainer.transform.GetChild(i);
                    var contextButton = child.GetComponent<ContextMenuButton>();
                    ApplyFleetModifier(contextButton);
                }

                PanelInfo.CleanDirtyRows();

                InfoPanel.OnPanelsLoaded(mForceOpen, mKeepOpen);
            }
        }

        public bool PerformPrimaryInteraction()
        {
            if (CurrentSelectedController != null)
            {
                // There is some trickery here.  Because we're referencing the primary action for vegas mining assignments,
                // we have to html the string from the descriptor, which makes it impossible to use with contains.
                // We need to "deformat" it and take the first "mode" as the default action set.
                string mode = CurrentSelectedController.GetContextMenuTag();
                // Every vega-related tag shares the "VEGA" default actions.
                if (mode == MetaFleetController.CONTEXT_PLANET_VEGA ||
                    mode == MetaFleetController.CONTEXT_SECTOR_VEGA ||
                    mode == MetaFleetController.CONTEXT_PROSPECTOR_VEGA ||
                    mode == MetaFleetController.CONTEXT_ELITE_PROSPECTOR_VEGA ||
                    mode == MetaFleetController.CONTEXT_ELITE_VEGA ||
                    mode == MetaFleetController.CONTEXT_VSEC_FLEET)
                {
                    mode = "VEGA";
                }

                // A tag with no entry logs an error and returns false.
                if (DEFAULT_ACTIONS.ContainsKey(mode))
                {
                    for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
                    {
                        var contextButton = ContextButtonContainer.transform.GetChild(i).GetComponent<ContextMenuButton>();
                        // Only an enabled button fires. The click goes to UIEventController
                        // directly, without the ignore check, hiding or script trigger of
                        // TriggerContextMenuButton.
                        if (FindDefaultAction(contextButton.ButtonType, DEFAULT_ACTIONS[mode]) && contextButton.IsEnabled)
                        {
                            UIEventController.onContextMenuClick(CurrentSelectedController, contextButton.ButtonType);
                            return true;
                        }
                    }
                }
                else
                {
                    log.Error("No Primary Function for ", mode);
                }
            }

            return false;
        }

        /// <summary>
        /// Linear membership test over the tag's default buttons.
        /// </summary>
        private bool FindDefaultAction(ContextButton buttonType, ContextButton[] buttons)
        {
            for (int i = 0; i < buttons.Length; ++i)
            {
                if (buttons[i] == buttonType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies only to button types with disable conditions. Other types keep their current
        /// enabled state.
        /// </summary>
        private void ApplyFleetModifier(ContextMenuButton button)
        {
            if (mButtonUpdateStates.ContainsKey(button.ButtonType))
            {
                // Non-module selections are judged against the selected fleet, so with no fleet
                // selected the button is disabled.
                if (!(mCurrentSelectedController is ModuleController) && FleetManager.Inst.CurrentSelectedFleet == null)
                {
                    button.EnableButton(false);
                    return;
                }
                ObjectController controller;
                // Modules evaluate conditions against their own context, and everything else
                // against the selected fleet.
                if (mCurrentSelectedController is ModuleController)
                    controller = mCurrentSelectedController;
                else
                    controller = FleetManager.Inst.CurrentSelectedFleet;

                // The first true condition wins. Its reason goes to the info panel, bound to "/"
                // plus the controller's context string, and the panel is forced open.
                foreach (var updateState in mButtonUpdateStates[button.ButtonType])
                {
                    if (updateState.Value(controller.CurrentContext))
                    {
                        button.EnableButton(false);
                        mPanels[ExtraInfo.Info].SetLabel(updateState.Key, true, "/" + controller.FullContextStr);
                        if (!InfoPanel.IsPanelVisible(mPanels[ExtraInfo.Info]))
                        {
                            InfoPanel.AddPanel(mPanels[ExtraInfo.Info]);
                        }
                        mForceOpen = true;
                        return;
                    }
                }
                // Reached only when every condition is false.
                button.EnableButton(true);
            }
        }

        /// <summary>
        /// Gets all children of ContextButtonPrefab and puts them back into the pool.
        /// </summary>
        public void ClearContextMenu()
        {
            // Always takes child 0, because reparenting removes it from the container. The loop
            // ends once the container is empty.
            while (ContextButtonContainer.transform.childCount > 0)
            {
                var child = ContextButtonContainer.transform.GetChild(0);

                NGUITools.SetActive(child.gameObject, false);

                var btnType = child.GetComponent<ContextMenuButton>().ButtonType;

                // Enabled state and update states are reset before pooling, so a reused button
                // does not keep the previous menu's state.
                child.GetComponent<ContextMenuButton>().EnableButton(true);
                child.GetComponent<ContextMenuButton>().SetUpdateStates(null);
                // Each button goes back to the pool matching its type, so the instant and alliance
                // instances can be found again.
                if (btnType == ContextButton.Instant)
                {
                    child.ReparentAndUpdateContext(InstantButtonPool);
                }
                else if (btnType == ContextButton.Alliance)
                {
                    child.ReparentAndUpdateContext(AllianceButtonPool);
                }
                else
                {
                    child.ReparentAndUpdateContext(ContextButtonPool);
                }
            }

            // Every slot placeholder is shown again while the menu is empty.
            for (int i = 0; i < EmptyPool.Length; i++)
            {
                NGUITools.SetActive(EmptyPool[i], true);
            }

            // Go back to blank root so we're ready to fill in the data next time we show this menu.
            MenuRoot.SetContext(String.Empty);

            FloatingSpriteTarget.gameObject.SetActive(false);

            // Reset to info panel as active panel
            InfoPanel.ClearVisibleObjects();
            // mKeepOpen is left as is, so a user-opened info panel stays preferred next time.
            mForceOpen = false;
        }

        private void AddPanels(MobileContextMenuDescr.ModuleStateStruct data)
        {
            // Process data takes precedence over Info. Text entries are numbered by b, counting
            // only text. For [image, text, text], the two texts go to rows 0 and 1.
            if (data.Process != null)
            {
                var b = 0;
                for (int i = 0; i < data.Process.Length; i++)
                {
                    if (data.Process[i].Type == "text")
                    {
                        mPanels[ExtraInfo.ProcessPanel].SetLabel(b, data.Process[i].Value, data.Process[i].Dynamic, data.Process[i].Context);
                        ++b;
                    }
                    else
                    {
                        (mPanels[ExtraInfo.ProcessPanel] as ContextMenuProcessPanel).SetImage(data.Process[i].Atlas, data.Process[i].Value);
                    }
                }

                // Set process active panel
                InfoPanel.RemovePanel(mPanels[ExtraInfo.Info]);
                // The process panel replaces the info panel as the visible panel.
                InfoPanel.AddPanel(mPanels[ExtraInfo.ProcessPanel]);
            }
            else if (data.Info != null)
            {
                MobileContextMenuDescr.InfoStruct[] info = data.Info;

                // NOTE: This method of using lightclear is suspect.  It does work, but
                // is not the default way to enable/disable panels, only to clear them before repopulating.
                // We should redev this to add/remove objects instead of disable and reenable them, but
                // the lightclear is an optimization performance boost
                mPanels[ExtraInfo.Info].LightClear();

                for (int i = 0; i < info.Length; i++)
                {
                    mPanels[ExtraInfo.Info].SetLabel(info[i].Value, info[i].Dynamic, info[i].Context);
                }

                // Set info active panel
                InfoPanel.RemovePanel(mPanels[ExtraInfo.ProcessPanel]);
                // The info panel replaces the process panel as the visible panel.
                InfoPanel.AddPanel(mPanels[ExtraInfo.Info]);
            }
        }

        /// <summary>
        /// Unlike AddLabelText, this adds the panel without first checking whether it is visible.
        /// </summary>
        private void AddInfo(string label, bool isDynamic, string context)
        {
            mPanels[ExtraInfo.Info].SetLabel(label, isDynamic, context);
            InfoPanel.AddPanel(mPanels[ExtraInfo.Info]);
        }

        public void AddButtons(string[] PendingButtons, MobileContextMenuDescr.DynamicButton[] buttons)
        {
            // A state with no button names adds nothing.
            if (PendingButtons == null)
            {
                return;
            }

            for (int i = 0, count = PendingButtons.Length; i < count; ++i)
            {
                // Parsing ignores case. A name that matches no ContextButton makes Enum.Parse
                // throw.
                ContextButton buttonType = (ContextButton)Enum.Parse(typeof(ContextButton), PendingButtons[i], true);

                if (buttonType == ContextButton.View && IsPlayerCombat())
                {
                    buttonType = ContextButton.Join;
                }

                // Dynamic states are looked up by the raw descriptor string, not the possibly
                // swapped type.
                AddButton(buttonType, GetButtonStates(PendingButtons[i], buttons));
            }
        }

        private bool IsPlayerCombat()
        {
            // NOTE: there is some trickery here to make the view button either watch obersve or join combat
            // CurrentController was set during ContextMenu.Button.Invoke earlier in the chain.
            if (CurrentSelectedController != null)
            {
                // Only fleets and planet bases can be in a player battle. Either case needs
                // RootView's current controller to be a MetaController.
                if (CurrentSelectedController is MetaFleetController)
                {
                    MetaObjectController result = (RootView.Inst.CurrentController as MetaController).GetFirstPlayerBattleObject(CurrentSelectedController as MetaFleetController);

                    if (result != null)
                    {
                        return true;
                    }
                }
                else if (CurrentSelectedController is PlanetBaseController)
                {
                    MetaObjectController result = (RootView.Inst.CurrentController as MetaController).GetFirstPlayerBattleObject(CurrentSelectedController as PlanetBaseController);

                    if (result != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private MobileContextMenuDescr.UpdateStates[] GetButtonStates(string buttonType, MobileContextMenuDescr.DynamicButton[] buttons)
        {
            // Returns the update states of the first dynamic button whose Type equals buttonType
            // exactly. This match is case-sensitive. It returns null when nothing matches or the
            // array is null.
            if (buttons == null)
            {
                return null;
            }

            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].Type == buttonType)
                {
                    return buttons[i].UpdateStates;
                }
            }

            return null;
        }

        public void AddButton(ContextButton buttonType, MobileContextMenuDescr.UpdateStates[] states)
        {
            // The instant and alliance types use their single dedicated instances, not the shared
            // pool.
            if (buttonType == ContextButton.Instant)
            {
                AddInstantButton(states);
            }
            else if (buttonType == ContextButton.Alliance)
            {
                // The alliance button is added only when the alliances feature is enabled.
                // Otherwise nothing is added.
                if (RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.GameFeatures.IsEnabled("alliances"))
                    AddAllianceButton();
            }
            else
            {
                // Takes the first idle pooled button and moves it into the container with its
                // context updated.
                var button = ContextButtonPool.transform.GetChild(0).gameObject;

                button.ReparentAndUpdateContext(ContextButtonContainer);

                ContextMenuButton contextMenuButton = button.GetComponent<ContextMenuButton>();
                NGUITools.SetActive(contextMenuButton.gameObject, true);

                // The object is named after its slot number. mButtonSlots must contain the type,
                // or the indexer throws.
                contextMenuButton.name = mButtonSlots[buttonType].ToString();

                contextMenuButton.ButtonType = buttonType;
                // The button's visual state is keyed by the enum name.
                contextMenuButton.GetComponent<MultiStateButton>().SetState(buttonType.ToString());
                contextMenuButton.Label = mButtonNames.GetButtonName(buttonType);

                ReplacePlaceholder(contextMenuButton, mButtonSlots[buttonType]);
                // Update states are set before ApplyFleetModifier runs below.
                contextMenuButton.SetUpdateStates(states);

                bool hasBreadcrumbs = false;

                // Check to see if we need to show a notification breadcrumb on this button.
                if (CurrentSelectedController != null && RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.ScriptTriggerSystem != null)
                {
                    ScriptTriggerController scriptTriggerController = RootView.Inst.BaseControl.ScriptTriggerSystem;
                    // A non-empty breadcrumb script for this controller and button name turns the
                    // breadcrumb on.
                    string bcScript = scriptTriggerController.GetContextMenuBreadcrumbScriptCode(CurrentSelectedController, buttonType.ToString());
                    hasBreadcrumbs = !string.IsNullOrEmpty(bcScript);
                }

                contextMenuButton.EnableBreadcrumb(hasBreadcrumbs);

                // Runs last, so the disable conditions see the button fully configured.
                ApplyFleetModifier(contextMenuButton);
            }
        }

        /// <summary>
        /// Reuses the single instant button. Its label is a fixed bind token. It forces the info
        /// panel open.
        /// </summary>
        private void AddInstantButton(MobileContextMenuDescr.UpdateStates[] states)
        {
            NGUITools.SetActive(mInstantButton.gameObject, true);

            mInstantButton.ReparentAndUpdateContext(ContextButtonContainer);
            mInstantButton.Label = "[/s.common_unity_button_instant]";
            mInstantButton.ButtonType = ContextButton.Instant;

            ReplacePlaceholder(mInstantButton, mButtonSlots[ContextButton.Instant]);

            mInstantButton.SetUpdateStates(states);
            mForceOpen = true;
        }
        /// <summary>
        /// Reuses the single alliance button.
        /// </summary>
        private void AddAllianceButton()
        {
            NGUITools.SetActive(mAllianceButton.gameObject, true);

            mAllianceButton.ReparentAndUpdateContext(ContextButtonContainer);
            mAllianceButton.ButtonType = ContextButton.Alliance;

            var allButton = mAllianceButton.GetComponent<ContextMenuAllianceButton>();
            if (allButton != null)
            {
                // Without a MetaObjectController selection, the button state uses the invalid
                // alliance id and player "0".
                string allianceId = BaseAllianceController.INVALID_ALLIANCE_ID;
                string playerId = "0";
                var metaObject = CurrentSelectedController as MetaObjectController;
                if (metaObject != null)
                {
                    allianceId = metaObject.AllianceId;
                    playerId = metaObject.PlayerId;
                }

                allButton.UpdateState(playerId, allianceId);
            }

            ReplacePlaceholder(mAllianceButton, mButtonSlots[ContextButton.Alliance]);
        }

        /// <summary>
        /// Returns only the first displayed button of this type to its pool. A type that is not
        /// displayed leaves the container unchanged.
        /// </summary>
        private void RemoveButton(ContextButton buttonType)
        {
            for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
            {
                var contextButton = ContextButtonContainer.transform.GetChild(i)
                    .GetComponent<ContextMenuButton>();

                if (contextButton.ButtonType == buttonType)
                {
                    NGUITools.SetActive(contextButton.gameObject, false);

                    if (contextButton.ButtonType == ContextButton.Instant)
                    {
                        contextButton.ReparentAndUpdateContext(InstantButtonPool);
                    }
                    else if (contextButton.ButtonType == ContextButton.Alliance)
                    {
                        contextButton.ReparentAndUpdateContext(AllianceButtonPool);
                    }
                    else
                    {
                        contextButton.ReparentAndUpdateContext(ContextButtonPool);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Moves the button to the placeholder position for its slot. The instant button is then
        /// shifted right by INSTANT_BUTTON_OFFSET.
        /// </summary>
        private void ReplacePlaceholder(ContextMenuButton button, int pos)
        {
            button.transform.localPosition = EmptyPool[pos].transform.localPosition;

            if (button.ButtonType == ContextButton.Instant)
            {
                button.transform.localPosition = new Vector3(
                    button.transform.localPosition.x + INSTANT_BUTTON_OFFSET,
                    button.transform.localPosition.y,
                    button.transform.localPosition.z
                    );
            }
        }

        /// <summary>
        /// Fixed at four entries, so slot values must be 0 to 3. If two displayed buttons share a
        /// slot, the later child wins.
        /// </summary>
        private ContextMenuButton[] GetCurrentButtonsInSlotOrder()
        {
            ContextMenuButton[] current = new ContextMenuButton[4];

            for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
            {
                var child = ContextButtonContainer.transform.GetChild(i);
                var contextButton = child.GetComponent<ContextMenuButton>();
                current[mButtonSlots[contextButton.ButtonType]] = contextButton;
            }

            return current;
        }

        public void HideAlliances()
        {
            RemoveButton(ContextButton.Alliance);
        }
        /// <summary>
        /// Maps the primary, secondary, tertiary and alternate inputs to slots 0 to 3. It returns
        /// false when the menu object is inactive, the slot is empty, the action is not one of
        /// these, or the trigger itself returns false.
        /// </summary>
        public bool TriggerContextMenuFromKey(int action)
        {
            if (gameObject.activeSelf)
            {
                ContextMenuButton[] current = GetCurrentButtonsInSlotOrder();

                if (action == (int)InputActionMap.PrimaryContextMenuButton)
                {
                    if (current[0] != null)
                        return TriggerContextMenuButton(current[0]);
                }
                else if (action == (int)InputActionMap.SecondaryContextMenuButton)
                {
                    if (current[1] != null)
                        return TriggerContextMenuButton(current[1]);
                }
                else if (action == (int)InputActionMap.TertiaryContextMenuButton)
                {
                    if (current[2] != null)
                        return TriggerContextMenuButton(current[2]);
                }
                else if (action == (int)InputActionMap.AlternateContextMenuButton)
                {
                    if (current[3] != null)
                        return TriggerContextMenuButton(current[3]);
                }
            }

            return false;
        }

        private void OnButtonClick(GameObject go)
        {
            // Pool buttons, the instant button and the alliance button all route clicks here.
            TriggerContextMenuButton(go.GetComponent<ContextMenuButton>());
        }

        /// <summary>
        /// Refills the panels for the state already shown, then re-evaluates buttons. That order
        /// means disable reasons are written after the panels are refilled. Finally it toggles the
        /// info panel and remembers whether it ended up open.
        /// </summary>
        public void OnScanResult()
        {
            string tag = CurrentSelectedController.GetContextMenuTag();
            var stateData = mContextButtonDescr.GetDataForState(tag, mCurrentState);

            // Add panels for the meta controller type.
            AddPanels(stateData);

            // Update Button state AFTER adding panels
            for (int i = 0; i < ContextButtonContainer.transform.childCount; i++)
            {
                var child = ContextButtonContainer.transform.GetChild(i);
                var contextButton = child.GetComponent<ContextMenuButton>();
                ApplyFleetModifier(contextButton);
            }

            InfoPanel.Toggle();
            mKeepOpen = InfoPanel.IsOpen;
        }

        private void SendScriptSystemTrigger(ContextMenuButton button, ObjectController controller)
        {
            // Skipped when there is no base control or script trigger system.
            if (RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.ScriptTriggerSystem != null)
            {
                RootView.Inst.BaseControl.ScriptTriggerSystem.OnContextMenuClick(controller, button.ButtonType);
            }
        }

        /// <summary>
        /// Ignored types return false at once. Info toggles the info panel, except for enemy bases,
        /// where it sends the click. Other enabled buttons send the click, and hide the menu unless
        /// the button is Repair, Instant or Cancel. Every path that is not ignored fires the script
        /// trigger, but only an enabled button other than Info returns true.
        /// </summary>
        private bool TriggerContextMenuButton(ContextMenuButton button)
        {
            if (mIgnoreButtons != null && mIgnoreButtons.Contains(button.ButtonType)) return false;
            
            RootView.Inst.LogUIElementClickAnalyticsEvent(button.gameObject);

            // Captured before Hide can clear the selection. The script trigger still receives the
            // controller that was clicked.
            ObjectController controller = CurrentSelectedController;

            if (button.ButtonType == ContextButton.Info)
            {
                // Hack for the enemy bases UI
                if(CurrentSelectedController != null  && CurrentSelectedController.GetContextMenuTag() == ENEMY_BASE)
                {
                    UIEventController.onContextMenuClick(CurrentSelectedController, button.ButtonType);
                }
                else
                {
                    InfoPanel.Toggle();
                    mKeepOpen = InfoPanel.IsOpen;
                }
            }
            else if (button.IsEnabled)
            {
                UIEventController.onContextMenuClick(CurrentSelectedController, button.ButtonType);

                // Auto close context menu on cancel button to cover gap between close and actually opening windows
                if (button.ButtonType != ContextButton.Repair && button.ButtonType != ContextButton.Instant && button.ButtonType != ContextButton.Cancel)
                {
                    Hide();
                }

                SendScriptSystemTrigger(button, controller);
                return true;
            }
            
            SendScriptSystemTrigger(button, controller);
            return false;
        }

        /// <summary>
        /// Force a context menu refresh.  Used when a button context has updated.
        /// </summary>
        public void Refresh()
        {
            // Re-applies the context under MenuRoot so bound button content reflects updated data.
            MenuRoot.ForceUpdateContext();
        }

        #endregion PUBLIC METHODS

        #endregion MAIN


        /// <summary>
        /// Keys of mPanels, one per panel.
        /// </summary>
        public enum ExtraInfo
        {
            Info,
            ProcessPanel
        }

        /// <summary>
        /// Names are parsed from descriptor strings and their ToString values key button visuals,
        /// dynamic states and breadcrumb lookup. Renaming a member breaks those matches.
        /// </summary>
        public enum ContextButton
        {
            Info,
            Research,
            Construct,
            Build,
            Manage,
            Instant,
            Cancel,
            Manage_Fleet,
            Repair,
            Repair_All,
            Bank_All,
            Dispose,
            Move,
            Attack,
            Escort,
            Disband_Escort,
            Leave_Planet,
            Guard,
            Recall,
            Enter,
            View_Blueprints,
            Repair_Fleet,
            Launch,
            Manage_Docked_Fleet,
            View,
            Collect,
            Upgrade,
            View_Planet,
            View_Sector,
            Dispose_Bookmark,
            Add_Bookmark,
            Alliance,
            Join,
			Warp
        }
    }
}
