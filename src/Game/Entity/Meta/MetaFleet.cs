/*
 * Drives the on-map visual for one fleet on the meta map by reacting to events raised by its
 * MetaFleetController. RegisterForControllerEvents and OnConstDataLoaded hook controller and
 * FleetManager events. For fleets the local player owns, they also load an effects dialog and two
 * line shapes asynchronously; ClearControllerEvents and Dispose undo those hooks. Each frame,
 * GfxUpdate redraws the movement and target lines while an owned fleet moves and finishes a
 * deferred stop sound, and Render tints the name label. State strings, selection and patrol
 * effects, sounds and voice lines all follow from the controller's ownership, health, activity and
 * aggression values.
 */
using UnityEngine;
using System;

using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;

using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Controllers;
using Game.Entity.Meta.MetaUI;

namespace Game.Entity.Meta
{
    /// <summary>
    /// Fleet visual
    /// </summary>
    public class MetaFleet : MetaObject
    {
        #region constants

        /// <summary>
        /// State strings returned by CurrentState alongside the base STATE_NORMAL; STATE_BATTLE is
        /// also compared against the controller's ActivityState.
        /// </summary>
        public const string STATE_ENEMY = "enemy";
        public const string STATE_BATTLE = "battle";

        public const string STATE_ENEMY_BATTLE = "enemybattle";
        public const string STATE_DESTROYED = "destroyed";
        public const string STATE_DESTROYED_OTHER = "destroyedother";
        public const string STATE_DESTROYED_VEGA = "destroyedvega";

        // Tagged on selection objects
        public const string FX_STOP = "fx-stop";

        // Tagged on the local player's current/new selection
        public const string FX_SELECT = "fx-select";

        // Tagged on the current target
        public const string FX_ESCORTED = "fx-escorted";

        // Tagged on the current target when attacking another player
        public const string FX_HOSTILE = "fx-hostile";

        // Tagged when moving to a destination
        public const string FX_IDLE = "fx-idle";

        // Tagged on other player selections when they can be attacked
        public const string FX_VALID_TARGET = "fx-validtarget";

        // tagged when guarding
        public const string FX_GUARD = "fx-guard";

        // Tagged when on patrol and there are enemies
        public const string FX_WARN = "fx-warn";

        // Tagged while on patrol
        public const string FX_PATROL = "fx-patrol";

        // Tagged while chasing a target triggered by patrol
        public const string FX_CHASE = "fx-chase";

        /// <summary>
        /// Selection effect paths returned by SelectedEffectUrl, chosen by ownership and then
        /// PlayerId.
        /// </summary>
        private const string VEGA_SELECTION_EFFECT = "fxsystem/hud/meta_enemy_fleet_01";
        private const string PLAYER_SELECTION_EFFECT = "fxsystem/hud/select_friend_fleet_meta_01";
        private const string ENEMY_SELECTION_EFFECT = "fxsystem/hud/meta_enemy_fleet_01";

        /// <summary>
        /// Effect keys passed to mView.AddEffect at the fleet's position by OnRemove and OnWarpOut.
        /// </summary>
        public const string META_EFFECT_EXPLOSION = "explosion";
        public const string META_EFFECT_WARP_IN = "warpin";
        public const string META_EFFECT_WARP_OUT = "warpout";
        public const string META_EFFECT_WARP_10 = "warp_10";

        /// <summary>
        /// Removal reasons that OnRemove answers with an explosion; any other reason produces no
        /// effect.
        /// </summary>
        public const string ON_REMOVE_REASON_RESOURCE_TAKEN = "resource taken";
        public const string ON_REMOVE_REASON_DRIFT_FINISHED = "drift finished";
        #endregion

        /// <summary>
        /// Created asynchronously by InitMovementLines, these stay null until their load callbacks
        /// run, and they are only requested for fleets owned by the local player.
        /// </summary>
        private GfxShape mMovementLine;
        private GfxShape mTargetLine;

        /// <summary>
        /// Setting the node also refreshes its drag permission and position; assigning null skips
        /// both, because UpdateActionNode requires a node.
        /// </summary>
        public MetaUI.MetaActionNode ActionNode
        {
            get { return mActionNode; }
            set
            {
                mActionNode = value;
                if (mActionNode != null)
                {
                    mActionNode.Draggable = FleetController.IsAvailableForInteraction();
                }

                UpdateActionNode();
            }
        }

        /// <summary>
        /// Null when the controller is not a MetaFleetController, since the as-cast yields null
        /// instead of throwing; some members below check for that.
        /// </summary>
        protected MetaFleetController FleetController
        {
            get { return mController as MetaFleetController; }
        }

        // The object's current state
        public override string CurrentState
        {
            get
            {
                // Any non-normal update state from the base class takes priority over the
                // fleet-derived states.
                string istate = CurrentUpdateState;

                if (istate != STATE_NORMAL) return istate;

                MetaFleetController mfleet = FleetController;
                if (mfleet != null)
                {
                    bool isLocalPlayer = mfleet.IsOwnedByLocalPlayer;

                    // Example: a fleet with Health 0 that the local player does not own and whose
                    // PlayerId is "1" yields STATE_DESTROYED_VEGA. A fleet with Health 5,
                    // ActivityState "battle" and another owner yields STATE_ENEMY_BATTLE.
                    if (mfleet.Health > 0)
                    {
                        if (mfleet.ActivityState == STATE_BATTLE)
                        {
                            if (!isLocalPlayer)
                                return STATE_ENEMY_BATTLE;
                            else
                                return STATE_BATTLE;
                        }
                        else if (!isLocalPlayer)
                        {
                            return STATE_ENEMY;
                        }

                        return STATE_NORMAL;
                    }
                    else if (isLocalPlayer)
                    {
                        return STATE_DESTROYED;
                    }
                    else if (mfleet.PlayerId == "1")
                    {
                        return STATE_DESTROYED_VEGA;
                    }
                    else
                    {
                        return STATE_DESTROYED_OTHER;
                    }
                }

                // Reached only when the controller is not a fleet controller.
                return base.CurrentState;
            }
        }

        protected override string SelectedEffectUrl
        {
            get
            {
                // Ownership is checked before PlayerId, so an owned fleet gets the player effect
                // whatever its PlayerId.
                if (FleetController != null)
                {
                    if (FleetController.IsOwnedByLocalPlayer)
                        return PLAYER_SELECTION_EFFECT;

                    if (FleetController.PlayerId == "1")
                        return VEGA_SELECTION_EFFECT;

                    return ENEMY_SELECTION_EFFECT;
                }

                return base.SelectedEffectUrl;
            }
        }

        public override void Dispose()
        {
            // Teardown closes the effects dialog, disposes both lines and hides the action node
            // before base disposal. Clearing ActionNode through its setter does no further work,
            // because UpdateActionNode needs a node.
            if (mEffectsUI != null)
            {
                mEffectsUI.GetComponent<DialogController>().Close();
            }

            Disposable.SafeDispose(ref mMovementLine);
            Disposable.SafeDispose(ref mTargetLine);

            if (ActionNode != null)
            {
                ActionNode.Visible = false;
                ActionNode = null;
            }

            // Balances the subscription made in OnConstDataLoaded for fleets the local player does
            // not own; removing a handler that was never added is a no-op for C# events.
            Singleton<FleetManager>.Inst.OnFleetSelected -= HandleOnPlayerFleetSelected;
            base.Dispose();
        }

        /// <summary>
        /// Subscribes to every controller event this visual reacts to, then replays the
        /// controller's current selection, aggression and guard state, since the events only report
        /// later changes.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();

            MetaFleetController mfleet = FleetController;

            if (mfleet != null)
            {
                mfleet.OnActivityStateChanged += OnActivityStateChanged;
                mfleet.OnWarpOut += OnWarpOut;
                mfleet.OnMove += OnMove;
                mfleet.OnTarget += OnTarget;
                mfleet.OnSelect += OnFleetSelected;
                mfleet.OnPlayFleetSelect += PlayFleetSelectSound;
                mfleet.OnRemove += OnRemove;
                mfleet.OnMessageForView += OnMessageFromController;

                mfleet.OnAggressionStateChange += HandleOnAggressionStateChange;
                mfleet.OnNameAttrSet += HandleOnNameAttrSet;

                mfleet.OnHealthChanged += HandleOnHealthChanged;

                mfleet.OnGuardBase += HandleOnGuardBase;

                // Owned fleets get the effects dialog and lines; other fleets instead work out
                // whether they are a valid target for the local player's current selection.
                if (mfleet.IsOwnedByLocalPlayer)
                {
                    CreateSelectedVisual();

                    InitMovementLines();

                    OnFleetSelected(mfleet.IsSelected);
                }
                else
                {
                    HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
                }

                // Passing -1 as the old state matches none of the transition branches in
                // HandleOnAggressionStateChange, so only its final step runs. For example, a
                // stored state of 1 plays FX_PATROL without FX_WARN or FX_CHASE.
                if (mfleet.AggressionState > 0)
                {
                    string target;

                    if (!CurrentContext.TryGetValue("aggressionTarget", out target))
                        target = string.Empty;

                    HandleOnAggressionStateChange(-1, mfleet.AggressionState, target);
                }

                // if previously set to guard
                string guardBaseId;
                // Replays a guard order stored in the controller's context; an empty id counts as
                // no order.
                if (mfleet.CurrentContext.TryGetValue("guardBase", out guardBaseId) &&
                    !string.IsNullOrEmpty(guardBaseId))
                {
                    HandleOnGuardBase(guardBaseId);
                }
            }
        }

        /// <summary>
        /// Re-evaluates the valid-target effect whenever the controller reports its name attributes
        /// set.
        /// </summary>
        private void HandleOnNameAttrSet()
        {
            HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
        }

        /// <summary>
        /// Decides whether FX_VALID_TARGET shows on this fleet, given the local player's selected
        /// fleet. Each early exit stops the effect, so the tag is cleared when there is no
        /// selection, the setting is off, this fleet is owned or allied, the selection is empty,
        /// this fleet's AggressionState is 2, or it has no health. Otherwise
        /// MetaController.IsSafeFleetTarget compares the two fleet levels.
        /// </summary>
        private void HandleOnPlayerFleetSelected(ProxyFleet obj)
        {
            if (obj == null ||
                FleetController == null ||
                !FleetManager.Inst.ShowValidFleetTargets ||
                FleetController.IsOwnedByLocalPlayer ||
                FleetController.IsAlliedWithLocalPlayer)
            {
                StopEffect(FX_VALID_TARGET);
                return;
            }

            if (obj.GetSimpleState() == "empty" ||
                FleetController.AggressionState == 2 ||
                FleetController.Health <= 0)
            {
                StopEffect(FX_VALID_TARGET);
                return;
            }

            if (MetaController.IsSafeFleetTarget(obj.Level, FleetController.Level))
            {
                PlayEffect(FX_VALID_TARGET);
            }
            else
            {
                StopEffect(FX_VALID_TARGET);
            }
        }

        private void OnRemove(string reason)
        {
            // Only fleets on the map currently shown, with a numeric PlayerId below 1000, get
            // removal feedback; int.Parse requires PlayerId to be an integer string here.
            if (FleetController.MapId == mView.MapId && int.Parse(FleetController.PlayerId) < 1000)
            {
                if (reason == ON_REMOVE_REASON_RESOURCE_TAKEN || reason == ON_REMOVE_REASON_DRIFT_FINISHED)
                {
                    mView.AddEffect(META_EFFECT_EXPLOSION, FleetController.Pos);
                    PlayExplosionSound(RenderPos);

                    // This timestamp lets OnMessageFromController tie a CollectCargo message
                    // arriving within 0.1 seconds to the depletion and play the depleted voice
                    // line.
                    if (reason == ON_REMOVE_REASON_RESOURCE_TAKEN)
                        Singleton<RootView>.Inst.TimeFleetDepleted = Time.time;
                }
            }
        }

        /// <summary>
        /// Mirrors RegisterForControllerEvents handler for handler. The position handler is removed
        /// only while a view switch is still pending, because ProcessPendingView removes itself
        /// once it runs.
        /// </summary>
        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            MetaFleetController mfleet = FleetController;
            if (mfleet != null)
            {
                mfleet.OnActivityStateChanged -= OnActivityStateChanged;
                mfleet.OnWarpOut -= OnWarpOut;
                mfleet.OnMove -= OnMove;
                mfleet.OnTarget -= OnTarget;
                mfleet.OnSelect -= OnFleetSelected;
                mfleet.OnPlayFleetSelect -= PlayFleetSelectSound;
                mfleet.OnRemove -= OnRemove;
                mfleet.OnMessageForView -= OnMessageFromController;

                mfleet.OnAggressionStateChange -= HandleOnAggressionStateChange;
                mfleet.OnNameAttrSet -= HandleOnNameAttrSet;

                mfleet.OnHealthChanged -= HandleOnHealthChanged;

                mfleet.OnGuardBase -= HandleOnGuardBase;

                if (mPendingViewSwitch)
                {
                    mfleet.OnPosChanged -= ProcessPendingView;
                }
            }
        }

        /// <summary>
        /// Runs once static data for the controller is available and sets up the visual according
        /// to ownership. It then stamps mTimeInit, which OnActivityStateChanged uses to mute a move
        /// sound fired right after setup.
        /// </summary>
        protected override void OnConstDataLoaded(MetaObjectController obj)
        {
            base.OnConstDataLoaded(obj);

            if (FleetController != null && FleetController.IsOwnedByLocalPlayer)
            {
                CreateSelectedVisual();

                InitMovementLines();

                //check if we open the view with a player-owned ship
                if (mView != null && !mView.MetaInitParamsProcessed)
                {
                    // Only a fleet whose id matches the view's init parameters consumes them. A
                    // zero position means the real position has not arrived, so the scroll waits
                    // for ProcessPendingView. Without a scroll camera the fleet is stored as
                    // SelectedViewTarget and the processed flag stays false; otherwise the camera
                    // jumps at once.
                    if (mView.InitParams.ViewFleetId == FleetController.FleetId.ToString())
                    {
                        if (Pos == Vector2.zero)
                        {
                            mPendingViewSwitch = true;
                            FleetController.OnPosChanged += ProcessPendingView;
                            // Point to the current position and wait for position changed event
                            mView.MetaInitParamsProcessed = true;
                        }
                        else if (mView.ScrollCamera == null)
                        {
                            //if the view wasn't created, save the object for when that happens
                            mView.SelectedViewTarget = this;
                        }
                        else
                        {
                            //if the view was created, jump to the object
                            mView.ScrollToMetaObject(this, 0f);
                            mView.MetaInitParamsProcessed = true;
                        }
                    }
                }

                OnFleetSelected(FleetController.IsSelected);

                // Restores camera following when FleetManager still lists this fleet as followed.
                if (FleetManager.Inst.IsFollowFleet(FleetController))
                {
                    FollowObject();
                }
            }
            else if (FleetController != null && !FleetController.IsOwnedByLocalPlayer)
            {
                // Removing before adding keeps a single subscription if this runs more than once
                // for the same visual.
                FleetManager.Inst.OnFleetSelected -= HandleOnPlayerFleetSelected;
                FleetManager.Inst.OnFleetSelected += HandleOnPlayerFleetSelected;

                HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
            }

            mTimeInit = Time.time;
        }

        private bool mPendingViewSwitch;

        /// <summary>
        /// Runs on the first position update after a deferred view switch, scrolls the camera to
        /// the fleet, then unsubscribes so it fires only once.
        /// </summary>
        private void ProcessPendingView(Vector2 pos)
        {
            mView.MetaInitParamsProcessed = true;

            mView.ScrollToMetaObject(this, 0f);

            FleetController.OnPosChanged -= ProcessPendingView;
            mPendingViewSwitch = false;
        }

        float mTimeInit;

        /// <summary>
        /// Queues the effects dialog under a key built from Id. The early return blocks new
        /// requests once the dialog exists, but requests made before the first load completes can
        /// still overlap, which OnEffectsLoaded handles.
        /// </summary>
        private void CreateSelectedVisual()
        {
            if (mEffectsUI != null) return;

            Singleton<UIManager>.Inst.QueueDialog("MetaUI_" + Id, "UIAssets/Prefabs/UI/MetaHUD/FleetEffects.prefab",
                Call<GameObject>.Make(new Delegate<GameObject>(OnEffectsLoaded)), RootView.LAYER_SCENE, 1);
        }

        /// <summary>
        /// Replaces any existing effects dialog with the loaded one and binds it to this visual. If
        /// FleetManager's current selection already refers to this fleet's controller, the dialog
        /// is selected immediately, since selection may have happened before the load finished.
        /// </summary>
        private void OnEffectsLoaded(object obj)
        {
            if (mEffectsUI != null)
            {
                mEffectsUI.GetComponent<DialogController>().Close();
            }

            // The callback argument must be a GameObject carrying a FleetEffectsController.
            mEffectsUI = (obj as GameObject).GetComponent<FleetEffectsController>();
            mEffectsUI.Target = this;

            if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null &&
                Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet == FleetController)
            {
                mEffectsUI.Select();
            }
        }

        /// <summary>
        /// Null until OnEffectsLoaded runs; Dispose closes its dialog.
        /// </summary>
        public FleetEffectsController mEffectsUI = null;

        /// <summary>
        /// Movement and target lines
        /// </summary>
        public void InitMovementLines()
        {
            // Each shape is requested only while its field is null; the callbacks fill the fields,
            // so a second call before they arrive issues another request.
            if (mMovementLine == null)
            {
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/fleetmovement/moving.txt", "solarsystem+1",
                                              Call<GfxShape>.Make(new Delegate<GfxShape>(OnMovementLineLoad)), 0);
            }

            if (mTargetLine == null)
            {
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/fleetmovement/target.txt", "solarsystem+1",
                                              Call<GfxShape>.Make(new Delegate<GfxShape>(OnTargetLineLoad)), 0);
            }
        }

        private void OnMovementLineLoad(GfxShape shape)
        {
            // InitMovementLines runs from both RegisterForControllerEvents and OnConstDataLoaded,
            // so a shape may already be stored and is disposed before the new one replaces it. The
            // line starts collapsed and hidden until UpdateMovementLine draws it.
            Disposable.SafeDispose(ref mMovementLine);

            shape.SetLine(0f, 0f, 0f, 0f);
            mMovementLine = shape;
            mMovementLine.Visible = false;
        }

        private void OnTargetLineLoad(GfxShape shape)
        {
            Disposable.SafeDispose(ref mTargetLine);
            shape.SetLine(0f, 0f, 0f, 0f);

            mTargetLine = shape;
            mTargetLine.Visible = false;
        }

        /// <summary>
        /// Called from GfxUpdate only while an owned fleet is moving. The line runs from the fleet
        /// to EndPos when there is no action node or a target is set, and to the action node's
        /// world position otherwise.
        /// </summary>
        private void UpdateMovementLine()
        {
            if (mMovementLine != null)
            {
                mMovementLine.Visible = FleetController.IsSelected;

                if (FleetController.IsSelected)
                {
                    // Dead reckoning using frame time, since the animated fleet position and target position are
                    // two different things.  The actual gfx component doesn't deal with animating 
                    // between updates on the network.
                    float dt = TimeManager.GetDt();

                    if (ActionNode == null || FleetController.Target != null)
                    {
                        DrawLineGfx(mMovementLine, Pos.x, Pos.y, FleetController.EndPos.x, FleetController.EndPos.y);
                    }
                    else
                    {
                        DrawLineGfx(mMovementLine, Pos.x, Pos.y, ActionNode.WorldPosition.x, ActionNode.WorldPosition.y);
                    }

                    mMovementLine.Update(dt);
                }
            }
        }

        /// <summary>
        /// Shows the target line only for a selected fleet with a target whose EndPos differs from
        /// its position, and hides it in every other case. When the line is missing or TargetId is
        /// "1", visibility is left as it was.
        /// </summary>
        private void UpdateTargetLine()
        {
            if (mTargetLine != null && FleetController.TargetId != "1")
            {
                if (FleetController.IsSelected && FleetController.Target != null)
                {
                    if (!FleetController.EndPos.Equals(Pos))
                    {
                        mTargetLine.Visible = true;

                        // Dead reckoning using frame time, since the animated fleet position and target position are
                        // two different things.  The actual gfx component doesn't deal with animating 
                        // between updates on the network. 
                        float dt = TimeManager.GetDt();

                        // The end point is the fleet position plus the view's closest-vector
                        // offset to the target, not the target's raw position.
                        Vector2 targetDiff = Singleton<RootView>.Inst.CurrentView.CalculateClosestVector(FleetController.Target.Pos, Pos);
                        Vector2 trueTargetPos = new Vector2(Pos.x + targetDiff.x, Pos.y + targetDiff.y);

                        DrawLineGfx(mTargetLine, Pos.x, Pos.y, trueTargetPos.x, trueTargetPos.y);

                        mTargetLine.Update(dt);

                        return;
                    }
                }

                mTargetLine.Visible = false;
            }
        }

        /// <summary>
        /// Converts both world endpoints to display coordinates through the current view before
        /// setting the line, so callers pass map positions.
        /// </summary>
        private void DrawLineGfx(GfxShape line, float startX, float startY, float endX, float endY)
        {
            Vector2 start = Vector2.zero;
            Vector2 end = Vector2.zero;

            Singleton<RootView>.Inst.CurrentView.ToDisplayPos(startX, startY, out start.x, out start.y);
            Singleton<RootView>.Inst.CurrentView.ToDisplayPos(endX, endY, out end.x, out end.y);

            line.SetLine(start.x, start.y, end.x, end.y);
        }

        /// <summary>
        /// For owned fleets, updates drag permission, the stop effect, action node visibility and
        /// move and stop sounds. Every state change also hides both lines and the action node;
        /// GfxUpdate redraws the movement line on the next frame if the fleet is moving.
        /// </summary>
        private void OnActivityStateChanged(string oldState, string newState)
        {
            MetaFleetController mfleet = FleetController;

            if (mfleet.IsOwnedByLocalPlayer)
            {
                if (mfleet.IsSelected && ActionNode != null)
                {
                    ActionNode.Draggable = mfleet.IsAvailableForInteraction();
                }

                if (newState == "idle" && oldState != "idle")
                {
                    PlayEffect(FX_STOP);
                }

                // Entering battle with a target hides the action node and clears the hostile tag;
                // any other transition shows the node when there is one.
                if (newState == STATE_BATTLE && FleetController.Target != null)
                {
                    DisplayHostileSelection(false);
                    if (ActionNode != null)
                    {
                        ActionNode.Visible = false;
                    }
                }
                else if (ActionNode != null)
                {
                    ActionNode.Visible = true;
                }

                // Leaving idle cancels a pending stop sound. Example: a move that stops at t=20.00
                // and restarts at t=20.05 plays the turn variant, because 0.05 is under 0.1. The
                // 0.01-second check against mTimeInit skips the move sound right after setup.
                if (newState != "idle" && oldState == "idle")
                {
                    mDelayStopSound = false;

                    if (newState == "move")
                    {
                        if (Time.time - mTimeInit > 0.01f)
                        {
                            PlayMoveSound(RenderPos, Time.time - mLastMoveStopTime < 0.1f);
                        }

                        mLastMoveTime = Time.time;
                    }

                    StopEffect(FX_STOP);
                }
                else if (newState == "idle" && oldState == "move")
                {
                    // Stopping from a move defers the stop sound to GfxUpdate, so a move that
                    // starts within 0.1 seconds can cancel it.
                    mLastMoveStopTime = Time.time;
                    mDelayStopSound = true;
                }

                if (mMovementLine != null)
                {
                    mMovementLine.Visible = false;
                    if (mTargetLine != null) mTargetLine.Visible = false;

                    mView.HideFleetActionNode(this);
                }
            }

            // Called for every fleet, owned or not, after the ownership-specific handling.
            UpdateState();
        }

        /// <summary>
        /// Health changes can move a fleet into or out of the valid-target rule, which excludes
        /// fleets with no health.
        /// </summary>
        private void HandleOnHealthChanged(float value)
        {
            HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
        }

        private void HandleOnGuardBase(string targetId)
        {
        }

        /// <summary>
        /// Has no effect on fleets owned by the local player.
        /// </summary>
        public void DisplayHostileSelection(bool toggle)
        {
            if (FleetController.IsOwnedByLocalPlayer) return;

            if (toggle)
            {
                PlayEffect(FX_HOSTILE);
            }
            else
            {
                StopEffect(FX_HOSTILE);
            }
        }

        /// <summary>
        /// The effect is placed at the controller's position, while the sound uses RenderPos.
        /// </summary>
        private void OnWarpOut(float progress, float duration)
        {
            if (duration <= 5000f)
            {
                // medium and short warp
                mView.AddEffect(META_EFFECT_WARP_OUT, FleetController.Pos);
            }
            else
            {
                // long warp
                mView.AddEffect(META_EFFECT_WARP_10, FleetController.Pos);
            }

            PlayWarpOutSound(RenderPos);
        }

        /// <summary>
        /// Static, so one sound parameter object is fetched once and shared by every fleet, with
        /// its position reset before each play.
        /// </summary>
        private static SoundInitParams mSoundInitParams_WarpOut;

        private void PlayWarpOutSound(Vector2 pos)
        {
            if (mSoundInitParams_WarpOut == null)
            {
                mSoundInitParams_WarpOut = Singleton<AudioEngine>.Inst.GetSoundFromEventName("ship_warp_out");
            }

            if (mSoundInitParams_WarpOut != null)
            {
                mSoundInitParams_WarpOut.SetPos(MathUtils.ToVector3(pos));

                Singleton<AudioEngine>.Inst.Play(mSoundInitParams_WarpOut);
            }
        }

        /// <summary>
        /// Per-instance cache fetched with this visual as the owner, unlike the shared warp-out
        /// parameters.
        /// </summary>
        SoundInitParams mSoundInitParams_FleetExplode;

        private void PlayExplosionSound(Vector2 pos)
        {
            if (mSoundInitParams_FleetExplode == null)
            {
                mSoundInitParams_FleetExplode = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipexplosion", this);
            }

            if (mSoundInitParams_FleetExplode != null)
            {
                mSoundInitParams_FleetExplode.SetPos(MathUtils.ToVector3(pos));
                Singleton<AudioEngine>.Inst.Play(mSoundInitParams_FleetExplode);
            }
        }

        SoundInitParams mSoundInitParams_FleetSelect;
        SoundInitParams mSoundInitParams_UIFleetMove;
        SoundInitParams mSoundInitParams_MoveStop;

        /// <summary>
        /// Time.time stamps used to pick the turn sound and the stop-sound voice confirmation.
        /// </summary>
        float mLastMoveTime = 0f;
        float mLastMoveStopTime = 0f;

        /// <summary>
        /// Only the selected owned fleet reacts: it plays the destination click, shows the action
        /// node and moves it to the new end point.
        /// </summary>
        private void OnMove(Vector2 startPoint, Vector2 endPoint)
        {
            if (FleetController.IsOwnedByLocalPlayer && FleetController.IsSelected)
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectdestination", null));

                mView.ShowFleetActionNode(this);

                UpdateActionNode();
            }
        }

        private void OnTarget()
        {
            if (FleetController.IsOwnedByLocalPlayer && FleetController.IsSelected)
            {
                mView.ShowFleetActionNode(this);
                UpdateActionNode();
            }
        }

        /// <summary>
        /// Does nothing unless the fleet is owned, selected and has a node. Without a target, the
        /// node sits at EndPos and shows only while the activity state is "move"; with a target, it
        /// tracks the target's entity and stays visible.
        /// </summary>
        private void UpdateActionNode()
        {
            if (FleetController != null &&
                FleetController.IsOwnedByLocalPlayer &&
                FleetController.IsSelected &&
                ActionNode != null)
            {
                if (FleetController.Target == null)
                {
                    ActionNode.SetWorldPosition(FleetController.EndPos, true);

                    if (GetMetaObjectController.ActivityState != "move")
                    {
                        ActionNode.Visible = false;
                    }
                    else
                    {
                        ActionNode.Visible = true;
                    }
                }
                else
                {
                    ActionNode.TrackingEntity = mView.GetEntityFromController(FleetController.Target);

                    ActionNode.Visible = true;
                }
            }
        }

        private MetaUI.MetaActionNode mActionNode;

        /// <summary>
        /// Set when an owned fleet goes from move to idle; GfxUpdate clears it after playing the
        /// stop sound or when the fleet leaves idle again.
        /// </summary>
        bool mDelayStopSound = false;

        /// <summary>
        /// Applies the transition effects first, then the effect for the new state alone. Example:
        /// 2 to 1 stops FX_WARN and FX_CHASE, re-checks the valid-target tag for fleets not owned
        /// locally, then plays FX_PATROL. 1 to 2 stops the valid-target and patrol tags and plays
        /// FX_WARN.
        /// </summary>
        private void HandleOnAggressionStateChange(int oldState, int newState, string targetId)
        {
            if (oldState == 1 &&
                newState == 2)
            {
                StopEffect(FX_VALID_TARGET);
                StopEffect(FX_PATROL);

                PlayEffect(FX_WARN);
            }
            else if (oldState == 2 &&
                     newState == 2)
            {
                StopEffect(FX_VALID_TARGET);
                StopEffect(FX_WARN);

                PlayEffect(FX_CHASE);
            }
            else if (oldState == 2 &&
                     (newState == 1 ||
                      newState == 0))
            {
                StopEffect(FX_WARN);
                StopEffect(FX_CHASE);

                if (!FleetController.IsOwnedByLocalPlayer)
                {
                    HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
                }
            }

            if (newState == 1)
            {
                PlayEffect(FX_PATROL);
            }
            else if (newState == 0)
            {
                StopEffect(FX_PATROL);
            }
        }

        /// <summary>
        /// After the base render, the name visual shows only when the current display is visible,
        /// the object is not hidden and its sector is visible.
        /// </summary>
        public override void Render(float posX, float posY)
        {
            base.Render(posX, posY);

            if (mStaticVisual != null)
            {
                mStaticVisual.Visible = mCurrentDisplay != null && mCurrentDisplay.Visible && !IsHidden && IsSectorObjectVisible;

                // When StaticUrlZoomCutOff is below 99990, the view's FleetTextVisible setting
                // also gates the label, and its color is chosen by ownership first, then alliance.
                if (StaticUrlZoomCutOff < 99990f)
                {
                    mStaticVisual.Visible = mStaticVisual.Visible && mView.FleetTextVisible;
                    // Change the fleet name color
                    if (FleetController.IsOwnedByLocalPlayer)
                    {
                        mStaticVisual.Color = mView.FleetTextColorPlayer;
                    }
                    else // is enemy
                    {
                        if (GetMetaObjectController.IsAlliedWithLocalPlayer)
                        {
                            mStaticVisual.Color = mView.FleetTextColorAllied;
                        }
                        else
                        {
                            mStaticVisual.Color = mView.FleetTextColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame work for owned fleets only, done before the base update.
        /// </summary>
        public override void GfxUpdate(float posX, float posY)
        {
            if (FleetController.IsOwnedByLocalPlayer)
            {
                if (FleetController.ActivityState == "move")
                {
                    UpdateMovementLine();

                    UpdateTargetLine();
                }
                else if (mDelayStopSound)
                {
                    // we wanted to call the stop sound, but wanted to wait to make sure that a new move sound didn't get posted in the next 100ms or so
                    if (FleetController.ActivityState != "idle")
                    {
                        mDelayStopSound = false;
                    }
                    else if (Time.time - mLastMoveStopTime > 0.1f)
                    {
                        // Example: a move started at t=10 and stopped at t=80 plays the stop sound
                        // on the first frame after t=80.1, with the destination voice line because
                        // 80.1 minus 10 exceeds 60 seconds.
                        PlayStopSound(RenderPos, Time.time - mLastMoveTime > 60);
                        mDelayStopSound = false;
                    }
                }
            }

            base.GfxUpdate(posX, posY);
        }

        /// <summary>
        /// Forwards selection changes to the view and the effects dialog; ignored for fleets the
        /// local player does not own.
        /// </summary>
        public void OnFleetSelected(bool selected)
        {
            if (!FleetController.IsOwnedByLocalPlayer)
            {
                return;
            }

            if (selected)
            {
                if (mView != null)
                {
                    mView.OnFleetSelected(this);
                }

                if (mEffectsUI != null)
                {
                    mEffectsUI.Select();
                }
            }
            else
            {
                mView.OnFleetSelected(null);

                if (mEffectsUI != null)
                {
                    mEffectsUI.Deselect();
                }
            }
        }

        /// <summary>
        /// Every path returns true. While an escort is pending, the base selection runs instead.
        /// Otherwise an owned fleet is selected in FleetManager and its ProxyFleet becomes the
        /// context menu controller, while any other fleet hands its own controller to the context
        /// menu.
        /// </summary>
        public override bool MetaObjectSelect()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "FleetObjectSelect";

            if (mView != null)
            {
                if (!Singleton<FleetManager>.Inst.HasPendingEscort)
                {
                    if (FleetController.IsOwnedByLocalPlayer)
                    {
                        Singleton<FleetManager>.Inst.SelectFleet(FleetController.FleetId.ToString());
                    }

                    mView.OnNewContextMenuTarget(this);

                    if (FleetController.IsOwnedByLocalPlayer)
                    {
                        PlayFleetSelectSound();
                        ProxyFleet currentProxy = Singleton<FleetManager>.Inst.GetFleetFromBaseId(FleetController.FleetId.ToString());
                        Singleton<RootView>.Inst.SetContextMenuController(currentProxy);
                    }
                    else
                    {
                        Singleton<RootView>.Inst.SetContextMenuController(GetMetaObjectController);
                    }
                }
                else
                {
                    base.MetaObjectSelect();
                }
            }

            return true;
        }

        /// <summary>
        /// Caches the select sound on first use, plays it at Pos and adds the fleet-select voice
        /// line at RenderPos.
        /// </summary>
        public void PlayFleetSelectSound()
        {
            if (mSoundInitParams_FleetSelect == null)
            {
                mSoundInitParams_FleetSelect = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectfleet", this);
            }

            mSoundInitParams_FleetSelect.SetPos(MathUtils.ToVector3(Pos));
            Singleton<AudioEngine>.Inst.Play(mSoundInitParams_FleetSelect);

            Singleton<VoiceActor>.Inst.Play(VoiceActorInt, "vofleetselect", this, MathUtils.ToVector3(RenderPos));
        }

        /// <summary>
        /// Used for fleets' action nodes
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public override bool OnInputChanged(int action)
        {
            // Only an owned fleet available for interaction claims action 28 for its action node;
            // every other input goes to the base handler.
            if ((FleetController != null) &&
                (FleetController.IsOwnedByLocalPlayer) &&
                 IsActivateNode(action) && FleetController.IsAvailableForInteraction())
            {
                return ActivateNode();
            }

            return base.OnInputChanged(action);
        }

        /// <summary>
        /// Acts only when this fleet is not selected and another, interactable fleet is. An owned
        /// fleet becomes the target of FleetManager's pending escort; any other fleet opens the
        /// action node when it becomes the context menu target.
        /// </summary>
        public override bool MetaObjectAltSelect()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "DefaultMetaObjectSelect";

            if (mView != null && !FleetController.IsSelected &&
                Singleton<FleetManager>.Inst.CurrentSelectedFleet != null &&
                Singleton<FleetManager>.Inst.CurrentSelectedFleet.IsAvailableForInteraction())
            {
                if (FleetController.IsOwnedByLocalPlayer)
                {
                    Singleton<FleetManager>.Inst.ProcessPendingEscort(FleetController);
                }
                else if (mView.OnNewContextMenuTarget(this))
                {
                    // just open the action node
                    mView.OnActionNodeTarget(this);
                }
            }

            return true;
        }

        private bool IsActivateNode(int action)
        {
            return action == 28;
        }

        /// <summary>
        /// Returns true whether or not the node activates. Input that has not been dragged only
        /// records the reason. A drag selects this fleet if needed, locks input to the action node,
        /// shows it and starts dragging at the current pointer position.
        /// </summary>
        public bool ActivateNode()
        {
            if (Singleton<InputManager>.Inst.HasBeenDragged())
            {
                if (!FleetController.IsSelected)
                {
                    Singleton<FleetManager>.Inst.SelectFleet(FleetController.FleetId.ToString());
                    mView.OnFleetSelected(this);
                }

                if (ActionNode != null)
                {
                    Singleton<InputManager>.Inst.LastProcessedAction = "Activate Node: triggered";
                    Singleton<InputManager>.Inst.SetLocked(ActionNode);

                    ActionNode.Visible = true;
                    ActionNode.NodeDrag(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                }
            }
            else
            {
                Singleton<InputManager>.Inst.LastProcessedAction = "Activate Node: Not moved enough to trigger";
            }

            return true;
        }


        /// <summary>
        /// The depleted line needs a CollectCargo message within 0.1 seconds of the depletion time
        /// stored by OnRemove.
        /// </summary>
        public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
        {
            if (message == ObjectController.MessageForView.CargoFull)
            {
                Singleton<VoiceActor>.Inst.Play(VoiceActorInt, "vofleetcargofull", this, MathUtils.ToVector3(RenderPos));
            }

            if (message == ObjectController.MessageForView.CollectCargo &&
                (Time.time - Singleton<RootView>.Inst.TimeFleetDepleted < 0.1f))
            {
                Singleton<VoiceActor>.Inst.Play(VoiceActorInt, "vofleetcargodepleted", this, MathUtils.ToVector3(RenderPos));
            }
        }

        /// <summary>
        /// Both voice actor values come straight from the controller.
        /// </summary>
        public int VoiceActorInt
        {
            get
            {
                return FleetController.VoiceActorInt;
            }
        }

        public string VoiceActorString
        {
            get
            {
                return FleetController.VoiceActorString;
            }
        }

        /// <summary>
        /// Handles the voiceactor and sizeCategory keys by comparing against this fleet's values;
        /// other keys fall through to the base.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch (key)
            {
                case "voiceactor":
                    return value == VoiceActorString;
                case "sizeCategory":
                    return value == FleetController.GetSizeCategory();
            }

            return base.HasAudioProperty(key, value);
        }

        /// <summary>
        /// Fetches fresh sound parameters on each call instead of caching them, choosing the turn
        /// sound when turning is true. The move voice line plays at the same position.
        /// </summary>
        public void PlayMoveSound(Vector3 pos, bool turning = false)
        {
            Singleton<VoiceActor>.Inst.Play(VoiceActorInt, "vofleetmove", this, pos);

            if (turning)
            {
                mSoundInitParams_UIFleetMove = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmoveturn", this);
            }
            else
            {
                mSoundInitParams_UIFleetMove = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmovestart", this);
            }

            mSoundInitParams_UIFleetMove.SetPos(pos);
            Singleton<AudioEngine>.Inst.Play(mSoundInitParams_UIFleetMove);
        }

        /// <summary>
        /// The voice confirmation plays first when requested; the stop sound parameters are cached
        /// after the first call.
        /// </summary>
        public void PlayStopSound(Vector2 pos, bool voConfirmation = false)
        {
            if (voConfirmation)
            {
                Singleton<VoiceActor>.Inst.Play(VoiceActorInt, "voshipdestinationreached", this);
            }

            if (mSoundInitParams_MoveStop == null)
            {
                mSoundInitParams_MoveStop = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmovestop", this);
            }

            mSoundInitParams_MoveStop.SetPos(pos);
            Singleton<AudioEngine>.Inst.Play(mSoundInitParams_MoveStop);
        }

        /// <summary>
        /// Opts fleets out of the base class's depth line.
        /// </summary>
        protected override bool RequiresDepthLine()
        {
            return false;
        }
    }
}
