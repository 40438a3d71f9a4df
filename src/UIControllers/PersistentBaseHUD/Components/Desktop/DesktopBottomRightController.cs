/*
 * Drives the bottom-right navigation cluster: the bookmarks, base, planet and sector buttons, a
 * typewriter tooltip, and a protected look for the base button. Init resolves the tooltip strings
 * once. It also attaches to the player-info controller, either the one that already exists or the
 * next one BaseControl announces, and that controller's protection property feeds
 * UpdatePlayerProtection. OnViewSwitch moves the active look from the previous view's button to
 * the new one and hides the cluster in combat views. Hover and press callbacks choose their text
 * or action from the current view and the home planet and sector ids.
 */
using Game;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.Utils;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;
using Game.Entity;
using Game.Utils;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
    public class DesktopBottomRightController : BaseHUDComponent
    {
        /// <summary>
        /// These buttons switch between 'normal' and 'active' states, and BaseButton also uses
        /// 'protected-normal' and 'protected-active'.
        /// </summary>
        [SerializeField]
        MultiStateButton BaseButton = null;
        [SerializeField]
        MultiStateButton PlanetButton = null;
        [SerializeField]
        MultiStateButton SectorButton = null;
        [SerializeField]
        private TypeWriterTextComponent mTooltipLabel = null;

        private static readonly string ACTIVE_STATE = "active";
        private static readonly string NORMAL_STATE = "normal";

        /// <summary>
        /// View whose button is shown as active; it starts as Base, and UpdatePlayerProtection
        /// reads it to choose between the active and normal variants.
        /// </summary>
        private RootView.ViewType mCurrentViewType = RootView.ViewType.Base;
        /// <summary>
        /// Result of the last protection update, kept so ToggleViewButtonState can keep the
        /// protected look when views change.
        /// </summary>
        private bool mHasProtection = false;

        /// <summary>
        /// Player-info controller whose property events are watched; it is null until Init or
        /// HandleOnNewBaseObject finds one, and is cleared again when that controller is disposed.
        /// </summary>
        private BasePlayerInfoController mPlayerInfoController = null;

        /// <summary>
        /// Tooltip texts are resolved in Init, so a hover that fires before Init writes an empty
        /// string.
        /// </summary>
        private string mBookmarksText = string.Empty;
        private string mLocateBridgeText = string.Empty;
        private string mBaseViewText = string.Empty;
        private string mLocateBaseText = string.Empty;
        private string mPlanetViewText = string.Empty;
        private string mLocateHomePlanetText = string.Empty;
        private string mSectorViewText = string.Empty;
        private string mLocateHomeSector = string.Empty;

        #region BaseHUDComponent

        public override void Init()
        {
            // The handler is subscribed before the lookup, so a player-info controller created
            // later is still picked up; if one already exists, the handler returns early because
            // the field below is then set.
            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += HandleOnNewBaseObject;
            // The 'as' cast leaves the field null when no such object exists yet or it has another
            // type, and the subscription above fills it in later.
            mPlayerInfoController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("PlayerInfo") as BasePlayerInfoController;
            if (mPlayerInfoController != null)
            {
                mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;
            }

            // Each token is processed once here rather than on every hover.
            mBookmarksText = Context.Root.Process("[/s.bookmarks:U]");
            mLocateBridgeText = Context.Root.Process("[/s.hud_locate_bridge:U]");
            mBaseViewText = Context.Root.Process("[/s.hud_base_view:U]");
            mLocateBaseText = Context.Root.Process("[/s.hud_locate_base:U]");
            mPlanetViewText = Context.Root.Process("[/s.hud_planet_view:U]");
            mLocateHomePlanetText = Context.Root.Process("[/s.hud_locate_planet:U]");
            mSectorViewText = Context.Root.Process("[/s.hud_sector_view:U]");
            mLocateHomeSector = Context.Root.Process("[/s.hud_home_sector:U]");

            base.Init();
        }

        public override void OnDestroy()
        {
            // The handler is removed only while BaseControl is still present.
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= HandleOnNewBaseObject;
            }

            // Detach from the player-info controller so its events no longer call into this
            // destroyed component.
            if (mPlayerInfoController != null)
            {
                mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
                mPlayerInfoController = null;
            }

            base.OnDestroy();
        }

        public override void OnViewSwitch(RootView.ViewType viewType)
        {
            // The previous view's button is reset before mCurrentViewType changes, and then the
            // new one is activated. Example: going from Planet to Sector sets PlanetButton to
            // 'normal' and then SectorButton to 'active'. A non-map view falls into the default
            // branch and sets all three buttons to 'normal'.
            ToggleViewButtonState(mCurrentViewType, false);
            mCurrentViewType = viewType;
            ToggleViewButtonState(mCurrentViewType, true);

            // Combat-type views hide the cluster and map views show it; any other view type leaves
            // its visibility unchanged.
            switch (viewType)
            {
                case RootView.ViewType.Combat:
                case RootView.ViewType.BaseCombat:
                case RootView.ViewType.CombatReplay:
                    NGUITools.SetActive(gameObject, false);
                    break;

                case RootView.ViewType.Base:
                case RootView.ViewType.Planet:
                case RootView.ViewType.Sector:
                    NGUITools.SetActive(gameObject, true);
                    break;

                default:
                    break;
            }
        }

        #endregion

        #region UI Callbacks

        public void OnBookmarkHover()
        {
            mTooltipLabel.Write(mBookmarksText);
        }

        public void OnBaseHover()
        {
            // On the bridge view the base button offers to locate the bridge, and elsewhere it
            // offers the base view, matching the branches of OnBaseButtonPress.
            GameView gameView = Singleton<RootView>.Inst.CurrentView as GameView;
            if (gameView != null)
            {
                mTooltipLabel.Write(mLocateBridgeText);
            }
            else
            {
                mTooltipLabel.Write(mBaseViewText);
            }
        }

        public void OnPlanetHover()
        {
            // Handle home planet
            PlanetView planetView = Singleton<RootView>.Inst.CurrentView as PlanetView;
            // The tooltip offers to locate the base only when the home planet is already in view;
            // any other planet or view offers the planet view.
            if (planetView != null && planetView.MapId == Singleton<RootView>.Inst.HomePlanet)
            {
                mTooltipLabel.Write(mLocateBaseText);
            }
            else
            {
                mTooltipLabel.Write(mPlanetViewText);
            }
        }

        public void OnSectorHover()
        {
            SectorView sectorView = Singleton<RootView>.Inst.CurrentView as SectorView;
            // In a sector view the text depends on whether this is the home sector; outside a
            // sector view it offers the sector view.
            if (sectorView != null)
            {
                if (sectorView.MapId == Singleton<RootView>.Inst.HomeSector)
                {
                    mTooltipLabel.Write(mLocateHomePlanetText);
                }
                else
                {
                    mTooltipLabel.Write(mLocateHomeSector);
                }
            }
            else
            {
                mTooltipLabel.Write(mSectorViewText);
            }
        }

        public void OnHoverOut()
        {
            // Writing an empty string clears the tooltip; each press handler calls this first so
            // hover text does not linger after navigation.
            mTooltipLabel.Write(string.Empty);
        }

        public void OnBookmarkButtonPress()
        {
            OnHoverOut();
            Singleton<RootView>.Inst.SpawnBookmarksDialog();
        }

        public void OnBaseButtonPress()
        {
            OnHoverOut();

            GameView gameView = Singleton<RootView>.Inst.CurrentView as GameView;
            if (gameView != null)
            {
                // We're on the bridge, scroll to the outpost
                gameView.ScrollToOutpost();
            }
            else
            {
                // Otherwise, use the default handler to fly to the outpost
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatebase"));
                Singleton<RootView>.Inst.RequestBaseView();
            }
        }

        public void OnPlanetButtonPress()
        {
            OnHoverOut();

            // There are three cases. With the home planet in view, the press scrolls to the base
            // without a sound. With another planet in view, it travels to the home planet with a
            // sound. From any other view it travels there only if HomePlanet is above 0, and
            // otherwise does nothing beyond clearing the tooltip.
            PlanetView planetView = Singleton<RootView>.Inst.CurrentView as PlanetView;
            if (planetView != null)
            {
                if (planetView.MapId == Singleton<RootView>.Inst.HomePlanet)
                {
                    // On home planet
                    planetView.ScrollToBase();
                }
                else
                {
                    // Not on home planet
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigateplanet"));
                    Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomePlanet);
                }
            }
            else if (Singleton<RootView>.Inst.HomePlanet > 0)
            {
                // not in the planet view
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigateplanet"));
                Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomePlanet);
            }
        }

        public void OnSectorButtonPress()
        {
            OnHoverOut();

            // In a sector view, the home sector scrolls to the home planet and any other sector
            // requests the home sector. Outside a sector view, nothing happens unless HomeSector
            // is above 0.
            SectorView sectorView = Singleton<RootView>.Inst.CurrentView as SectorView;
            if (sectorView != null)
            {
                if (sectorView.MapId == Singleton<RootView>.Inst.HomeSector)
                {
                    sectorView.ScrollToHomePlanet();
                }
                else
                {
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
                    Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomeSector);
                }
            }
            else if (Singleton<RootView>.Inst.HomeSector > 0)
            {
                // From the base view, the target is the home sector.
                if (Singleton<RootView>.Inst.CurrentView is BaseView)
                {
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
                    Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomeSector);
                }
                else if (Singleton<RootView>.Inst.CurrentView is PlanetView)
                {
                    // From a planet view, the target is the sector that contains that planet,
                    // found with MetaUtils.GetSectorMap, and the planet's map id is passed as the
                    // last argument. Views other than base and planet do nothing here.
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonnavigatesector"));
                    int mapId = (Singleton<RootView>.Inst.CurrentView as PlanetView).MapId;
                    Singleton<RootView>.Inst.RequestMetaView(MetaUtils.GetSectorMap(mapId), null, null, Vector2.zero, mapId);
                }
            }
        }

        #endregion

        #region Player Info Callbacks

        private void OnPlayerInfoChanged(string name, object value)
        {
            // Only the protection property is handled; its value must be a boxed int, or the cast
            // throws.
            if (name == "protection")
            {
                UpdatePlayerProtection((int)value);
            }
        }

        private void HandleOnNewBaseObject(BaseObjectController obj)
        {
            // Only the first player-info controller is adopted, and later announcements are
            // ignored until HandleOnPlayerInfoDisposing clears the field.
            if (mPlayerInfoController != null)
            {
                return;
            }

            if (obj is BasePlayerInfoController)
            {
                mPlayerInfoController = obj as BasePlayerInfoController;
                mPlayerInfoController.OnBaseProperty += OnPlayerInfoChanged;
                mPlayerInfoController.OnDisposing += HandleOnPlayerInfoDisposing;

                int protection;
                // The current protection is read at once so the base button reflects it without
                // waiting for a change event. When the key is missing or cannot be read as an int,
                // the button is left as it is.
                if (mPlayerInfoController.CurrentContext.Exists("protection") != null)
                {
                    if (mPlayerInfoController.CurrentContext.TryGetValue("protection", out protection))
                    {
                        UpdatePlayerProtection(protection);
                    }
                }
            }
        }

        private void HandleOnPlayerInfoDisposing(Game.Controllers.ObjectController obj)
        {
            // Unsubscribing and nulling the field here lets HandleOnNewBaseObject adopt a
            // replacement controller later.
            mPlayerInfoController.OnBaseProperty -= OnPlayerInfoChanged;
            mPlayerInfoController.OnDisposing -= HandleOnPlayerInfoDisposing;
            mPlayerInfoController = null;
        }

        #endregion

        #region Implementation Methods

        private void UpdatePlayerProtection(int protectionValue)
        {
            bool hasProt;

            // Any positive value counts as protected; zero or a negative value counts as
            // unprotected.
            if (protectionValue > 0)
            {
                mHasProtection = true;
                hasProt = true;
            }
            else
            {
                mHasProtection = false;
                hasProt = false;
            }

            // The base button shows its active variant only while the base view is current.
            // Example: protection 5 in the Base view gives 'protected-active', and 0 in the Planet
            // view gives 'normal'.
            bool isBase = mCurrentViewType == RootView.ViewType.Base;

            if (hasProt)
            {
                BaseButton.CurrentState = (isBase) ? "protected-active" : "protected-normal";
            }
            else
            {
                BaseButton.CurrentState = (isBase) ? ACTIVE_STATE : NORMAL_STATE;
            }
        }

        private void ToggleViewButtonState(RootView.ViewType type, bool isActive)
        {
            // Only the button for the given view type changes. For non-map types, all three
            // buttons are set to 'normal' whatever isActive is.
            switch (type)
            {
                case RootView.ViewType.Base:
                    // Reads mHasProtection so that a view switch keeps the protected look set by
                    // UpdatePlayerProtection.
                    if (mHasProtection)
                    {
                        BaseButton.CurrentState = (isActive) ? "protected-active" : "protected-normal";
                    }
                    else
                    {
                        BaseButton.CurrentState = (isActive) ? ACTIVE_STATE : NORMAL_STATE;
                    }
                    break;
                case RootView.ViewType.Planet:
                    PlanetButton.CurrentState = (isActive) ? ACTIVE_STATE : NORMAL_STATE;
                    break;
                case RootView.ViewType.Sector:
                    SectorButton.CurrentState = (isActive) ? ACTIVE_STATE : NORMAL_STATE;
                    break;
                default:
                    BaseButton.CurrentState = NORMAL_STATE;
                    PlanetButton.CurrentState = NORMAL_STATE;
                    SectorButton.CurrentState = NORMAL_STATE;
                    break;
            }
        }

        #endregion
    }
}
