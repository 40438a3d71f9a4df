/*
 * Drives a ship's on-screen combat action node: it turns input actions into move, attack, strafe
 * and rotate orders for its owning ship, and redraws the node each frame. IEvent.OnInputChanged
 * picks a handler from the current InputState and the action code. While a drag-rotate holds the
 * input lock, OnLockedUpdate and OnLockRemoved take over. OnUpdate must be called every frame. It
 * refreshes visibility, follows any tracked entity, resolves the hover target while dragging, and
 * then updates the icon and the end-direction arrow. SetWorldPosition resets the hover, tracking
 * and rotation-override state that the rest of the class reads.
 */
using UnityEngine;
using System;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Event;
using Game.Utils;
using Game.Entity.Meta.MetaUI;

namespace Game.Entity.Combat.CombatUI
{
    public sealed class CombatActionNode : MetaActionNode, IKeyboardEvent, IEvent
    {
        /// <summary>
        /// Distance in world units between the ship's Pos and the node's WorldPosition.
        /// UpdateVisibility uses it to hide or show the node, and SetMoveTarget uses it to turn a
        /// release near the ship into a cancel.
        /// </summary>
        private const float SHIP_TO_NODE_VISIBILITY_THRESHOLD = 30;
        
        private const float MINIMUM_NODE_SIZE_INCHES = .1f;
        
        /// <summary>
        /// Set only by a user-triggered SetWorldPosition and cleared whenever the node is hidden.
        /// Until it is set again, UpdateVisibility keeps the node hidden.
        /// </summary>
        [SerializeField]
        private bool UserCommandGiven;

        [SerializeField]
        private Transform RotateTarget;
        
        private DirectionalArrow mDirectionalArrow;
        
        private DirectionalArrow mEndDirectionArrow;

        private bool mIsDisposed;
        /// <summary>
        /// True under the Web_FB and Web_RTS schemes. While it is set, the Visible setter leaves
        /// the collider alone.
        /// </summary>
        private bool mControlSchemeDisableNodeCollider = false;

        /// <summary>
        /// Set by SetInitialWorldPos and cleared by SetWorldPosition. While it is set, Visible
        /// reports false and UpdateVisibility hides the node.
        /// </summary>
        private bool mIsInitialPos = false;
        
        /// <summary>
        /// Screen-space radius that the Scale setter computes. UpdateEndDirectionArrow uses it to
        /// place the arrow just outside the sprite.
        /// </summary>
        private float mRadius;
        /// <summary>
        /// When set, the end arrow points along mOverwriteServerRotation instead of a direction it
        /// derives itself. Every SetWorldPosition clears it.
        /// </summary>
        private bool mOverwriteServerRotationForEndArrow = false;
        private Vector2 mOverwriteServerRotation = Vector2.zero;
        
        private bool mIsPrimarySelected = false;


        public CombatActionNode()
        {
        }


        /// <summary>
        /// If the lock is taken away in the middle of a rotation, DragRotateEnd still runs, so the
        /// pending rotation is applied and the arrow is disposed. The state is then forced back to
        /// Normal in every case.
        /// </summary>
        bool IEvent.OnLockRemoved()
        {
            if (InputState == INPUT_STATE.DragRotating)
            {
                DragRotateEnd();
            }

            InputState = INPUT_STATE.Normal;

            return true;
        }

        void IEvent.OnLockedUpdate()
        {
            // While this node holds the input lock, the drag or the rotation follows the pointer
            // on every locked frame, not only when an action arrives.
            if (InputState == INPUT_STATE.Dragging)
            {
                NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                DragRotate();
            }
        }

        void IEvent.OnNGUIPress(Collider collider)
        {
        }

        void IEvent.OnNGUIEnd()
        {
        }

        bool IEvent.OnInputChanged(int action)
        {
            // Returning false means the action was not handled here.
            if (mIsDisposed || NodeSprite == null)
            {
                return false;
            }

            // A hidden node only takes input while it is already in a non-Normal state, so a drag
            // or rotation that started while it was visible can still finish.
            if (!Visible && InputState == INPUT_STATE.Normal)
            {
                return false;
            }

            // Ignore changes with a multi-touch (pinch up pinch down zooming)
            if (InputManager.Inst.NumberOfFingersDown > 1 ) 
            {
                // With two or more fingers down, the input is handed to the scroll camera by
                // locking it, and the node does nothing.
                InputManager.Inst.NGUIInput = InputManager.NGUI_STATE.None;
                InputManager.Inst.SetLocked(RootView.Inst.CurrentView.ScrollCamera);
                return false; 
            }
            // Only allow 1 node to be active on mobile
            else if (Gfx.Inst.QualitySettings.CurrentDevice == GfxQualitySettings.DeviceType.Mobile)
            { 
                // On mobile, a node whose ship is already selected only reacts if it is the
                // primary selected node.
                if(ShipOwner.IsSelected && ! mIsPrimarySelected )
                    return false;
            }
            
            // Dispatch depends on the state first and the action second. Within each state the
            // checks run in order, so the first predicate that matches wins. For example, while
            // Dragging, action 1 over a live enemy goes to SetAttackTarget before IsSetMoveTarget
            // is ever tested.
            if (InputState == INPUT_STATE.Normal)
            {
                if (IsActivate(action))
                {
                    return Activate();
                }
                else if (IsDragRotate(action))
                {
                    return DragRotate();
                }
                else if (IsNodeDrag(action))
                {
                    return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
                }
            }
            else if (InputState == INPUT_STATE.Active)
            {
                if (IsNodeDrag(action))
                {
                    return NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
                }
                else if (IsToggleStrafe(action))
                {
                    return ToggleStrafe(!ShipOwner.Strafe);
                }
                else if (IsDragRotate(action))
                {
                    return DragRotate();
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
                else if (IsSetAttackTarget(action))
                {
                    return SetAttackTarget();
                }
                else if (IsSetMoveTarget(action))
                {
                    return SetMoveTarget();
                }
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                if (IsDragRotate(action))
                {
                    return DragRotate();
                }
                else if (IsDragRotateEnd(action))
                {
                    return DragRotateEnd();
                }
            }

            return false;
        }
      
        private void Start()
        {
            // Registers for NGUI actions; OnDestroy undoes this registration and the scheme
            // subscription.
            InputManager.Inst.RegisterNGUIForActions(this);
            InitEndDirectionArrow();

            InputMap.OnSchemeChanged += new InputMap.ControlSchemeDelegate(OnControlSchemeChanged);
            // Calls the handler once for the scheme that is already active, because the event only
            // fires on later changes.
            OnControlSchemeChanged(InputMap.GetCurrentScheme());

            Scale = SmallNodeSize;
        }

        override public float Scale
        {
            set
			{
				// Work is skipped when the x scale already matches, so mRadius keeps its last
				// value until the scale actually changes.
				if (gameObject.transform.localScale.x != value)
	            {
	                gameObject.transform.localScale = new Vector3(value, value, value);
					
					if (NodeSprite != null)
					{
						// If no UIRoot is found, 768 is used as the reference size.
						float designedUIWidth = 768;
						GameObject go = NGUITools.GetRoot(gameObject);
						if ( go != null)
						{
							UIRoot root = go.GetComponent<UIRoot>();
							if( root != null)
							{
								designedUIWidth = root.manualHeight;
							}
						}
						// Half the sprite width, times the scale, times the ratio of screen height
						// to the UI reference size. For example, a width of 64, a scale of 1, a
						// screen height of 1536 and a manualHeight of 768 give 32 × 1 × 2 = 64
						// pixels.
						mRadius = NodeSprite.width / 2f * gameObject.transform.localScale.x * (Screen.height / designedUIWidth);
					}
				}
			}
        }

        public float Radius
        {
            get
            {
                return mRadius;
            }
        }


        private void OnControlSchemeChanged(ControlScheme cs)
        {
            GameInputMap.Scheme scheme = (GameInputMap.Scheme)cs.schemeId;
            if (scheme == GameInputMap.Scheme.Web_FB || scheme == GameInputMap.Scheme.Web_RTS)
            {
                if (!mControlSchemeDisableNodeCollider)
                {
                    mControlSchemeDisableNodeCollider = true;
                    // Assigning the current value to itself runs the setter again, so the collider
                    // and arrow state are reapplied under the new flag.
                    Visible = Visible; // recalculate collider
                }
            }
            else if (mControlSchemeDisableNodeCollider) // reenable if something changes
            {
                mControlSchemeDisableNodeCollider = false;
                Visible = Visible; // recalculate collider
            }
        }

        private void OnDestroy()
        {
            InputManager.Inst.UnregisterNGUIForActions(this);
            InputMap.OnSchemeChanged -= OnControlSchemeChanged;
        }

        public override void Dispose()
        {
            // The flag is set before anything is torn down, so OnInputChanged stops handling
            // actions straight away.
            mIsDisposed = true;
            base.Dispose();
            
            if(mEndDirectionArrow != null)
            {
                mEndDirectionArrow.Dispose();
                mEndDirectionArrow = null;
            }
            
            if (mDirectionalArrow != null)
            {
                mDirectionalArrow.Dispose();
                mDirectionalArrow = null;
            }

            // Destroying the GameObject makes Unity call OnDestroy, which unregisters this node
            // from the input manager and the scheme event.
            Destroy(gameObject);
        }

        override public bool Visible
        {
            get
            {
                // The node counts as hidden while it sits at its initial position, even if the
                // sprite itself is enabled.
                if( mIsInitialPos || NodeSprite == null )
                    return false;
                else
                    return NodeSprite.enabled;
            }

            set
            {
                if (NodeSprite != null)
                {
                    NodeSprite.enabled = value;
                }

                if (!mControlSchemeDisableNodeCollider)
                {
                    collider.enabled = value;
                }

                // Hiding the node also withdraws the user command, so UpdateVisibility will not
                // show it again until a user-triggered SetWorldPosition.
                if (!value)
                {
                    UserCommandGiven = false;
                }

                if (mEndDirectionArrow != null)
                {
                    mEndDirectionArrow.Visible = value;
                }
            }
        }
        
        /// <summary>
        /// Write-only setter. It also turns the override on, and the override stays on until the
        /// next SetWorldPosition.
        /// </summary>
        public Vector2 OverwriteServerRotation {
            set
            {
                mOverwriteServerRotationForEndArrow = true;
                mOverwriteServerRotation = value;
            }
        }
        
        public Ship ShipOwner
        {
            get
            {
                // The owner entity is cast, not checked, so it must be a Ship.
                return (Ship)mOwnerEntity;
            }

            set
            {
                mOwnerEntity = value;

                // With a tutorial tag present, the node gets the script id "combatActionNode."
                // plus that tag. Otherwise any script id is removed.
                if (value != null && value.ShipController != null && !string.IsNullOrEmpty(value.ShipController.TutorialTag))
                {
                    gameObject.SetScriptId("combatActionNode." + value.ShipController.TutorialTag);
                }
                else
                {
                    gameObject.RemoveScriptId();
                }
            }
        }
        
        public bool PrimarySelected
        {
            set
            {
                // Only an actual change does anything. On non-mobile devices the primary node is
                // drawn large and the others small; on mobile the scale is left as it is.
                if(mIsPrimarySelected != value)
                {
                	mIsPrimarySelected = value;
                	
                	if( GfxQualitySettings.Inst.CurrentDevice != GfxQualitySettings.DeviceType.Mobile)
                	{
	                	if(mIsPrimarySelected)
	                    	Scale = MetaActionNode.LargeNodeSize;
	                    else
	                    	Scale = SmallNodeSize;
	                }
                }
            }
        }
                
        private void RequestMakePrimarySelected()
        {
            // Request the ship manager to add this ship to the selected ship list
            ShipOwner.RequestMakePrimarySelected();
        }

        override public Lib.Engine.Entity.Entity HoverEntity
        {
            get
            {
                return mHoverEntity;
            }
            set
            {
                // A hovered module component is replaced by the module that owns it, so targeting
                // always works on whole modules.
                if (value is global::Game.Entity.Base.ModuleComponent)
                {
                    value = ((global::Game.Entity.Base.ModuleComponent)value).ModuleOwner;
                }

				mHoverEntity = value;
				// The target id is -1 when nothing is hovered, when the entity is dead, or when
				// EntityToCombatServerId rejects it. Rejected entities are friendly ships, modules
				// when the user owns the base, and other types.
				EnemyTargetId = mHoverEntity != null && IsEntityAlive(mHoverEntity) ? EntityToCombatServerId(mHoverEntity) : -1;
            }
        }

        override public Lib.Engine.Entity.Entity TrackingEntity
        {
            get
            {
                return mTrackingEntity;
            }
            set
            {
                // Unmark the old object
                InformObjectOfTracking(false);

                mTrackingEntity = value;

                // Mark the new object
                InformObjectOfTracking(true);
            }
        }

        public void InformObjectOfTracking(bool isTracking)
        {
            // Only Module and Ship entities keep a back-reference. Other tracked types are not
            // told anything.
            if (mTrackingEntity == null)
            {
                return;
            }

            if (mTrackingEntity is global::Game.Entity.Base.Module)
            {
                global::Game.Entity.Base.Module module = mTrackingEntity as global::Game.Entity.Base.Module;

                if (isTracking)
                {
                    module.ActionNodeTargetingMe = this;
                }
                else
                {
                    // Clearing writes null without checking whether the back-reference still
                    // points to this node.
                    module.ActionNodeTargetingMe = null;
                }
            }
			else if (mTrackingEntity is Ship)
			{
				Ship ship = mTrackingEntity as Ship;
				
				if (isTracking)
                {
                    ship.ActionNodeTargetingMe = this;
                }
                else
                {
                    ship.ActionNodeTargetingMe = null;
                }
			}
        }

        public int EnemyTargetId
        {
            set
            {
                mEnemyTargetId = value;
            }
        }

        public enum MOVE_STATE
        {
            normal,
            strafe
        }

        public MOVE_STATE MoveState
        {
            get
            {
                return mMoveState;
            }
            set
            {
                mMoveState = value;
            }
        }
        /// <summary>
        /// -1 means there is no enemy target. IsSetAttackTarget and UpdateNodeState both test for
        /// that value.
        /// </summary>
        int mEnemyTargetId = -1;

        MOVE_STATE mMoveState = MOVE_STATE.normal;

        public void OnUpdate()
        {   
			if( NodeSprite == null)
			{
				return;
			}
			
			// Visibility is settled first, so the hover check further down sees this frame's
			// value.
			UpdateVisibility();
			
			if( mTrackingEntity != null)
			{
				if( mTrackingEntity is global::Game.Entity.Base.Module)
				{
					// A tracked module is followed at the centre point taken from its grid
					// position; any other entity is followed at its Pos.
					UpdateWorldPosition( ((global::Game.Entity.Base.Module)mTrackingEntity).ModuleCenterPointFromGridPosition());
				}
				else
				{					
					UpdateWorldPosition( mTrackingEntity.Pos);
				}
			}
			
			// Hover targets are resolved only during a visible drag, and cleared at every other
			// time, which also resets EnemyTargetId to -1.
			if (Visible && InputState == INPUT_STATE.Dragging)
			{
				HoverEntity = EntityManager.Inst.CurrentMode.InputCurrentTarget;
			}
			else
			{
				HoverEntity = null;
			}
			
			if( mOwnerEntity != null && RotateTarget != null)
			{
				// GetLookatRotation gives radians; they are converted to degrees here.
				float adjustedRotation = (RootView.Inst.CurrentView as CombatView).GetLookatRotation(WorldPosition, mOwnerEntity.Pos) * Mathf.Rad2Deg;
		        // Adding 360 before the modulo maps any angle from -360 upward into the range 0 to
		        // 360. For example, -90 gives 270 % 360 = 270.
		        adjustedRotation = (adjustedRotation + 360) % 360;
		        
		        // The angle is negated for the Euler z rotation.
		        RotateTarget.rotation = Quaternion.Euler(0, 0, -adjustedRotation);
			}
            
            UpdateNodeState();

            UpdateEndDirectionArrow();
        }

        private void UpdateNodeState()
        {
            // An enemy target or a tracked entity always shows the attack icon. Otherwise the move
            // state picks the move icon or the strafe action icon.
            if (mEnemyTargetId != -1 || mTrackingEntity != null)
            {
                SetAttackIcon();
            }
            else
            {
                if (mMoveState == MOVE_STATE.normal)
                {
                    SetMoveIcon();
                }
                else if (mMoveState == MOVE_STATE.strafe)
                {
                    SetActionIcon();
                }
            }
        }
        
        /// This function will hide the action node sprite if it is too close to the ship to avoid visual overlap
        public void UpdateVisibility()
        {
            if(NodeSprite != null)
            {
                // The node is hidden while no user command is pending, while it is tracking an
                // entity, or while it sits at its initial position.
                if (!UserCommandGiven || mTrackingEntity != null || mIsInitialPos)
                {
                    Visible = false;
                    return;
                }
                
                if( ShipOwner == null)
                {
                    Visible = false;
                    return;
                }
                
                float distance = Vector2.Distance(ShipOwner.Pos, WorldPosition);
                
                // Hiding requires a distance below the threshold, and showing requires a distance
                // above it. At exactly 30 the node keeps its current state.
                if(Visible)
                {
                    if(distance < SHIP_TO_NODE_VISIBILITY_THRESHOLD)
                    {
                        Visible = false;
                    }
                }
                else // Not visible currently
                {
                    if(distance > SHIP_TO_NODE_VISIBILITY_THRESHOLD)
                    {
                        Visible = true;
                    }
                }
            }
        }
        
        public void InitEndDirectionArrow()
        {
            // The arrow is created only once. Calling this again does nothing.
            if( mEndDirectionArrow == null)
            {
                mEndDirectionArrow = new DirectionalArrow();
                mEndDirectionArrow.Init(false);
                mEndDirectionArrow.widthToHeightRatio = 1.0f;
                mEndDirectionArrow.dullUnderMinLength = false;
            }
        }
        
        public void UpdateEndDirectionArrow()
        {
            if(ShipOwner == null || mEndDirectionArrow == null )
            {
                return;
            }
            
            Vector2 directionVect;
            
            if(ShipOwner.Strafe)
            {
                // In strafe mode the arrow follows the override vector if one is set. Otherwise it
                // follows the ship's heading.
                if( mOverwriteServerRotationForEndArrow)
                {                    
                    directionVect = mOverwriteServerRotation;
                }
                else
                {
                    // adjust for missing mm heading value
                    float angle = (ShipOwner.ShipController.Direction - 45) % 360;

                    // Converts the angle from degrees into radians
                    angle *= Mathf.Deg2Rad;
    
                    // Generates a unit vector (direction vector) from the radian angle.
                    directionVect.x = Mathf.Cos(angle);
                    directionVect.y = Mathf.Sin(angle);
                }
            }
            else
            {
                // NODE POSITION - SHIP POSITION
                directionVect = mOverwriteServerRotationForEndArrow ? mOverwriteServerRotation : WorldPosition - ShipOwner.Pos;
                directionVect.Normalize();
            }
            
            // The screen radius is multiplied by the current zoom multiplier to get the offset
            // used in world space.
            float start = Radius * RootView.Inst.CurrentView.ScrollCamera.CurrentZoomSizeMultiplier;
            
            // The arrow starts one offset past the node and ends two offsets past it. For example,
            // an offset of 10, a node at (100, 0) and a direction of (1, 0) give an arrow from
            // (110, 0) to (120, 0).
            Vector2 arrowStart = WorldPosition + directionVect * start;
            Vector2 arrowEnd = arrowStart + directionVect * start;
            
            mEndDirectionArrow.SetStartAndEnd(arrowStart, arrowEnd);
        }

        public void SetInitialWorldPos(Vector2 worldPosition)
        {
            SetWorldPosition(worldPosition);
            // Must come after SetWorldPosition, because that call clears the flag.
            mIsInitialPos = true;
        }

        override public void SetWorldPosition(Vector2 worldPosition, bool userTriggered = true)
        {
            mIsInitialPos = false;

            // Moving the node drops the hover target and the tracking, and the tracked entity is
            // told. It also drops the rotation override.
            HoverEntity = null;
            TrackingEntity = null;
            mOverwriteServerRotationForEndArrow = false;
            
            NGUIHelper.AttachToWorldPosition(gameObject, worldPosition);
            // mTargetWorldPosition is updated only here, not by UpdateWorldPosition.
            mTargetWorldPosition = worldPosition;
            
            if(GfxQualitySettings.Inst.CurrentDevice != GfxQualitySettings.DeviceType.Mobile)
            {
	            if(mIsPrimarySelected)
	                Scale = MetaActionNode.LargeNodeSize;
	            else
	                Scale = SmallNodeSize;
            }

            // Only user-triggered moves mark a command as given, and UpdateVisibility needs that
            // mark before it will show the node.
            if (userTriggered)
            {
                UserCommandGiven = true;
            }
        }

        private void UpdateWorldPosition(Vector2 worldPosition)
        {
            // Moves the node to follow a tracked entity without touching hover, tracking, override
            // or command state.
            NGUIHelper.AttachToWorldPosition(gameObject, worldPosition);
        }

        protected override bool IsActivate(int action)
        {
            // Action 0 counts as an activation only if the pointer has moved less than 5 from
            // where it went down, so a drag does not activate the node.
            return action == 0 && InputManager.Inst.GetDistanceFromDownPoint() < 5;
        }
		
        public override bool Deactivate()
        {
            base.Deactivate();
            
            // Ensure large node size for the primary selected node - may have been changed in deactivate
            if( GfxQualitySettings.Inst.CurrentDevice != GfxQualitySettings.DeviceType.Mobile && mIsPrimarySelected)
            {
                Scale = MetaActionNode.LargeNodeSize;
            }
            
            return true;
        }
        
        public override bool NodeDrag(Vector2 screenPosition)
        {	
			// If NGUI input is not permitted do not perform action!
			if(UICamera.CanInteractWith(gameObject) == false)
			{
				return false;
			}
			
            /* Do not allow movement for a certain type of View */
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).CombatNodeDragDisabled)
            {
                return false;
            }
            
            InputManager.Inst.LastProcessedAction = "Drag node";

            if (mIsPrimarySelected == false)
            {
                // Dragging a node makes its ship the primary selection before the node moves.
                RequestMakePrimarySelected();
            }
            InputState = INPUT_STATE.Dragging;
            SetWorldPositionFromScreenPosition(screenPosition);
            // The ship is given the offset from its own position to the new node position.
            ShipOwner.HandleSelectedWhenActionNodeMoved(WorldPosition - ShipOwner.Pos);        
            return true;
        }
        
        /// <summary>
        /// Determines whether a action should enable a move target or not.
        /// Note: needs to be during Dragging state
        /// </summary>
        private bool IsSetMoveTarget(int action)
        {
            /* Do not allow movement for a certain type of View */
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled)
            {
                // A CombatView with movement disabled blocks move orders. Other view types do not
                // block them.
                return false;
            }
            
            return action == 1;
        }
        
        /// <summary>
        /// Sets the move target.
        /// </summary>
        public bool SetMoveTarget()
        {
            float distance = Vector2.Distance(WorldPosition, ShipOwner.Pos);
            // Releasing the node within 30 of the ship cancels the ship's action instead of
            // issuing a move. This is the same distance at which the node is hidden.
            if (distance < SHIP_TO_NODE_VISIBILITY_THRESHOLD) // In the middle - cancel command
            {
                InputManager.Inst.LastProcessedAction = "Cancel command";
                ShipOwner.CancelAction();
            }
            else
            {
                InputManager.Inst.LastProcessedAction = "Set new move target: " + WorldPosition.ToString();
                ShipOwner.SelectOnlyThisShipIfNotSelected();
                // The ship is selected on its own if it was not already selected, and then every
                // selected ship moves to its own node.
                ShipOwner.MoveSelectedShipsToTheirNode();
            }

            Deactivate();

            return true;
        }
        
        /// <summary>
        /// Determines whether a action should enable set an attack target or not
        /// </summary>
        private bool IsSetAttackTarget(int action)
        {
            // Action 1 becomes an attack only when a live enemy is hovered, that is, when
            // mEnemyTargetId is not -1.
            return (action == 1) && !(mEnemyTargetId == -1);
        }
        
        /// <summary>
        /// Sets the attack target
        /// </summary>
        public bool SetAttackTarget()
        {
            InputManager.Inst.LastProcessedAction = "Set new Attack target: " + mEnemyTargetId;
            ShipOwner.SelectOnlyThisShipIfNotSelected();
            
            // The hovered entity is passed along with its server id.
            ShipOwner.SetAttackTargetTo(mEnemyTargetId, mHoverEntity);
            
            Deactivate();

            return true;
        }
        
        private bool IsToggleStrafe(int action)
        {
            /* Do not allow movement for a certain type of View */
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled)
            {
                return false;
            }
            
            // Strafe can be toggled only by action 5 and only while no entity is tracked.
            return action == 5 && mTrackingEntity == null;
        }
        
        public bool ToggleStrafe(bool strafe)
        {
            InputManager.Inst.LastProcessedAction = "Toggle Strafe: " + strafe;

            ShipOwner.HandleActionNodeStrafeToggle(strafe);
            Deactivate();
            
            return true;
        }

        public void SetStrafe(bool strafe)
        {
            ShipOwner.Strafe = strafe; // Visual sprite
            // Calls ShipOwner.MoveOnlyThisByRelativeVector with the node's WorldPosition.
            ShipOwner.MoveOnlyThisByRelativeVector(WorldPosition); // Follow arrow direction - visual movement
        }
        
        /// <summary>
        /// Determines whether a action should enable a drag rotation or not.
        /// </summary>
        private bool IsDragRotate(int action)
        {
            /* Do not allow movement for a certain type of View */
            if (RootView.Inst.CurrentView is CombatView && (RootView.Inst.CurrentView as CombatView).MovementDisabled)
            {
                return false;
            }
            
            // Attack March cannot change heading
            if(mTrackingEntity != null)
            {
            	return false;
            }
            
            // Actions 29 and 30 start a rotation. Once rotating, actions 33 and 34 continue it.
            if (InputState != INPUT_STATE.DragRotating)
            {
                return action == 29 || action == 30;
            }
            else if (InputState == INPUT_STATE.DragRotating)
            {
                return action == 33 || action == 34;
            }
            return false;
        }
        
        /// <summary>
        /// Starts the drag rotation.
        /// </summary>
        public bool DragRotate()
        {
            InputManager.Inst.LastProcessedAction = "Drag Rotate From Node";
            
            if (InputState != INPUT_STATE.DragRotating) //not already drag rotating?
            {
                // On the first call the state changes, a fresh arrow is created, and the input
                // lock is taken. From then on OnLockedUpdate calls this method every locked frame.
                InputState = INPUT_STATE.DragRotating;
                
                mDirectionalArrow = new DirectionalArrow();
                mDirectionalArrow.Init(true);
                
                InputManager.Inst.SetLocked(this);
                GetCombatView().TriggerIndicator(ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
            }
            else
            {
                // Later calls stretch the arrow from the node to the pointer's world position.
                mDirectionalArrow.SetStartAndEnd(WorldPosition, ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }
        
        /// <summary>
        /// Determines whether a action should end a drag rotation or not.
        /// </summary>
        private bool IsDragRotateEnd( int action )
        {
            return InputManager.Inst.IsReleaseAction();
        }
        
        /// <summary>
        /// Ends the drag rotation.
        /// </summary>
        public bool DragRotateEnd()
        {
            InputManager.Inst.LastProcessedAction = "Drag Rotate End from Node";

            InputState = INPUT_STATE.Normal;
            
            // Expects DragRotate to have created mDirectionalArrow, since the arrow is used below
            // without a null check.
            InputManager.Inst.UnlockMe(this);
            
            // Only an arrow of valid length applies a rotation; a short flick just ends the
            // gesture.
            if (mDirectionalArrow.ValidLength)
            {
                CombatView view = (CombatView)RootView.Inst.CurrentView;

                Vector2 worldPos = (Vector2)(Camera.main.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition));
                
                if (view != null)
                {
                    view.SelectOnlyThisShipIfNotSelected(ShipOwner);
                    // The ship is selected on its own if it was not already selected. The selected
                    // ships then turn to the angle from the node to the release point.
                    view.RotateSelectedShipsToAngle(view.GetLookatRotation(WorldPosition, worldPos));
                }
            }
            
            mDirectionalArrow.Dispose();
            mDirectionalArrow = null;
            
            return true;
        }

        private int EntityToCombatServerId(Lib.Engine.Entity.Entity e)
        {
            int id = -1;

            // Root entities and anything that is neither a Module nor a Ship give -1.
            if (e != null && !(e is Root))
            {
                if (e is global::Game.Entity.Base.Module)
                {
                    // A module only gets an id when the base owner is not the current user.
                    if (RootView.Inst.CombatControl.BaseOwner != Convert.ToInt32(Config.Inst.USER_ID))
                    {
                        id = (e as global::Game.Entity.Base.Module).ServerIdInt;
                    }
                }
                else if (e is Ship)
                {
                    // A ship only gets an id when it is not a player ship.
                    if (!(e as Ship).ShipController.IsPlayerShip())
                    {
                        id = (e as Ship).ServerIdInt;
                    }
                }
            }

            return id;
        }

        private bool IsEntityAlive(Lib.Engine.Entity.Entity e)
        {
            if (e != null && !(e is Root))
            {
                if (e is global::Game.Entity.Base.Module)
                {
                    // A module counts as alive only if it has combat control and its health is not
                    // zero.
                    return (e as global::Game.Entity.Base.Module).CombatModuleControl != null &&
                        (e as global::Game.Entity.Base.Module).CombatModuleControl.Health != 0;
                }
                else if (e is Ship)
                {
                    return !(e as Ship).IsDying;
                }
            }

            return false;
        }

        Vector2 ScreenToWorldOptimised(Vector2 screenPos)
        {
            // Repeats the last conversion when the screen position is exactly unchanged, to skip
            // ScreenToWorldPoint.
            if (mLastScreenSpacePosition.x == screenPos.x &&
                mLastScreenSpacePosition.y == screenPos.y)
            {
                return mLastWorldSpacePosition;
            }
            else
            {
                mLastScreenSpacePosition = screenPos;
                mLastWorldSpacePosition = (Vector2)(Camera.main.ScreenToWorldPoint(screenPos));
                return mLastWorldSpacePosition;
            }
        }

        /// <summary>
        /// Cache for ScreenToWorldOptimised. Both fields start at zero.
        /// </summary>
        Vector2 mLastScreenSpacePosition;
        Vector2 mLastWorldSpacePosition;

        public CombatView GetCombatView()
        {
            // Returns null when the current view is not a CombatView.
            return RootView.Inst.CurrentView as CombatView;
        }
    }
}
