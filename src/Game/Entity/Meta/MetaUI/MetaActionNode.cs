/*
 * A draggable map marker that lets the player pick a destination point or a target entity for its
 * owner, such as a fleet. A small input state machine drives it: a drag starting near the press
 * point activates it and locks input to it. Drag moves turn it into Dragging and move it across
 * the map. The closing press either targets the hovered entity, raising OnTarget, or commits the
 * position, raising OnMove, and then releases the lock. NodeState picks the sprite: a move icon
 * for a point, or a move, attack or action icon for a tracked entity. Each LateUpdate keeps the
 * node attached to the tracked entity or the stored world position.
 */
using System;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using UnityEngine;
using Lib.Engine.Event;
using Lib.Engine.Audio;
using Lib.Core.Math;
using System.Runtime.CompilerServices;

namespace Game.Entity.Meta.MetaUI
{
    using Entity = Lib.Engine.Entity.Entity;

    public class MetaActionNode : MonoBehaviour, IKeyboardEvent, IEvent
    {

        public UISprite NodeSprite;

        public enum NODE_STATE
        {
            normal,
            target,
        };

        /// <summary>
        /// Setting this through NodeState refreshes the sprite each time, even when the value is
        /// unchanged.
        /// </summary>
        private NODE_STATE mNodeState = NODE_STATE.normal;

        public enum INPUT_STATE
        {
            Normal,
            Active,
            Dragging,
            DragRotating,
        };

        /// <summary>
        /// Scales applied only on handheld devices: large while the node is active, small after
        /// deactivation.
        /// </summary>
        protected static float LargeNodeSize = 2;
        protected static float SmallNodeSize = 0.5f;

        protected Entity mOwnerEntity;

        protected Entity mTrackingEntity;
        protected Entity mHoverEntity;

        /// <summary>
        /// Current step of the drag interaction, handled by OnInputChanged; Activate, NodeDrag and
        /// Deactivate move it between states.
        /// </summary>
        private INPUT_STATE mInputState = INPUT_STATE.Normal;
        private bool mDraggable = true;
        /// <summary>
        /// The last point chosen by dragging or SetWorldPosition. WorldPosition returns it even
        /// while an entity is being tracked.
        /// </summary>
        protected Vector2 mTargetWorldPosition = new Vector2();

        public event Action<Vector2> OnMove;
        public event Action<Entity> OnTarget;

        bool IEvent.OnInputChanged(int action)
        {
            // A hidden or locked node consumes no input, so the action passes on to other
            // handlers.
            if (Visible == false || Draggable == false)
            {
                return false;
            }

            // In Normal only an activation is handled. In Active a drag starts Dragging, while a
            // press ends the interaction without raising any event. In Dragging a press sets a
            // target or a position, depending on whether something is hovered.
            if (InputState == INPUT_STATE.Normal)
            {
                if (IsActivate(action))
                {
                    return Activate();
                }
            }
            else if (InputState == INPUT_STATE.Active)
            {
                if (IsNodeDrag(action))
                {
                    return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
                }
                else if (IsDeactivate(action))
                {
                    return Deactivate();
                }
            }
            else if (InputState == INPUT_STATE.Dragging)
            {
                if (IsNodeDrag(action))
                {
                    return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
                }

                if (IsSetTarget(action))
                {
                    return SetTarget();
                }

                if (IsSetPosition(action))
                {
                    return SetPosition();
                }
            }

            // A tap or click that did not activate the node is passed to the current game mode, so
            // the node does not swallow clicks aimed at what lies under it.
            if (InputState == INPUT_STATE.Normal)
            {
                if (IsClickThrough(action))
                {
                    return ClickThrough(action);
                }
            }

            return false;
        }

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

        //-------- LEGACY --------------
        void IEvent.OnDown() { }
        void IEvent.OnMove() { }
        void IEvent.OnUp() { }

        public NODE_STATE NodeState
        {
            get {
                return mNodeState;
            }
            set {
                mNodeState = value;
                // Refreshes the sprite to match the new state.
                UpdateState();
            }
        }

        public bool Draggable
        {
            get { return mDraggable;  }
            set
            {
                mDraggable = value;
                if (mDraggable == false)
                {
                    // Turning dragging off also releases any input lock the node holds, so a drag
                    // that is under way cannot keep input captured.
                    InputManager.Inst.UnlockMe(this);
                }
            }
        }

        public virtual float Scale
        {
            // Scales all three axes alike, so the sprite keeps its proportions.
            set { gameObject.transform.localScale = new Vector3(value, value, value); }
        }

        // Use this for initialization
        void Start()
        {
            // The node gets input actions only while registered; OnDestroy removes the
            // registration.
            InputManager.Inst.RegisterNGUIForActions(this);
        }

        void OnDestroy()
        {
            InputManager.Inst.UnregisterNGUIForActions(this);
        }

        public virtual void Dispose()
        {
            InputManager.Inst.UnlockMe(this);
        }

        public Entity OwnerEntity
        {
            get
            {
                return mOwnerEntity;
            }
            set
            {
                mOwnerEntity = value;
                if (mOwnerEntity == null)
                {
                    // With no owner the node is hidden, which also deactivates it through Visible.
                    Visible = false;
                }
            }
        }

        public virtual Entity TrackingEntity
        {
            get
            {
                return mTrackingEntity;
            }
            set
            {//change to attacking or returning
                mTrackingEntity = value;

                // Setting null just clears the entity and leaves NodeState unchanged.
                if (mTrackingEntity != null)
                {
                    MetaFleet fleet = OwnerEntity as MetaFleet;
                    // A voice line plays only when the owner is a fleet and the node is moving
                    // from normal to target, so a repeated target does not speak again.
                    if (fleet != null && NodeState != NODE_STATE.target)
                    {
                        
                        MetaObject obj = mTrackingEntity as MetaObject;
                        if (obj != null)
                        {
                            // Bookmarks get no voice line. The local player's own bases trigger
                            // the return line. Fleets and bases not owned by the local player
                            // trigger the attack line, and such planets trigger the planet enter
                            // line. Other owned objects stay silent.
                            if (obj is MetaBookmark)
                            {
                            } else if (obj is MetaBase && obj.GetMetaObjectController.IsOwnedByLocalPlayer)
                            {
                                VoiceActor.Inst.Play(fleet.VoiceActorInt, "vofleetreturntobase", fleet, MathUtils.ToVector3(fleet.RenderPos));
                            }
                            else if (obj.GetMetaObjectController.IsOwnedByLocalPlayer == false)
                            {
                                if (obj is MetaFleet || obj is MetaBase)
                                {
                                    VoiceActor.Inst.Play(fleet.VoiceActorInt, "vofleetattack", fleet, MathUtils.ToVector3(fleet.RenderPos));
                                }
                                else if (obj is MetaPlanet)
                                {
                                    VoiceActor.Inst.Play(fleet.VoiceActorInt, "vofleetplanetenter", fleet, MathUtils.ToVector3(fleet.RenderPos));
                                }
                            }
                        }
                    }

                    // Switching to target makes UpdateState choose the icon for the tracked
                    // entity.
                    NodeState = NODE_STATE.target;
                }
            }
        }

        public virtual Entity HoverEntity
        {
            get
            {
                return mHoverEntity;
            }
            set
            {
                // Null, the entity with id "root" and the node's own owner all count as no hover,
                // so dragging over them ends as a position rather than a target.
                if (value == null || value.Id == "root" || value == OwnerEntity)
                {
                    mHoverEntity = null;
                }
                else
                {
                    mHoverEntity = value;
                }
            }
        }

        public Vector2 WorldPosition
        {
            get { return mTargetWorldPosition; }
        }

        public Vector2 ScreenPosition
        {
            get
            {
                // Projects the stored world position through the main camera; the depth of the
                // result is dropped.
                return Camera.main.WorldToScreenPoint(WorldPosition);
            }
        }

        public virtual bool Visible
        {
            get { return NGUITools.GetActive(this); }
            set
            {
                NGUITools.SetActive(gameObject, value);

                if (value == false)
                {
                    // Hiding always deactivates, which resets the input state and releases the
                    // input lock.
                    Deactivate();
                }
            }
        }

        protected void LateUpdate()
        {
            if (Visible == false)
            {
                return;
            }

            // A tracked entity takes priority, so the node follows that entity's current position;
            // otherwise it stays at the stored world point.
            if (mTrackingEntity != null)
            {
                gameObject.AttachToWorldPosition(mTrackingEntity.Pos);
            }
            else
            {
                gameObject.AttachToWorldPosition(mTargetWorldPosition);
            }

            if (Visible == true && InputState == INPUT_STATE.Dragging)
            {
                Entity oldEntity = HoverEntity;
                // While dragging, hover comes from the current mode's input target, and the icon
                // is changed only when that entity changes.
                HoverEntity = EntityManager.Inst.CurrentMode.InputCurrentTarget;
                if (HoverEntity != oldEntity)
                {
                    SetIconForTarget(HoverEntity);
                }
            }
        }

        private void UpdateState()
        {
            switch (mNodeState)
            {
                case NODE_STATE.normal:
                    {
                        SetMoveIcon();
                        break;
                    }
                case NODE_STATE.target:
                    {
                        SetIconForTarget(TrackingEntity);
                        break;
                    }
            }
        }

        public void SetIconForTarget(Entity obj)
        {
            // Fleets and bases owned by the local player get the action icon, and those of anyone
            // else get the attack icon. Every other entity, including null, gets the move icon.
            if (obj is MetaFleet || obj is MetaBase)
            {
                if ((obj as MetaObject).GetMetaObjectController.IsOwnedByLocalPlayer)
                {
                    SetActionIcon();
                }
                else
                {
                    SetAttackIcon();
                }
            }
            else
            {
                SetMoveIcon();
            }
        }

        protected void SetMoveIcon()
        {
            NodeSprite.spriteName = "ui_icons_combat_move";
        }

        protected void SetAttackIcon()
        {
            NodeSprite.spriteName = "ui_icons_combat_attack";
        }

        protected void SetActionIcon()
        {
            NodeSprite.spriteName = "ui_icons_combat_strafe";
        }

        public void SetWorldPositionFromScreenPosition(Vector2 screenPosition)
        {
            Vector2 worldPoint = Camera.main.ScreenToWorldPoint(screenPosition);
            float newX, newY;
            // The main camera turns the screen point into a world point, and the current view then
            // maps it, together with the screen coordinates, into its own world coordinates.
            RootView.Inst.CurrentView.FromDisplayPos(worldPoint.x, worldPoint.y, screenPosition.x, screenPosition.y, out newX, out newY);
            SetWorldPosition(new Vector2(newX, newY)); //current view world point
        }

        /// <summary>
        /// assumes world co-ordinates
        /// </summary>
        public virtual void SetWorldPosition(Vector2 worldPosition, bool userTriggered = true)
        {
            gameObject.AttachToWorldPosition(worldPosition);

            // Choosing a point drops any tracked or hovered entity and switches the sprite back to
            // the move icon.
            TrackingEntity = null;
            HoverEntity = null;
           
            mTargetWorldPosition = worldPosition;
            NodeState = NODE_STATE.normal;
        }

        /********************************
        * Input Handling
        */
        public INPUT_STATE InputState
        {
            get { return mInputState; }
            protected set
            {
                mInputState = value;
            }
        }

        /*************************************
         * Is Input Action this object wants
         */
        protected bool IsClickThrough(int action)
        {
            // Tap and click both count, so touch and mouse input behave the same.
            return action == Action.SINGLE_TAP || action == Action.SINGLE_CLICK;
        }

        public virtual bool ClickThrough(int action)
        {
            EntityManager.Inst.CurrentMode.OnDown();
            // OnDown is sent before the action so the mode sees a complete press on whatever lies
            // under the node. The return of true marks the action as consumed.
            EntityManager.Inst.CurrentMode.OnInputChanged(action); // raise the event correctly on the new target
            return true;
        }

        protected virtual bool IsActivate(int action)
        {
            // Only a drag that starts less than 5 units from the press point activates the node: a
            // distance of 3 activates it, 5 does not.
            bool isActive = action == Action.SINGLE_DRAG_START && InputManager.Inst.GetDistanceFromDownPoint() < 5;
            return isActive;
        }

        public virtual bool Activate()
        {
            // Activation clears any previous target and hover, so the icon returns to move.
            TrackingEntity = null;
            HoverEntity = null;
            NodeState = NODE_STATE.normal;
            
            InputManager.Inst.LastProcessedAction = "Activate Node";
            InputState = INPUT_STATE.Active;
            // Locks input to this node so the following drag and press actions reach it;
            // Deactivate releases the lock.
            InputManager.Inst.SetLocked(this); //update animation?

            if (SystemInfo.deviceType == DeviceType.Handheld)
            {
                Scale = LargeNodeSize;
            }

            return true;
        }

        protected bool IsDeactivate(int action)
        {
            return action == Action.PRESS_DRAG;
        }
        
        public virtual bool Deactivate()
        {
            // Appends rather than replaces, so the action label keeps the step that led here, such
            // as "Set New Target Deactivate Node".
            InputManager.Inst.LastProcessedAction += " Deactivate Node";
            InputState = INPUT_STATE.Normal;
            HoverEntity = null;
            InputManager.Inst.UnlockMe(this); //update animation?

            if (SystemInfo.deviceType == DeviceType.Handheld)
            {
                Scale = SmallNodeSize;
            }

            return true;
        }

        protected bool IsNodeDrag(int action)
        {
            if (RootView.Inst.CurrentView is CombatView)
            {
                // Combat views use the plain drag action and other views the single drag action;
                // both require the pointer to have really moved.
                return action == Action.DRAG && InputManager.Inst.HasBeenDragged();
            }
            return action == Action.SINGLE_DRAG && InputManager.Inst.HasBeenDragged();
        }

        public virtual bool NodeDrag(Vector2 screenPosition)
        {
            InputManager.Inst.LastProcessedAction = "Drag Node";
            InputState = INPUT_STATE.Dragging;
            // Each drag step moves the node under the pointer and clears any tracked entity.
            SetWorldPositionFromScreenPosition(screenPosition);

            return true;
        }

        private bool IsSetTarget(int action)
        {
            return action == Action.PRESS_DRAG && HoverEntity != null;
        }

        public bool SetTarget()
        {
            InputManager.Inst.LastProcessedAction = "Set New Target";
            // Assigning the tracked entity may play a voice line and sets the target icon before
            // OnTarget fires.
            TrackingEntity = HoverEntity;

            if (OnTarget != null)
            {
                // Listeners receive the entity that was hovered when the press came.
                OnTarget(mTrackingEntity);
            }

            Deactivate();
            return true;
        }

        private bool IsSetPosition(int action)
        {
            return action == Action.PRESS_DRAG && HoverEntity == null;
        }

        public bool SetPosition()
        {
            InputManager.Inst.LastProcessedAction = "Set New Move Position";
            if (OnMove != null)
            {
                // Listeners receive the world position set by the last drag step.
                OnMove(mTargetWorldPosition);
            }
            // NodeState is reset before Deactivate, so the move icon shows after the node is
            // released.
            NodeState = NODE_STATE.normal;
            Deactivate();
            return true;
        }

        public bool OnKeyDown(KeyboardEvent k)
        {
            // Keys are never consumed by this node.
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        { 
            return false;
        }
    }
}
