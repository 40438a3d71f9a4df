/*
 * Runs the main game HUD: navigation buttons that scroll within or switch between base, planet and
 * sector views, a sliding resources/stats panel, and a sliding bookmark panel that lists either
 * bookmarks or recent battle entries and lets the player drag a new bookmark onto the map. Click
 * and press handlers only set flags, timers and stored pointer positions. Update then advances the
 * two 0.15-second slide tweens, turns pointer movement after a tab press into a toggle, and moves
 * the drag icon. Init must run first: it caches the resource anchor and subscribes to the base
 * controller for the player-info object, whose protection value picks the base button's sprite
 * state together with the current view.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Meta.MetaUI;
using Game.UIControllers.Bookmarks;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.StoreDialog;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers
{
    public class BaseHUD : DialogController
    {
        /// <summary>
        /// Both slide tweens last this many seconds, measured with Time.deltaTime in Update.
        /// </summary>
        private const float RES_PANEL_TOGGLE_TIME = 0.15f;
        /// <summary>
        /// Vertical relativeOffset of the resource anchor when the panel is closed; 0 is the open
        /// position.
        /// </summary>
        private const float RES_PANEL_RELATIVE_OFFSET = 0.0575f;
        /// <summary>
        /// Values stored in mSelectedResourceTab and mResConDownTab; UpdateResTab shows the panel
        /// that matches.
        /// </summary>
        private const int SELECTED_TAB_RESOURCES = 0;
        private const int SELECTED_TAB_VITALSTATS = 1;

        /// <summary>
        /// Objects deactivated by setCombatView(true) and reactivated by setCombatView(false); the
        /// planet and sector arrays below are handled the same way by their own setters.
        /// </summary>
        public GameObject[] HideForCombatView;

        public GameObject[] HideForPlanetView;

        public GameObject[] HideForSectorView;

        [SerializeField]
        private float ScrollToObjectTime = 0.15f;

        public GameObject mResourceContainer;

        public MultiStateButton BaseButton;

        public MultiStateButton PlanetButton;

        public MultiStateButton SectorButton;

        public MultiStateButton FullScreenToggleButton;

        public GameObject mResPanel;

        public GameObject mStatsPanel;

        public UILabel BuildMarkLabel;

        /// <summary>
        /// Seconds elapsed in the running resource-panel tween; reset to 0 whenever a tween starts.
        /// </summary>
        private float mResPanelCurrentTime;
        /// <summary>
        /// True between a tab press and its release or first triggered toggle; while set, Update
        /// compares the pointer's y with mResTabDownY.
        /// </summary>
        private bool mWatchResConSlide;

        private float mResTabDownY;
        private int mSelectedResourceTab;

        /// <summary>
        /// Reflects the state before a running tween and is flipped only when the tween finishes,
        /// so Update reads it to pick the slide direction.
        /// </summary>
        private bool mResPanelOpen = true;
        /// <summary>
        /// Found by name in InitGameObjects; its relativeOffset.y is what the resource tween
        /// animates, so Update needs it to be set.
        /// </summary>
        private UIAnchor mResAnchor;
        private bool mTweeningResPanel;

        /// <summary>
        /// Tab that was pressed when a pull started; it is selected before the pull toggles the
        /// panel.
        /// </summary>
        private int mResConDownTab;

        public MultiStateButton mTabResCloseButton;

        public MultiStateButton mTabStatCloseButton;

        private const float BOOKMARK_PANEL_TOGGLE_TIME = 0.15f;
        private const float BOOKMARK_PANEL_RELATIVE_OFFSET = -0.292f;
        /// <summary>
        /// Local x of the bookmark animation container when the panel is open; 0 is the closed
        /// position.
        /// </summary>
        private const float BOOKMARK_PANEL_ABSOLUTE_OFFSET = -320f;

        private const string BOOKMARK_MODE_BOOKMARKS = "BM";

        private const string BOOKMARK_MODE_RECENT_ATTACKERS = "RA";

        private const string BOOKMARK_MODE_UPDATE_RECENT_ATTACKERS = "URA";

        /// <summary>
        /// Screen-pixel lift added to the pointer's y so the drag icon sits just above the pointer.
        /// </summary>
        private const float BOOKMARK_ITEM_OFFSET = 10.0f;

        public GameObject mBookmarkContainer;

        public GameObject mBMAnimationContainer;

        /// <summary>
        /// Like mResPanelOpen, this holds the pre-tween state until the bookmark tween finishes.
        /// </summary>
        private bool mBookmarkPanelOpen;
        private float mBookmarkPanelCurrentTime;
        private bool mTweeningBookmarkPanel;
        private bool mWatchBookmarkConSlide;

        private float mBookmarkTabDownX;

        public GameObject mDragBookmarkButton;

        private bool mBookmarkIsInDragMode;

        public GameObject mBMDragSource;

        /// <summary>
        /// Either "BM" (bookmarks) or "RA" (recent battle entries); each list-building method
        /// returns at once unless its own mode is current, so the mode must be set before calling
        /// it.
        /// </summary>
        private string mBookmarkMode = BOOKMARK_MODE_BOOKMARKS;

        private BookmarkItemController mBookmarkItemController;

        /// <summary>
        /// View whose navigation button is highlighted; OnViewSwitch updates it and
        /// UpdatePlayerProtection reads it.
        /// </summary>
        private RootView.ViewType mCurrentView;

        private bool mHasProtection = false;

        /// <summary>
        /// Set by SetBaseView; ShowBookmarks hides the drag source while it is true.
        /// </summary>
        private bool mIsBaseMode = true;

        public UISprite mBookmarkLegalMarker;

        public UISprite mBookmarkFoundMarker;

        public MultiStateButton mRecentAttackerBtn;

        public MultiStateButton mBookmarkBtn;

        public bool InCombatMode { get { return this.mInCombatMode; } }

        public bool BookmarkPanelOpen { get { return this.mBookmarkPanelOpen; } }

        private bool mInCombatMode;

        private BasePlayerInfoController mPlayerInfoController;

        private SoundInitParams mSoundInitParams_BookmarksOpen;

        /// <summary>
        /// Call once before the HUD is used. InitGameObjects runs first so the anchor is cached and
        /// the resources tab is selected before anything can start a tween.
        /// </summary>
        public void Init()
        {
            InitGameObjects();

            this.mResPanelOpen = true;
            
            BaseButton.CurrentState = "active";
            mCurrentView = RootView.ViewType.Base;

            // Catches a player-info object created after this point; HandleOnNewBaseObject ignores
            // it when one was already found below.
            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += HandleOnNewBaseObject;

            // The player-info object may already exist; when it does not, the cast yields null and
            // the event subscription above adopts it later.
            mPlayerInfoController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("PlayerInfo") as BasePlayerInfoController;
            if (mPlayerInfoController != null)
            {
                mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;
            }

            // The build-mark label is removed from the scene and the field cleared, so later code
            // sees null.
            if (this.BuildMarkLabel != null)
            {
                GameObject.Destroy(this.BuildMarkLabel.gameObject);
                this.BuildMarkLabel = null;
            }

            NGUITools.SetActive(this.FullScreenToggleButton.gameObject, false);
        }

        /// <summary>
        /// Adopts only the first BasePlayerInfoController while none is held, subscribes to its
        /// changes and disposal, and applies its current protection value straight away.
        /// </summary>
        private void HandleOnNewBaseObject(BaseObjectController obj)
        {
            if (mPlayerInfoController != null) return;
            if (obj is BasePlayerInfoController)
            {
                mPlayerInfoController = obj as BasePlayerInfoController;
                mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;
                int test;
                // The value is applied only when the key exists and reads as an int; otherwise the
                // base button keeps its current state.
                if (mPlayerInfoController.CurrentContext.Exists("protection") != null &&
                    mPlayerInfoController.CurrentContext.TryGetValue<int>("protection", out test))
                {
                    UpdatePlayerProtection(test);
                }
            }
        }

        /// <summary>
        /// Unsubscribes and clears the field, which lets HandleOnNewBaseObject adopt a later
        /// player-info object.
        /// </summary>
        private void HandleOnPlayerInfoDisposing(ObjectController obj)
        {
            mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
            mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
            mPlayerInfoController = null;
        }

        /// <summary>
        /// Removes every handler this HUD added, so neither the base controller nor the player-info
        /// object calls into a destroyed component.
        /// </summary>
        protected override void OnDestroy()
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= HandleOnNewBaseObject;
            }
            if (mPlayerInfoController != null)
            {
                mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
                mPlayerInfoController = null;
            }
            base.OnDestroy();
        }


        private void OnPostRender()
        {
            
        }

        /// <summary>
        /// Runs every frame and handles the two slide tweens, the two tab-pull gestures and the
        /// bookmark drag icon, in that order.
        /// </summary>
        private void Update()
        {
            #region Res Panel Animation
            if (this.mTweeningResPanel)
            {
                float openValue = 0f;
                float closeValue = 0f;

                // Closing goes from 0 to the offset and opening from the offset to 0. For example,
                // 0.075 s into a close gives Lerp(0, 0.0575, 0.5) = 0.02875.
                if (this.mResPanelOpen)
                {
                    closeValue = RES_PANEL_RELATIVE_OFFSET;
                }
                else
                {
                    openValue = RES_PANEL_RELATIVE_OFFSET;
                }
            

                this.mResPanelCurrentTime += Time.deltaTime;

                if (this.mResPanelCurrentTime < RES_PANEL_TOGGLE_TIME)
                {
                    this.mResAnchor.relativeOffset.y = Mathf.Lerp(openValue, closeValue, this.mResPanelCurrentTime / RES_PANEL_TOGGLE_TIME);
                }
                else
                {
                    // Snaps to the end value, then flips the open flag; the tab buttons are
                    // refreshed only after the flip, because their highlight depends on the new
                    // state.
                    this.mResAnchor.relativeOffset.y = closeValue;
                    this.mTweeningResPanel = false;
                    this.mResPanelOpen = !this.mResPanelOpen;
                    UpdateResTabButtons();
                }
            }
            #endregion

            #region Res Panel Tab Pull
            if (this.mWatchResConSlide)
            {
                // Unity's mouse y grows upward, so an open panel toggles once the pointer moves
                // above the press point and a closed one once it moves below it. Equal y does
                // nothing.
                if ((this.mResPanelOpen && Input.mousePosition.y > this.mResTabDownY) ||
                        (!this.mResPanelOpen && Input.mousePosition.y < this.mResTabDownY))
                {
                    // The toggle starts a tween that clears mWatchResConSlide, so each press
                    // triggers at most one toggle.
                    this.SelectResTab(this.mResConDownTab);
                    this.ToggleResTabOpen();
                }
            }
            #endregion

            #region Bookmark Panel Animation
            if (this.mTweeningBookmarkPanel)
            {
                float openValue = 0f;
                float closeValue = 0f;

                // Opening goes from 0 to -320 and closing from -320 back to 0; for example,
                // halfway through an open the container sits at x = -160.
                if (!this.mBookmarkPanelOpen)
                {
                    closeValue = BOOKMARK_PANEL_ABSOLUTE_OFFSET;
                }
                else
                {
                    openValue = BOOKMARK_PANEL_ABSOLUTE_OFFSET;
                }


                this.mBookmarkPanelCurrentTime += Time.deltaTime;

                if (this.mBookmarkPanelCurrentTime < BOOKMARK_PANEL_TOGGLE_TIME)
                {
                    float newPosition = Mathf.Lerp(openValue, closeValue, this.mBookmarkPanelCurrentTime / BOOKMARK_PANEL_TOGGLE_TIME);
                    this.mBMAnimationContainer.transform.localPosition = new Vector3(newPosition, this.mBMAnimationContainer.transform.localPosition.y, this.mBMAnimationContainer.transform.localPosition.z);
                }
                else
                {
                    this.mBMAnimationContainer.transform.localPosition = new Vector3(closeValue, this.mBMAnimationContainer.transform.localPosition.y, this.mBMAnimationContainer.transform.localPosition.z);
                    this.mTweeningBookmarkPanel = false;
                    this.mBookmarkPanelOpen = !this.mBookmarkPanelOpen;

                    // The list items are removed only after the close slide ends, so the list
                    // stays visible while it moves.
                    if (!this.mBookmarkPanelOpen)
                    {
                        OnBookmarkWindowCloseFinish();
                    }
                }
            }
            #endregion

            #region Bookmark Panel Tab Pull
            if (this.mWatchBookmarkConSlide)
            {
                // The open panel sits at negative x, so moving right of the press point closes it
                // and moving left of it opens it.
                if ((this.mBookmarkPanelOpen && Input.mousePosition.x > this.mBookmarkTabDownX) ||
                        (!this.mBookmarkPanelOpen && Input.mousePosition.x < this.mBookmarkTabDownX))
                {
                    ToggleBookmarkTabOpen();
                }
            }
            #endregion

            #region Update Dragging
            if (this.mBookmarkIsInDragMode)
            {
                // Keeps the icon's own z and converts the lifted screen point to world space
                // through the camera that handled the last UI event.
                Vector3 newPosition = new Vector3(Singleton<InputManager>.Inst.AbsoluteCurrentPosition.x, Singleton<InputManager>.Inst.AbsoluteCurrentPosition.y + BOOKMARK_ITEM_OFFSET, this.mDragBookmarkButton.transform.position.z);
                this.mDragBookmarkButton.transform.position = UICamera.currentCamera.ScreenToWorldPoint(newPosition);
                // The two markers are exclusive: the first shows where no bookmark can be placed,
                // the second where one can be placed over an entity that accepts it.
                mBookmarkLegalMarker.enabled = !CanBookmark();
                mBookmarkFoundMarker.enabled = CanBookmark() && IsOverBookmarkableEntity();
            }
            #endregion
        }

        #region Button Navigation
        /// <summary>
        /// CombatView is tested first, so the GameView branch never handles it; any other view type
        /// also does nothing.
        /// </summary>
        public void OnHomeButtonClick()
        {
            var current = Singleton<RootView>.Inst.CurrentView;
            if (current is CombatView) return;
            else if (current is GameView)
            {
                ((GameView)current).ScrollToOutpost(ScrollToObjectTime);
            }
            else if (current is SectorView)
            {
                ((SectorView)current).ScrollToHomePlanet(ScrollToObjectTime);
            }
            else if (current is PlanetView)
            {
                ((PlanetView)current).ScrollToBase(ScrollToObjectTime);
            }
        }

        /// <summary>
        /// Moves one level outward: from the base view to the home planet's map, and from a planet
        /// to the sector map that contains it. Other views are left unchanged.
        /// </summary>
        public void OnGoUpButtonClick()
        {
            var root = Singleton<RootView>.Inst;
            if (root.CurrentView is GameView)
            {
                root.RequestMetaView(root.HomePlanet, null, null, Vector2.zero, -1, String.Empty, false);
            }
            else if (root.CurrentView is PlanetView)
            {
                // The planet id is passed to RequestMetaView as well as used to look up its sector
                // map.
                int planetId = ((PlanetView)root.CurrentView).MapId;
                root.RequestMetaView(MetaUtils.GetSectorMap(planetId), null, null, Vector2.zero, planetId, String.Empty, false);
            }
        }

        /// <summary>
        /// Scrolls when a non-combat base view is already shown; from any other view, including
        /// combat, it requests the base view.
        /// </summary>
        public void OnBaseButtonClick()
        {
            GameView view = Singleton<RootView>.Inst.CurrentView as GameView;
            if(view != null && !(view is CombatView))
            {
                view.ScrollToOutpost(ScrollToObjectTime);
            }
            else
            {
                Singleton<RootView>.Inst.RequestBaseView();
            }
        }

        /// <summary>
        /// Scrolls only when the shown planet is the home planet; any other planet, and any
        /// non-planet view, load the home planet.
        /// </summary>
        public void OnPlanetButtonClick()
        {
            PlanetView view = Singleton<RootView>.Inst.CurrentView as PlanetView;
            if (view != null)
            {
                if (view.MapId == Singleton<RootView>.Inst.HomePlanet)
                {
                    view.ScrollToBase(ScrollToObjectTime);
                }
                else
                {
                    Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomePlanet, null, null);
                }
            }
            else
            {
                Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomePlanet, null, null);
            }
        }

        /// <summary>
        /// Any sector view, even one that is not the home sector, just scrolls to the home planet.
        /// </summary>
        public void OnSectorButtonClick()
        {
            SectorView view = Singleton<RootView>.Inst.CurrentView as SectorView;
            if (view != null)
            {
                view.ScrollToHomePlanet(ScrollToObjectTime);
            }
            else
            {
                Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomeSector, null, null);
            }
        }
        #endregion

        #region Bookmark Tab

        /// <summary>
        /// Clicks during a slide are ignored, so the panel cannot reverse in the middle of a tween.
        /// </summary>
        public void OnBookmarkButtonClick()
        {
            if (this.mTweeningBookmarkPanel)
            {
                return;
            }

            ToggleBookmarkTabOpen();
            mWatchBookmarkConSlide = false;
        }

        /// <summary>
        /// Opens the panel if needed, forces bookmark mode, then lets the item controller open the
        /// bookmark with the given id.
        /// </summary>
        public void OpenBookmarkWithId(string id)
        {
            if (!this.mBookmarkPanelOpen)
            {
                // This starts the slide and calls ShowBookmarks, which does nothing in RA mode;
                // OnBookmarkTabClick below then fills the list.
                OpenBookmarkPanel();
            }

            if (this.mBookmarkMode != BOOKMARK_MODE_BOOKMARKS)
            {
                OnBookmarkTabClick();
            }

            mBookmarkItemController.OpenBookmarkWithId(id);
        }
        #endregion

        #region Tab System

        /// <summary>
        /// Queues the store prefab under the key "Store". The two empty strings bound into the
        /// callback reach OnStoreDialogLoaded as the tab and blueprint id.
        /// </summary>
        public void OnStoreClick()
        {
            Singleton<UIManager>.Inst.QueueDialog("Store", "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab",
                Call<GameObject>.Make(OnStoreDialogLoaded, String.Empty, String.Empty), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }
        public void OnBattleLogClick()
        {

        }

        public void OnBlueprintClick()
        {

        }

        public void OnPlayerSettingsClick()
        {
            Singleton<UIManager>.Inst.QueueDialog("PlayerSettings", "UIAssets/Prefabs/PlayerSettingsDialog/PlayerSettings.prefab",
                Call<GameObject>.Make(OnPlayerSettingsDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }

        /// <summary>
        /// Stores the combat flag for InCombatMode and toggles the combat-hidden objects. The drag
        /// source is hidden when entering and when leaving combat.
        /// </summary>
        public void setCombatView(bool combat)
        {
            this.mInCombatMode = combat;
            for (int i = 0; i < this.HideForCombatView.Length; i++)
            {
                NGUITools.SetActive(this.HideForCombatView[i], !combat);
            }
            this.mBMDragSource.SetActive(false);
        }

        public void setPlanetView(bool planet)
        {
            for (int i = 0; i < this.HideForPlanetView.Length; i++)
            {
                NGUITools.SetActive(this.HideForPlanetView[i], !planet);
            }
            // The drag source is shown only when entering the view in bookmark mode; leaving the
            // view does not hide it.
            if (planet && this.mBookmarkMode == BOOKMARK_MODE_BOOKMARKS)
            {
                this.mBMDragSource.SetActive(true);
            }
        }

        public void setSectorView(bool sector)
        {
            for (int i = 0; i < this.HideForSectorView.Length; i++)
            {
                NGUITools.SetActive(this.HideForSectorView[i], !sector);
            }
            if (sector && this.mBookmarkMode == BOOKMARK_MODE_BOOKMARKS)
            {
                this.mBMDragSource.SetActive(true);
            }
        }

        /// <summary>
        /// Entering base mode hides the drag source; the flag also decides its visibility the next
        /// time ShowBookmarks runs.
        /// </summary>
        public void SetBaseView(bool baseView)
        {
            if (baseView)
            {
                this.mBMDragSource.SetActive(false);
            }
            this.mIsBaseMode = baseView;
        }

        /// <summary>
        /// Called by the dialog queue once the prefab is loaded, with the tab and blueprint id
        /// bound in OnStoreClick.
        /// </summary>
        private void OnStoreDialogLoaded(GameObject dialog, string tab, string blueprintId)
        {
            StoreDialogController controller = dialog.GetComponent<StoreDialogController>();
            controller.Init(tab, blueprintId);
        }

        private void OnPlayerSettingsDialogLoaded(GameObject dialog)
        {
            Singleton<RootView>.Inst.OnPlayerSettingsDialogLoaded(dialog, String.Empty);
        }

        /// <summary>
        /// Scans the children of mResourceContainer, the object included, for an anchor named
        /// "ResourceContainer". If several match, the last one wins.
        /// </summary>
        private void InitGameObjects()
        {
            UIAnchor[] anchors = this.mResourceContainer.GetComponentsInChildren<UIAnchor>();
            foreach(UIAnchor anchor in anchors)
            {
                switch(anchor.name)
                {
                    case "ResourceContainer":
                        this.mResAnchor = anchor;
                        break;
                    default:
                        break;
                }
            }

            // Selecting the tab also sets the tab buttons, which depend on mResPanelOpen, so the
            // panel is treated as open at this point.
            SelectResTab(SELECTED_TAB_RESOURCES);
        }

        /// <summary>
        /// Expects 0 (resources) or 1 (vital stats). Any other value hides both panels, and with
        /// the panel open it highlights the stats button.
        /// </summary>
        public void SelectResTab(int tab)
        {
            mSelectedResourceTab = tab;
            UpdateResTab();
        }

        public void UpdateResTab()
        {
            mResPanel.SetActive(mSelectedResourceTab == SELECTED_TAB_RESOURCES);
            mStatsPanel.SetActive(mSelectedResourceTab == SELECTED_TAB_VITALSTATS);

            UpdateResTabButtons();
        }

        /// <summary>
        /// A tab button is "active" only when the panel is open and that tab is selected; a closed
        /// panel shows both buttons as "normal".
        /// </summary>
        private void UpdateResTabButtons()
        {
            if(mResPanelOpen)
            {
                if(mSelectedResourceTab == SELECTED_TAB_RESOURCES)
                {
                    this.mTabResCloseButton.CurrentState = "active";
                    this.mTabStatCloseButton.CurrentState = "normal";
                }
                else
                {
                    this.mTabResCloseButton.CurrentState = "normal";
                    this.mTabStatCloseButton.CurrentState = "active";
                }
            }
            else
            {
                this.mTabResCloseButton.CurrentState = "normal";
                this.mTabStatCloseButton.CurrentState = "normal";
            }
        }

        /// <summary>
        /// Re-applies panel visibility and button states every time the dialog is shown.
        /// </summary>
        protected override void OnShow()
        {
            this.UpdateResTab();
        }

        /// <summary>
        /// Clicking the tab that is already selected toggles the panel. Clicking the other tab
        /// switches to it and opens the panel if it was closed, without closing it.
        /// </summary>
        public void OnStatPanelTabClick()
        {
            if(this.mTweeningResPanel)
            {
                return;
            }

            if (this.mSelectedResourceTab == SELECTED_TAB_VITALSTATS)
            {
                this.ToggleResTabOpen();
            }
            else
            {
                this.SelectResTab(SELECTED_TAB_VITALSTATS);

                if(!mResPanelOpen)
                {
                    this.OpenResPanel();
                }
            }

            // The click ends any pending pull, so the release after a press cannot toggle the
            // panel a second time.
            this.mWatchResConSlide = false;
        }

        public void OnResPanelTabClick()
        {
            if (this.mTweeningResPanel)
            {
                return;
            }

            if (this.mSelectedResourceTab == SELECTED_TAB_RESOURCES)
            {
                this.ToggleResTabOpen();
            }
            else
            {
                this.SelectResTab(SELECTED_TAB_RESOURCES);

                if (!mResPanelOpen)
                {
                    this.OpenResPanel();
                }
            }

            this.mWatchResConSlide = false;
        }

        /// <summary>
        /// Begins a pull gesture: stores the press y and the tab to select. It is ignored while a
        /// tween runs.
        /// </summary>
        public void OnResConTabDown()
        {
            if (this.mTweeningResPanel)
            {
                return;
            }

            this.mWatchResConSlide = true;
            this.mResTabDownY = Input.mousePosition.y;
            this.mResConDownTab = SELECTED_TAB_RESOURCES;
        }

        public void OnStatConTabDown()
        {
            if (this.mTweeningResPanel)
            {
                return;
            }

            this.mWatchResConSlide = true;
            this.mResTabDownY = Input.mousePosition.y;
            this.mResConDownTab = SELECTED_TAB_VITALSTATS;
        }

        /// <summary>
        /// Release or loss of focus ends the pull without toggling.
        /// </summary>
        public void OnResConTabUp()
        {
            this.mWatchResConSlide = false;
        }

        public void OnResConLoseFocus()
        {
            this.mWatchResConSlide = false;
        }

        /// <summary>
        /// Direction is not passed on: both helpers only restart the tween, and Update reads
        /// mResPanelOpen to decide whether it opens or closes.
        /// </summary>
        public void ToggleResTabOpen()
        {
            if(this.mResPanelOpen)
            {
                this.CloseResPanel();
            }
            else
            {
                this.OpenResPanel();
            }
        }

        /// <summary>
        /// Restarts the timer from 0 and stops pull watching; calling this in the middle of a tween
        /// would restart it from its start value.
        /// </summary>
        private void OpenResPanel()
        {
            this.mResPanelCurrentTime = 0f;
            this.mTweeningResPanel = true;
            this.mWatchResConSlide = false;
        }

        private void CloseResPanel()
        {
            this.mResPanelCurrentTime = 0f;
            this.mTweeningResPanel = true;
            this.mWatchResConSlide = false;
        }

        /// <summary>
        /// Toggles the bookmark panel based on its state before any slide; the open path also fills
        /// the list at once.
        /// </summary>
        public void ToggleBookmarkTabOpen()
        {
            if (this.mBookmarkPanelOpen)
            {
                this.CloseBookmarkPanel();
            }
            else
            {
                this.OpenBookmarkPanel();
            }
        }

        private void OpenBookmarkPanel()
        {
            this.mBookmarkPanelCurrentTime = 0f;
            this.mTweeningBookmarkPanel = true;
            this.mWatchBookmarkConSlide = false;

            // The list is built at the start of the open slide, while clearing waits for the end
            // of the close slide.
            OnBookmarkWindowOpenStart();
        }

        private void CloseBookmarkPanel()
        {
            this.mBookmarkPanelCurrentTime = 0f;
            this.mTweeningBookmarkPanel = true;
            this.mWatchBookmarkConSlide = false;
        }

        /// <summary>
        /// Stores the press x for the pull check in Update; presses during a slide are ignored.
        /// </summary>
        public void OnBookmarkIconDown()
        {
            if (this.mTweeningBookmarkPanel)
            {
                return;
            }

            this.mWatchBookmarkConSlide = true;
            this.mBookmarkTabDownX = Input.mousePosition.x;
        }

        public void OnBookmarkIconUp()
        {
            this.mWatchBookmarkConSlide = false;
        }

        public void OnBookmarkIconLoseFocus()
        {
            this.mWatchBookmarkConSlide = false;
        }

        private void OnBookmarkWindowCloseFinish()
        {
            this.ClearBookmarks();
        }

        private void OnBookmarkWindowOpenStart()
        {
            ShowBookmarks();
        }

        /// <summary>
        /// Drag mode begins only when no slide is running and RootView.BeginBookmarkDrag returns
        /// true; only then is the drag icon shown.
        /// </summary>
        public void OnDragNewBookmarkDown()
        {
            if (!this.mTweeningBookmarkPanel)
            {
                this.mBookmarkIsInDragMode = Singleton<RootView>.Inst.BeginBookmarkDrag();
                if (this.mBookmarkIsInDragMode)
                {
                    this.mDragBookmarkButton.SetActive(true);
                }
            }
        }

        public void OnDragNewBookmarkUp()
        {
            if (this.mBookmarkIsInDragMode)
            {
                // The flag is cleared first so Update stops moving the icon before the target is
                // handled.
                this.mBookmarkIsInDragMode = false;
                OnSelectBookmarkTarget();
            }
        }

        /// <summary>
        /// True when the last UI raycast hit no collider, or hit one whose object carries a
        /// MetaActionNode.
        /// </summary>
        public bool CanBookmark()
        {
            return UICamera.lastHit.collider == null || UICamera.lastHit.collider.gameObject.GetComponent<MetaActionNode>() != null;
        }

        private bool IsOverBookmarkableEntity()
        {
            return Singleton<RootView>.Inst.IsObjectAtLocationBookmarkContextual(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
        }

        /// <summary>
        /// Bookmarks whatever RootView finds at the current pointer position, if placement is
        /// allowed. The drag icon is hidden either way.
        /// </summary>
        public void OnSelectBookmarkTarget()
        {
            if(CanBookmark())
            {
                Singleton<RootView>.Inst.BookmarkObjectAtLocation(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
            }
            this.mDragBookmarkButton.SetActive(false);
        }

        /// <summary>
        /// Re-clicking the active tab does nothing. Otherwise the mode is set first, because
        /// ShowBookmarks checks it, then the tab sprites swap and the old list is cleared before
        /// the new one is built.
        /// </summary>
        public void OnBookmarkTabClick()
        {
            if (this.mBookmarkMode == BOOKMARK_MODE_BOOKMARKS)
            {
                return;
            }

            this.mBookmarkMode = BOOKMARK_MODE_BOOKMARKS;

            this.mRecentAttackerBtn.SetState("TabNormal");
            this.mBookmarkBtn.SetState("TabSelected");

            this.ClearRecentAttackers();
            this.ShowBookmarks();
        }

        public void OnRecentAttackersTabClick()
        {
            if (this.mBookmarkMode == BOOKMARK_MODE_RECENT_ATTACKERS)
            {
                return;
            }

            this.mBookmarkMode = BOOKMARK_MODE_RECENT_ATTACKERS;

            this.mRecentAttackerBtn.SetState("TabSelected");
            this.mBookmarkBtn.SetState("TabNormal");
            
            this.ClearBookmarks();
            this.ShowRecentAttackers();
        }

        /// <summary>
        /// Rebuilds the bookmark list from every BookmarkController the base controller holds,
        /// newest id first.
        /// </summary>
        public void ShowBookmarks()
        {
            if (this.mBookmarkMode != BOOKMARK_MODE_BOOKMARKS)
            {
                return;
            }

            this.mBookmarkItemController.ResetIndex();

            List<BookmarkController> sortedBookmarks = new List<BookmarkController>();
            foreach (var bm in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
            {
                sortedBookmarks.Add(bm);
            }
            // Ids are parsed with int.Parse, so each must be an integer string, or a
            // FormatException is thrown. Sorting descending turns ids "3", "12", "7" into 12, 7,
            // 3.
            sortedBookmarks.Sort(
                (n1, n2) =>
                {
                    int b = int.Parse(n1.Id);
                    return int.Parse(n2.Id).CompareTo(b);
                });

            // The total is given to the item controller before any item is added.
            mBookmarkItemController.BookmarkCount = sortedBookmarks.Count;
            foreach (var bm in sortedBookmarks)
            {
                this.mBookmarkItemController.AddBookmark(bm);
            }

            sortedBookmarks = null;

            // The drag source shows in bookmark mode unless base mode is set.
            this.mBMDragSource.SetActive(!mIsBaseMode);
        }

        /// <summary>
        /// Adds a single new item, only while bookmark mode is active; in RA mode the next
        /// ShowBookmarks picks it up.
        /// </summary>
        public void AddBookmark(BookmarkController bookmark)
        {
            if (this.mBookmarkMode == BOOKMARK_MODE_BOOKMARKS)
            {
                this.mBookmarkItemController.AddNewBookmark(bookmark);
            }
        }

        public void RemoveBookmark(BookmarkController data)
        {
            if (this.mBookmarkMode != BOOKMARK_MODE_BOOKMARKS || data == null) return;
        }

        /// <summary>
        /// Refreshes the RA list only while it is displayed; otherwise it is rebuilt when its tab
        /// is next selected.
        /// </summary>
        public void UpdateRecentAttackers()
        {
            if (this.mBookmarkMode != BOOKMARK_MODE_RECENT_ATTACKERS)
            {
                return;
            }

            this.ClearRecentAttackers();
            this.ShowRecentAttackers();
        }

        /// <summary>
        /// Builds at most five RA items from context data, also writing display strings back into
        /// each entry's context node.
        /// </summary>
        private void ShowRecentAttackers()
        {
            if (this.mBookmarkMode != BOOKMARK_MODE_RECENT_ATTACKERS)
            {
                return;
            }

            this.mBookmarkItemController.ResetIndex();

            List<RecentAttackerData> sortedAttackers = new List<RecentAttackerData>();

            // "recentattackers" holds a comma-separated list of context paths, one per battle
            // entry.
            Lib.Engine.GameData.Context _dialogContext = Lib.Engine.GameData.Context.Root.Get("dialog.bookmarks");
            string _attackerIds = string.Empty;
            _dialogContext.TryGetValue("recentattackers", out _attackerIds);
            var _ids = _attackerIds.Split(new char[] { ',' });

            for (var i = 0; i < _ids.Length; i++)
            {
                // Reading stops at the first empty segment, so "a,,b" yields only "a", and an
                // empty string yields nothing.
                if (_ids[i] == string.Empty)
                {
                    break;
                }

                var id = _ids[i];
                var attackerNode = Lib.Engine.GameData.Context.Root.Get(id);
                // The battle id is the last dot-separated segment of the path, for example
                // "x.y.42" gives "42"; it is later parsed as an int for sorting.
                var idParts = id.Split(new char[] { '.' });
                var battleId = idParts[idParts.Length - 1];

                var attackerName = string.Empty;
                var attackerId = string.Empty;
                var winnerId = string.Empty;
                var timesAttacked = -1;

                attackerNode.TryGetValue("attackerId", out attackerId);
                attackerNode.TryGetValue("winnerId", out winnerId);
                attackerNode.TryGetValue("attackcount", out timesAttacked);

                // The shown name is taken from "winner" when the entry's attackerId equals
                // winnerId, otherwise from "loser".
                if (attackerId == winnerId)
                {
                    attackerNode.TryGetValue("winner", out attackerName);
                }
                else
                {
                    attackerNode.TryGetValue("loser", out attackerName);
                }

                attackerNode["attackerName"] = attackerName;

                // Pluralises the count label that the UI reads back from the node: 3 gives "3
                // times", 1 gives "1 time".
                if (timesAttacked > 1)
                {
                    attackerNode["attackCount"] = timesAttacked + " times";
                }
                else
                {
                    attackerNode["attackCount"] = timesAttacked + " time";
                }

                sortedAttackers.Add(new RecentAttackerData()
                {
                    battleId = battleId,
                    playerName = attackerName,
                    timesAttacked = timesAttacked,
                    playerId = attackerId
                });

                // The fifth entry added ends the loop, so only the first five in stored order are
                // kept; sorting happens afterwards.
                if (sortedAttackers.Count > 4)
                {
                    break;
                }
            }

            // Publishes the number of items shown in the "count" field of the numbookmarks context
            // node.
            Lib.Engine.GameData.Context.Root.Get("dialog.bookmarks.numbookmarks").Set("count", sortedAttackers.Count);

            // Descending by numeric battle id, for example 42, 17, 9.
            sortedAttackers.Sort(
                (ra1, ra2) =>
                {
                    int b = int.Parse(ra1.battleId);
                    return int.Parse(ra2.battleId).CompareTo(b);
                });

            for (var i = 0; i < sortedAttackers.Count; i++)
            {
                this.mBookmarkItemController.AddRecentAttackerItem(sortedAttackers[i]);
            }

            sortedAttackers.Clear();
            sortedAttackers = null;

            this.mBMDragSource.SetActive(false);
        }

        private void ClearRecentAttackers()
        {
            this.mBookmarkItemController.RemoveAllRecentAttackersInstant();
        }

        private void ClearBookmarks()
        {
            this.mBookmarkItemController.RemoveAllBookmarksInstant();
        }

        /// <summary>
        /// Returns half the sum of the bookmark container's local x and the chat HUD offset, as a
        /// fraction of screen width. For example, x = -320, offset 0 and a 1280-pixel width give
        /// -160 / 1280 = -0.125.
        /// </summary>
        public float CenterOffset()
        {
            float xOffset = 0.0f;
            if(Singleton<RootView>.Inst.ChatController != null)
            {
                xOffset = Singleton<RootView>.Inst.ChatController.HudOffset;
            }

            return ((mBMAnimationContainer.transform.localPosition.x + xOffset) / 2.0f) / Screen.width;
        }
        #endregion

        #region Protection state

        /// <summary>
        /// Only the "protection" property is handled; its boxed value must be an int, or the cast
        /// throws.
        /// </summary>
        private void OnPlayerInfoChanged(string name, object value)
        {
            if (name == "protection")
            {
                UpdatePlayerProtection((int)value);
            }
        }

        /// <summary>
        /// Any positive value counts as protected. The base button then takes one of four states,
        /// for example value 3 in the base view gives "protected-active" and 0 in the planet view
        /// gives "normal".
        /// </summary>
        private void UpdatePlayerProtection(int protectionValue)
        {
            if (protectionValue > 0)
                mHasProtection = true;
            else
                mHasProtection = false;

            bool isActive = mCurrentView == RootView.ViewType.Base;
            if (mHasProtection)
                BaseButton.CurrentState = isActive ? "protected-active" : "protected-normal";
            else
                BaseButton.CurrentState = isActive ? "active" : "normal";
        }

        #endregion

        /// <summary>
        /// Clears the old view's highlight before setting the new one; the base button keeps its
        /// protected variant either way.
        /// </summary>
        public void OnViewSwitch(RootView.ViewType newView)
        {
            ToggleViewButtonState(mCurrentView, false);
            mCurrentView = newView;
            ToggleViewButtonState(mCurrentView, true);
        }

        private void ToggleViewButtonState(RootView.ViewType type, bool isActive)
        {
            switch (type)
            {
                case RootView.ViewType.Base:
                    if (mHasProtection)
                        BaseButton.CurrentState = isActive ? "protected-active" : "protected-normal";
                    else
                        BaseButton.CurrentState = isActive ? "active" : "normal";
                    break;
                case RootView.ViewType.Planet:
                    PlanetButton.CurrentState = isActive ? "active" : "normal";
                    break;
                case RootView.ViewType.Sector:
                    SectorButton.CurrentState = isActive ? "active" : "normal";
                    break;
                // Views other than base, planet and sector reset all three buttons to "normal".
                default:
                    BaseButton.CurrentState = "normal";
                    PlanetButton.CurrentState = "normal";
                    SectorButton.CurrentState = "normal";
                    break;
            }
        }

        protected override void OnChildDepthLayerChanged()
        {

        }

        /// <summary>
        /// Toggles full screen through Gfx, then shows the button as "normal" when
        /// Screen.fullScreen is true and "active" when it is false.
        /// </summary>
        public void ToggleFullScreen()
        {
            Singleton<Gfx>.Inst.ToggleFullScreen();
            FullScreenToggleButton.CurrentState = Screen.fullScreen ? "normal" : "active";
        }
    }
}
