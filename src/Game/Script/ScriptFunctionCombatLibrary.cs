using System;
using System.Linq;
using Lib.Engine.Script;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Controllers.Interfaces;
using Lib.Engine.Entity;
using UnityEngine;
using Game.Controllers.Combat;
using Lib.Core.Logging;
using Game.Entity.Combat;
using Lib.Engine.GameData;

namespace Game.Script
{
    /// <summary>
    /// Contains functions specifically for dealing with the Combat tutorial.
    /// 
    /// Currently based on <see cref="CombatTutorialView"/>.
    /// </summary>
    public sealed class ScriptFunctionCombatLibrary : ScriptFunctionLibrary
    {
        public const string NAME = "combat";

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionCombatLibrary));

        public override string Name { get { return NAME; } }

        public override void Init(ScriptInstance instance)
        {
            base.Init(instance);

            // Base resume, passes a resume to the server
            Register("resumeCombat", (Action) ResumeCombat);
            // Casts pick the Register overload, and through it the argument types the script is
            // parsed into.
            Register("resumeCombatId", (Action<int>) ResumeCombatId);

            // Map and combat setup
            Register("setParticipantNames", (Action<string, string>) SetParticipantNames);
            Register("setParticipantLevels", (Action<int, int>) SetParticipantLevels);
            Register("setCombatActionNodeDisabled", (Action<bool>) SetCombatActionNodeDisabled);

            // Selection and movement
            Register("selectAllShips", (Action) SelectAllShips);
            Register("deselectAllShips", (Action) DeselectAllShips);
            Register("selectShipEntity", (Action<string>) SelectShipEntity);
            Register("waitForShipSelect", (Action<string>) WaitForShipSelect);
            Register("limitSelectionToShip", (Action<string>) LimitSelectionToShip);
            Register("clearShipSelectionLimiter", (Action) ClearShipSelectionLimiter);
            Register("preventShipDeselect", (Action<bool>) PreventShipDeselect);
            Register("setMovementDisabled", (Action<bool>) SetMovementDisabled);
            Register("setSelectAllDisabled", (Action<bool>) SelectAllDisabled);
            Register("setRotationDisabled", (Action<bool>) SetRotationDisabled);
            Register("setGroupSelectionDisabled", (Action<bool>) SetGroupSelectionDisabled);
            Register("setDragSelectDisabled", (Action<bool>) SetDragSelectDisabled);

            // Detect entity movement actions
            Register("waitForEntityEnterGridSquare", (Action<string, int, int>) WaitForEntityEnterGridSquare);
            Register("waitForMoveCommandInGridSquare", (Action<CombatTutorialView.MovementType, int, int>) WaitForMoveCommandInGridSquare);
            
            // Detect rotate commands
            Register("waitForShipToRotate", (Action<float, float>) ((minAngle, maxAngle) => WaitForShipToRotate(minAngle, maxAngle, false)));
            Register("waitForShipToRotateAllowInvalid", (Action<float, float>) ((minAngle, maxAngle) => WaitForShipToRotate(minAngle, maxAngle, true)));
            Register("playTouchRotateSequence", (Action<string, string, string>) PlayTouchRotateSequence);
            Register("waitForShipToRotateAnyDir", (Action) WaitForShipRotateCommandAnyDir);

            // Detect attack
            Register("waitForAttack", (Action<string>) WaitForAttack);

            // Detect entity death
            Register("waitForEntityDeath", (Action<string>) WaitForEntityDeath);

            // UI Tweaks
            Register("hideShipArcs", (Action<bool>) HideShipArcs);
            Register("hideShipSelectionUI", (Action<bool>) HideShipSelectionUI);
            Register("enableAIToggle", (Action<bool>) EnableAIToggle);
            Register("disableEmptySpaceAction", (Action<bool>) DisableEmptySpaceAction);
            Register("forceAIUIState", (Action<bool>) ForceAIUIState);

            // The primary ship off all real life screenies of tutorials
            Register("setPrimarySelectedShip", (Action<string>) SetPrimarySelectedShip);
        }

        // Releases any pending callbacks
        public override void Dispose()
        {
            base.Dispose();
            // Runs the pending wait's unhook call even when no wait is active.
            if (mForcedResumeCall != null)
            {
                mForcedResumeCall();
                mForcedResumeCall = null;
            }
        }

        // Cancels any pending wait and releases its callbacks
        public override void OnForceResume()
        {
            base.OnForceResume();
            if (mSuspendReason != SuspendReason.None)
            {
                mSuspendReason = SuspendReason.None;
                if (mForcedResumeCall != null)
                {
                    mForcedResumeCall();
                }
            }

            // Discarded whether or not a wait was pending.
            mForcedResumeCall = null;
        }

        /// <summary>
        /// Calls into the controller to resume combat, picks the script up from where
        /// the combat tutorial stopped and continues onwards with the tutorial.
        /// </summary>
        private void ResumeCombat()
        {
            Singleton<RootView>.Inst.CombatControl.Comms.SendNextTutorialStep();
        }

        private void ResumeCombatId(int id)
        {
            Singleton<RootView>.Inst.CombatControl.Comms.SendNextTutorialStepID(id);
        }

        /// <summary>
        /// Once we are loaded into combat, set the enemy and player names.
        /// </summary>
        private void SetParticipantNames(string enemy, string player)
        {
            Singleton<RootView>.Inst.CombatControl.SetParticipantNamesForTutorial(enemy, player);
        }

        /// <summary>
        /// Once we are loaded into combat, set the enemy and player levels.
        /// </summary>
        private void SetParticipantLevels(int enemy, int player)
        {
            Singleton<RootView>.Inst.CombatControl.SetParticipantLevelsForTutorial(enemy, player);
        }

        // Selects ALL ships (on both sides) on screen, visually and in the control
        private void SelectAllShips()
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }
            view.SelectAllShips(true);
        }

        // Deselects any ships that are currently selected
        private void DeselectAllShips()
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }
            view.UnselectAllShips(true, null);
        }

        // Selects the ship with the given tutorialTag, triggering the select event
        private void SelectShipEntity(string tag)
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }

            var shipEntity = GetEntityByTag(tag) as Ship;
            if (shipEntity == null) { log.Error(LogPrefix(), "Unable to find ship: ", tag); return; }

            view.SelectShip(shipEntity, true, false, true);
        }

        // Waits for any ship to get selected.
        // Server will call this in the correct callback for any given tutorialTag
        //  that might need to be set (for about pages or stat info)
        private void WaitForShipSelect(string tag)
        {
            // Selections with other tags are ignored and the wait continues. The first selection
            // after dispose or after a forced resume only unsubscribes.
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            System.Action<Ship> callback = null;
            callback = (Ship ship) =>
            {
                if (this.IsDisposed || mSuspendReason != SuspendReason.WaitingForShipSelect)
                {
                    tutView.OnShipSelect -= callback;
                    tutView = null;
                    callback = null;
                    return;
                }

                if (ship != null && ship.ShipController != null)
                {
                    // The tag is compared exactly and case-sensitively, unlike GetEntityByTag,
                    // which ignores case.
                    if (callback != null && tutView != null &&
                        ship.ShipController.TutorialTag == tag)
                    {
                        tutView.OnShipSelect -= callback;
                        tutView = null;
                        callback = null;
                        mSuspendReason = SuspendReason.ResumeNextFrame;
                    }
                }
            };

            // Unsubscribes only if no matching selection has arrived yet.
            mForcedResumeCall = () =>
            {
                if (callback != null && tutView != null)
                {
                    tutView.OnShipSelect -= callback;
                    tutView = null;
                    callback = null;
                }
            };

            // State is set after subscribing and before suspending. A synchronous selection in
            // between would be ignored as not waiting.
            tutView.OnShipSelect += callback;
            mSuspendReason = SuspendReason.WaitingForShipSelect;
            mInstance.SuspendExecution();
        }

        // Limits ship selection to the specified ship
        private void LimitSelectionToShip(string tag)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.LimitedShipSelectionTag = tag;
        }

        // Clears the ship selection limiter if it is present
        private void ClearShipSelectionLimiter()
        {
            var tutView = GetView<CombatTutorialView>(false);
            if (tutView == null) { return; }

            tutView.LimitedShipSelectionTag = null;
        }

        // Sets whether to prevent ship deselection, TRUE to enable prevention, FALSE to disable
        private void PreventShipDeselect(bool prevented)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.PreventShipDeselect = prevented;
        }

        // Sets whether or not to allow movement input, TRUE to disable movement, FALSE to allow
        private void SetMovementDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.MovementDisabled = disabled;
        }

        // Sets whether or not to allow the Select All button function
        private void SelectAllDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.SelectAllDisabled = disabled;
        }

        // Sets whether or not to allow rotate input, TRUE to disable rotate, FALSE to allow
        private void SetRotationDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.RotateDisabled = disabled;
        }

        // Sets whether or not to allow group selection (multiple selected ships) input or not,
        //  TRUE to disable group selection, FALSE to allow
        private void SetGroupSelectionDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.GroupSelectionDisabled = disabled;
        }

        // Sets whether or not to prevent drag selection boxes
        private void SetDragSelectDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.DragSelectDisabled = disabled;
        }

        // Sets the combat action node to disabled for drag and drop
        private void SetCombatActionNodeDisabled(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }
            tutView.CombatNodeDragDisabled = disabled;
        }

        /// <summary>
        /// Sets the script to wait until a given entity enters a specified grid square.
        /// Server should have already selected the ship being tracked.
        /// </summary>
        private void WaitForEntityEnterGridSquare(string tag, int x, int y)
        {
            // Nothing is hooked here. InteralUpdateSuspended looks the entity up and checks its
            // position every update.
            mSuspendReason = SuspendReason.WaitingForEntityGridPos;
            mWaitTag = tag;
            mWaitPos = new Vector2(x, y);
            mInstance.SuspendExecution();
        }
        
        /// <summary>
        /// Sets the script to wait until we get a move command that targets
        /// a given grid square. Only Drag, MoveModeStart, or Move is accepted.
        /// </summary>
        private void WaitForMoveCommandInGridSquare(CombatTutorialView.MovementType movementMode, int xGridPos, int yGridPos)
        {
            // The view holds one CheckCanMoveShip delegate, so assigning it replaces any other
            // move check. A true result lets the move go through; false blocks it.
            var view = GetView<CombatTutorialView>();
            if (view == null) { return; }

            CombatTutorialView.CheckCanMoveShipDelegate callback = null;
            callback = (CombatTutorialView.MovementType mode, Vector2 mouseScreenPos) =>
            {
                log.Info(
                    "Recieved move callback. Mode: ", mode,
                    ", mouseScreenPos: ", mouseScreenPos,
                    ", IsDisposed: ", IsDisposed,
                    "\n\nCallstack:\n", Environment.StackTrace);

                // After dispose or completion, every move is let through.
                if (IsDisposed || callback == null || view == null) { return true; }
                // XXX: Worse-case, we get one call for the mode start, and another when we
                //  are dropping it. In that case, we will be expecting a move, but will
                //  get a rotate because we are still holding the finger down
                // We can just treat RotateStart as a move, but not support rotate for this function
                if (mode != movementMode && mode == CombatTutorialView.MovementType.RotateStart &&
                    movementMode == CombatTutorialView.MovementType.Move)
                {
                    // Remap to a movement restart start and continue
                    return true;
                }

                // Check our mode matches what we want
                // None or Any accept every mode
                if (mode == movementMode || movementMode == CombatTutorialView.MovementType.None ||
                    movementMode == CombatTutorialView.MovementType.Any)
                {
                    // Converts the touch to world space with the main camera, then to grid
                    // coordinates.
                    var pos = (Vector2) Camera.main.ScreenToWorldPoint(
                        new Vector3(mouseScreenPos.x, mouseScreenPos.y));
                    var gridCoords = view.Iso.getCartesianGridCoordinatesAt(pos, true);
                    // The int cast truncates toward zero. Coordinates (3.7, 2.2) match cell (3,
                    // 2), and -0.5 also counts as cell 0.
                    if ((int)gridCoords.x == xGridPos && (int)gridCoords.y == yGridPos)
                    {
                        view.CheckCanMoveShip = null;
                        view = null;
                        callback = null;
                        mSuspendReason = SuspendReason.ResumeNextFrame;
                        return true;
                    }
                }

                // Wrong mode or wrong cell is blocked, and the wait continues.
                return false;
            };

            mForcedResumeCall = () =>
            {
                if (view != null && callback != null)
                {
                    // Clears the view's delegate only if it is still this one, so a newer wait's
                    // callback survives.
                    if (view.CheckCanMoveShip == callback)
                    {
                        view.CheckCanMoveShip = null;
                    }
                }

                callback = null;
                view = null;
            };

            view.CheckCanMoveShip = callback;
            mInstance.SuspendExecution();
            mSuspendReason = SuspendReason.WaitingForMoveCommandInGridSquare;
        }

        /// <summary>
        /// Attaches a callback for waiting until the user has rotated the ship. Does not
        /// expect any specific angle (just a valid rotate command), and does not resume
        /// until the rotate command is received and the stopped callback is received
        /// </summary>
        private void WaitForShipRotateCommandAnyDir()
        {
            // Accepts the first rotate of any angle and resumes. The view's rotate delegate is
            // replaced, as with the move check.
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            CombatTutorialView.CheckCanRotateShipDelegate callback = null;
            callback = (float angle) =>
            {
                if (IsDisposed || callback == null || tutView == null) { return true; }

                // The angle arrives in radians, and 57.29578 degrees per radian converts it for
                // the log.
                log.Info(LogPrefix(), "[WaitForShipRotateCommandAnyDir] Recieved rotate callback: ", 57.29578f * angle);
                tutView.CheckCanRotateShip = null;
                callback = null;
                mSuspendReason = SuspendReason.ResumeNextFrame;
                return true;
            };

            mForcedResumeCall = () =>
            {
                if (tutView != null && callback != null)
                {
                    if (tutView.CheckCanRotateShip == callback)
                    {
                        tutView.CheckCanRotateShip = null;
                    }
                }

                callback = null;
                tutView = null;
            };

            tutView.CheckCanRotateShip = callback;
            mInstance.SuspendExecution();
            mSuspendReason = SuspendReason.WaitingForRotateCommand;
        }
        
        /// <summary>
        /// Attaches a callback for waiting until the user has rotated the ship within min-max
        /// rotate angles.
        /// </summary>
        private void WaitForShipToRotate(float minAngle, float maxAngle, bool allowInvalidCommands)
        {
            // Angles are in degrees within -180..180 and compared in radians against the view's
            // rotate angle. A true result lets the rotate through.
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            // Log the angles given
            if (minAngle > 180 || minAngle < -180 ||
                maxAngle > 180 || maxAngle < -180)
            {
                // Out-of-range bounds are clamped rather than rejected: 200 becomes 180 and -250
                // becomes -180.
                log.Error(LogPrefix(), "Angles must be between 180 and -180! Received Min: ", minAngle, ", Max: ", maxAngle);
                minAngle = Mathf.Clamp(minAngle, -180, 180);
                maxAngle = Mathf.Clamp(maxAngle, -180, 180);
            }

            // The rotation callback is what will be called by the CombatTutorialView when
            //  it is attempting to rotate the ship
            CombatTutorialView.CheckCanRotateShipDelegate callback = null;

            // Handle checking normal rotation angles (eg 0,90, -90, 180, -180, etc)
            if (minAngle >= 0 && maxAngle <= 0)
            {
                // If the angles are across the 180/-180 > 0 boundary, we need a special compare
                // Doing it this way allows us to have a range that crosses the boundary
                // Without missing angles in the middle of the range
                // eg -179 to 179
                //     Normal - 180 to -179 + 179 to 180
                //     Boundary - 178 to 180 + 179 + -178 to -180 (can also makesense as 180 to -178)
                log.Info(LogPrefix(), "Using rotation across the 180 to -180 boundary without going through zero. MinAngle: ", minAngle, ", MaxAngle: ", maxAngle);
                // minAngle >= 0 with maxAngle <= 0 is read as a range that wraps through ±180. Min
                // 170 and max -170 accept 170..180 and -180..-170 but not 0.
                float minAngleRads = minAngle * Mathf.Deg2Rad;
                float maxAngleRads = maxAngle * Mathf.Deg2Rad;
                callback = (float angle) =>
                {
                    if (IsDisposed || callback == null || tutView == null) { return true; }

                    log.Info(LogPrefix(), "[WaitForShipRotateCommand:Boundary] Recieved rotate callback: ", 57.29578f * angle);
                    // Exactly zero passes when either bound is zero. Min 90 and max 0 accept 0,
                    // anything from 90 up, and any negative angle.
                    if (angle == 0 && (minAngleRads == 0 || maxAngleRads == 0))
                    {
                        tutView.CheckCanRotateShip = null;
                        callback = null;
                        mSuspendReason = SuspendReason.ResumeNextFrame;
                        return true;
                    }
                    else if (angle < 0)
                    {
                        // Negative angles pass down to maxAngle, e.g. max -170 accepts -175 but
                        // not -160.
                        if (maxAngleRads >= angle)
                        {
                            tutView.CheckCanRotateShip = null;
                            callback = null;
                            mSuspendReason = SuspendReason.ResumeNextFrame;
                            return true;
                        }
                    }
                    else
                    {
                        if (minAngleRads <= angle)
                        {
                            tutView.CheckCanRotateShip = null;
                            callback = null;
                            mSuspendReason = SuspendReason.ResumeNextFrame;
                            return true;
                        }
                    }

                    // A rejected angle is still let through when allowInvalidCommands is set, but
                    // the wait continues.
                    return allowInvalidCommands;
                };
            }
            else
            {
                // Min and max are reordered, so (-30, -90) accepts -90..-30 inclusive.
                log.Info(LogPrefix(), "Checking normal rotation angles. MinAngle: ", minAngle, ", MaxAngle: ", maxAngle);

                // Normal angle compare
                float minAngleRads = Mathf.Min(minAngle, maxAngle) * Mathf.Deg2Rad;
                float maxAngleRads = Mathf.Max(minAngle, maxAngle) * Mathf.Deg2Rad;
                callback = (float angle) =>
                {
                    if (IsDisposed || callback == null || tutView == null) { return true; }

                    log.Info(LogPrefix(), "[WaitForShipRotateCommand:Normal] Recieved rotate callback: ", 57.29578f * angle);
                    if (angle >= minAngleRads && angle <= maxAngleRads)
                    {
                        tutView.CheckCanRotateShip = null;
                        callback = null;
                        mSuspendReason = SuspendReason.ResumeNextFrame;
                        return true;
                    }

                    return allowInvalidCommands;
                };
            }

            mForcedResumeCall = () =>
            {
                if (tutView != null && callback != null)
                {
                    if (tutView.CheckCanRotateShip == callback)
                    {
                        tutView.CheckCanRotateShip = null;
                    }
                }

                callback = null;
                tutView = null;
            };

            tutView.CheckCanRotateShip = callback;
            mInstance.SuspendExecution();
            mSuspendReason = SuspendReason.WaitingForRotateCommand;
        }

        // Explicit type with parse code for SetStringContextEvents
        private struct SetStringContextEvent
        {
            /// <summary>
            /// One context assignment parsed from "path:value". Exactly one colon is expected, so a
            /// value containing ':' fails the assert.
            /// </summary>
            private string mPath;
            private string mValue;

            internal SetStringContextEvent(string data)
            {
                var split = data.Split(':');
                DebugUtils.Assert(split.Length == 2, "Expected path:value, received: ", data);
                mPath = split[0];
                mValue = split[1];
            }

            internal void Execute()
            {
                log.Info("[SetStringContextEvent] Setting context. Path: ", mPath, ", Value: ", mValue);
                // Writes the value as a string at that path in the root context.
                Context.Root[mPath] = mValue;
            }
        }

        /// <summary>
        /// Does nothing until the user rotates the given ship. Before the rotate starts, eventsToRunOnPush
        /// are run. Once the user stops rotating, eventsToRunOnDir are run and the script is resumed.
        /// Currently used by the tutorial to display tool tip text before the user rotates and after the
        /// user rotates the ship.
        /// </summary>
        private void PlayTouchRotateSequence(string shipName, string waitForPush, string waitForDir)
        {
            // Without the tutorial view, the script still suspends but resumes next frame instead
            // of waiting.
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) {
                mInstance.SuspendExecution();
                mSuspendReason = SuspendReason.ResumeNextFrame;
                return;
            }

            // Find the ship before starting
            var entity = GetEntityByTag(shipName) as Ship;
            if (entity == null)
            {
                log.Error(LogPrefix(), "Unable to find ship entity: ", shipName);
                // A missing ship likewise resumes next frame instead of hanging the script.
                mSuspendReason = SuspendReason.ResumeNextFrame;
                mInstance.SuspendExecution();
                return;
            }

            // Split parsing/making event lists
            Func<string, SetStringContextEvent[]> eventsSplitter = (str) => {
                // Comma-separated list: "x:1,y:2" yields two events, applied in that order.
                var split = str.Split(',');
                var length = split.Length;
                var events = new SetStringContextEvent[length];
                for (int i = 0; i < length; i++) {
                    events[i] = new SetStringContextEvent(split[i]);
                }
                return events;
            };

            // Parse event path:value lists
            var eventsToRunOnPush = eventsSplitter(waitForPush);
            var eventsToRunOnDir = eventsSplitter(waitForDir);

            // IMPORTANT: The rotate end handler checks that this is non-null to
            //  know when to wait
            CombatTutorialView.CheckCanRotateShipDelegate rotateCommandCallback = null;
            // These handlers treat a null cleanup as finished and ignore later calls.
            Action shipHoldCallback = null;
            Action shipRotateCancelCallback = null;
            Action cleanup = () => 
            {
                log.Info(LogPrefix(), "Cleaning up ship rotate touch sequence callbacks");
                if (tutView != null && rotateCommandCallback != null)
                {
                     if (tutView.CheckCanRotateShip == rotateCommandCallback)
                    {
                        tutView.CheckCanRotateShip = null;
                    }
                }

                if (entity != null)
                {
                    // Only detaches handlers that were attached; all references are then dropped.
                    if (shipHoldCallback != null) { entity.OnDragRotateStart -= shipHoldCallback; }
                    if (shipRotateCancelCallback != null) { entity.OnDragRotateEnd -= shipRotateCancelCallback; }
                }

                tutView = null;
                entity = null;
                shipHoldCallback = null;
                shipRotateCancelCallback = null;
            };

            // The CombatTutorialView will actually wait until the user rotates a ship and then
            //  call the supplied rotateCommandCallback with the current angle
            // Once the user does this, we need to clean up and finalize the function
            rotateCommandCallback = (float angle) =>
            {
                if (cleanup == null)
                {
                    log.Error("Recieved rotate command after cleanup");
                    return true;
                }

                DebugUtils.Assert(mSuspendReason == SuspendReason.RunningTouchRotateSequence,
                    "Rotate command received but in the wrong state: ", mSuspendReason);
                log.Info(LogPrefix(), "[WaitForShipRotateCommandAnyDir] Recieved rotate callback: ", 57.29578f * angle);

                // State is set before cleanup so the next update resumes. Cleanup removes the
                // view's rotate check only if it is still this one.
                mSuspendReason = SuspendReason.ResumeNextFrame;
                // Minor hack on mutual recursion to get cleanup to let us go
                cleanup();
                cleanup = null;
                return true;
            };

            // Watch for rotate halt/start
            shipHoldCallback = () =>
            {
                if (cleanup == null)
                {
                    log.Error("Recieved rotate command after cleanup");
                    return;
                }

                // Runs on every drag-rotate start, not only the first.
                DebugUtils.Assert(mSuspendReason == SuspendReason.RunningTouchRotateSequence,
                    "Rotate command received but in the wrong state: ", mSuspendReason);
                log.Info(LogPrefix(), "Running hold context changes");
                foreach (var ev in eventsToRunOnPush)
                {
                    ev.Execute();
                }
            };

            // Watch for rotate cancels
            shipRotateCancelCallback = () =>
            {
                if (cleanup == null)
                {
                    log.Error("Recieved rotate command after cleanup");
                    return;
                }

                // Every drag-rotate end restores the on-dir context, so these events describe the
                // resting state.
                DebugUtils.Assert(mSuspendReason == SuspendReason.RunningTouchRotateSequence,
                    "Rotate command received but in the wrong state: ", mSuspendReason);
                log.Info(LogPrefix(), "Running cancel context changes");
                foreach (var ev in eventsToRunOnDir)
                {
                    ev.Execute();
                }
            };

            // Hook up the callbacks
            tutView.CheckCanRotateShip = rotateCommandCallback;
            entity.OnDragRotateStart += shipHoldCallback;
            entity.OnDragRotateEnd += shipRotateCancelCallback;

            // Cleanup on force resume
            mForcedResumeCall = cleanup;

            // Perform the first step
            foreach (var ev in eventsToRunOnDir)
            {
                // Applied once up front so the resting state shows before any touch.
                ev.Execute();
            }

            // Suspend the function
            mInstance.SuspendExecution();
            // Set after suspending. The handlers assert this state, so it must be in place before
            // any rotate event arrives.
            mSuspendReason = SuspendReason.RunningTouchRotateSequence;
        }

        /// <summary>
        /// Attaches a one time callback that waits until the user has recieved
        /// a command to fire the given weapon
        /// </summary>
        private void WaitForAttack(string tag)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            // The view matches the tag and invokes the callback, which sets ResumeNextFrame
            // whatever the current state is.
            tutView.SetAttackTargetCallback(tag, Call.Make(SetStateResumeNextFrame));
            mSuspendReason = SuspendReason.WaitingForEntityAttack;
            mInstance.SuspendExecution();
        }

        // Utility function for some delegates
        private void SetStateResumeNextFrame()
        {
            mSuspendReason = SuspendReason.ResumeNextFrame;
        }

        /// <summary>
        /// Waits until the given entity dies
        /// </summary>
        private void WaitForEntityDeath(string tag)
        {
            // A missing entity is logged and the script resumes next frame instead of waiting
            // forever.
            var entity = GetEntityByTag(tag) as ControlledEntity;
            if (entity == null)
            {
                log.Error(LogPrefix(), "Unable to find entity: ", tag);
                mSuspendReason = SuspendReason.WaitingForDeath;
                mInstance.SuspendExecution();
                SetStateResumeNextFrame();
                return;
            }

            mSuspendReason = SuspendReason.WaitingForDeath;
            mInstance.SuspendExecution();
            // Module controllers are checked before ship controllers. Any other controller type
            // only logs an error.
            var moduleControl = entity.Controller as CombatModuleController;
            if (moduleControl != null)
            {
                // If the object is already dead, skip waiting for it to die
                if (moduleControl.IsDead)
                {
                    // Already dead: resume next frame without subscribing.
                    SetStateResumeNextFrame();
                    return;
                }

                // Wait for it to die
                System.Action callback = null;
                callback = () => {
                    // The nulls make a second OnDeath invocation a no-op.
                    if (callback == null) { return; }
                    if (moduleControl == null) { return; }
                    moduleControl.OnDeath -= callback;
                    moduleControl = null;
                    callback = null;
                    // A death after dispose or a forced resume only unsubscribes.
                    if (!IsDisposed && mSuspendReason == SuspendReason.WaitingForDeath)
                    {
                        SetStateResumeNextFrame();
                    }
                };
                moduleControl.OnDeath += callback;

                mForcedResumeCall = () =>
                {
                    if (callback != null && moduleControl != null)
                    {
                        moduleControl.OnDeath -= callback;
                        callback = null;
                        moduleControl = null;
                    }
                };
            }
            else
            {
                var shipControl = entity.Controller as CombatShipController;
                if (shipControl != null)
                {
                    // If the object is already dead, skip waiting for it to die
                    if (shipControl.IsDead)
                    {
                        SetStateResumeNextFrame();
                        return;
                    }

                    // Wait for it to die
                    System.Action callback = null;
                    callback = () => {
                        if (callback == null) { return; }
                        if (shipControl == null) { return; }
                        shipControl.OnShipDeath -= callback;
                        shipControl = null;
                        callback = null;
                        if (!IsDisposed && mSuspendReason == SuspendReason.WaitingForDeath)
                        {
                            SetStateResumeNextFrame();
                        }
                    };
                    shipControl.OnShipDeath += callback;

                    mForcedResumeCall = () =>
                    {
                        if (callback != null && shipControl != null)
                        {
                            shipControl.OnShipDeath -= callback;
                            shipControl = null;
                            callback = null;
                        }
                    };
                }
                else
                {
                    log.Error(LogPrefix(), "Unsupported controller type: ", entity.Controller == null ? "null" : entity.Controller.GetType().Name);
                }
            }
        }

        // Sets the hidden state of ship arcs when selecting a ship in combat
        private void HideShipArcs(bool hidden)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.HideShipArcs = hidden;
        }

        // Sets the hidden state of the ship UI when selecting a ship in combat
        private void HideShipSelectionUI(bool hidden)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.HideShipSelectionUI = hidden;
        }

        // Allows the user to toggle AI commands or not
        private void EnableAIToggle(bool enabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.EnableAIToggle = enabled;
        }

        // Disables the default click action in combat view
        private void DisableEmptySpaceAction(bool disabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.EmptySpaceActionDisabled = disabled;
        }

        // Forces the AI toggle to the specified state
        private void ForceAIUIState(bool enabled)
        {
            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            tutView.ForceAIState(enabled);
        }

        // Gets the ship with the given tag and selects that as the primary ship, selects it if it isn't already
        private void SetPrimarySelectedShip(string tag)
        {
            var shipEntity = GetEntityByTag(tag) as Ship;
            if (shipEntity == null) { log.Error(LogPrefix(), "Unable to find ship: ", tag); return; }

            var tutView = GetView<CombatTutorialView>();
            if (tutView == null) { return; }

            if (!shipEntity.IsSelected)
            {
                tutView.SelectShip(shipEntity, true, false, true);
            }

            tutView.SetPrimarySelected(shipEntity);
        }

        // Gets a combat sub-module or ship by the specified tutorial tag
        public override Lib.Engine.Entity.Entity GetEntity(string[] id)
        {
            // Single-part ids are first tried as tutorial tags. Anything else, or a miss, falls
            // back to the base lookup.
            if (id.Length == 1)
            {
                var tutEntity = GetEntityByTag(id[0]);
                if (tutEntity != null)
                {
                    return tutEntity;
                }
            }

            return base.GetEntity(id);
        }

        // Finds an entity by its tutorial tag
        private Lib.Engine.Entity.Entity GetEntityByTag(string tag)
        {
            // Only do this while in combat
            var combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
            // Only searches while the current view is a CombatView. The first object whose
            // non-empty tag matches, ignoring case, wins.
            if (combatView != null && Singleton<RootView>.Inst.CombatControl != null)
            {
                // Iterate and compare tags
                foreach (var obj in Singleton<RootView>.Inst.CombatControl.FindAllObjectsOf<ITutorialTag>())
                {
                    if (!String.IsNullOrEmpty(obj.TutorialTag) &&
                        obj.TutorialTag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                    {
                        return combatView.GetEntityFromController(obj as ObjectController);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Called while suspended, resumes once the condition
        /// for the suspend reason is met.
        /// </summary>
        public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable)
        {
            if (mSuspendReason != SuspendReason.None)
            {
                if (InteralUpdateSuspended(dt))
                {
                    // The wait's own handler has already detached, so the forced-resume call is no
                    // longer needed.
                    mSuspendReason = SuspendReason.None;
                    mForcedResumeCall = null;
                    return ScriptUpdateState.Resume;
                }
            }

            return base.UpdateSuspended(dt, ref serverReturnVariable);
        }

        private bool InteralUpdateSuspended(float dt)
        {
            switch (mSuspendReason)
            {
            case SuspendReason.ResumeNextFrame:
                return true;
            case SuspendReason.WaitingForEntityGridPos:
            {
                // A missing or disposed entity logs an error on every update and keeps waiting.
                var entity = GetEntityByTag(mWaitTag);
                if (entity == null || entity.IsDisposed) { log.Error(LogPrefix(), "[WaitingForEntityGridPos] Unable to find entity: ", mWaitTag); return false; }

                var view = GetView<GameView>();
                if (view == null || view.IsDisposed || view.Iso == null) { return false; }
                
                // The center of the entity's area decides which cell it occupies.
                var entityPos = entity.AbsArea.center;
                var gridCoords = view.Iso.getCartesianGridCoordinatesAt(entityPos, false);
                return CompareGridPosition(mWaitPos.x, gridCoords.x) && CompareGridPosition(mWaitPos.y, gridCoords.y);
            }
            default:
                return false;
            }
        }

        // Compares the floored ints using the comparator value
        private bool CompareGridPosition(float targetPos, float compare)
        {
            // The target cell is floored. Target 3 accepts compare values from just above 2.91 to
            // just under 4.09, giving a 0.09 margin at each edge.
            targetPos = Mathf.Floor(targetPos);
            var compareFloor = Mathf.Floor(compare);

            if (compareFloor == targetPos)
            {
                return true;
            }
            // Only say its close to flooring
            // if its time to jump down or up a grid.
            else if (targetPos > compare)
            {
                // For testing above
                if (Math.Abs(compare - targetPos) < 0.09f)
                {
                    // Just below the cell, e.g. target 3 and compare 2.95.
                    return true;
                }
            }
            else if (Math.Abs(targetPos - compare) - 1.0f < 0.09f)
            {
                // Just past the cell's upper edge, e.g. target 3 and compare 4.05 gives 1.05 - 1 =
                // 0.05, under 0.09.
                return true;
            }
            return false;
        }

        private enum SuspendReason
        {
            None,
            ResumeNextFrame,
            WaitingForShipSelect,
            WaitingForEntityGridPos,
            WaitingForMoveCommandInGridSquare,
            WaitingForRotateCommand,
            WaitingForEntityAttack,
            WaitingForDeath,
            RunningTouchRotateSequence
        }
        
        /// <summary>
        /// Target tag and cell for WaitingForEntityGridPos.
        /// </summary>
        private string mWaitTag = String.Empty;
        private Vector2 mWaitPos = Vector2.zero;
        private SuspendReason mSuspendReason = SuspendReason.None;
        private Action mForcedResumeCall = null;
    }
}
