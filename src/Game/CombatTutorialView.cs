/*
 * Wraps the combat view with switches and caller-supplied checks that a scripted tutorial uses to
 * limit what the player can do. Selection can be restricted to ships with one tutorial tag, and
 * deselection can be blocked. The move, strafe and rotate overrides ask CheckCanMoveShip or
 * CheckCanRotateShip, when set, and refuse the action if it returns false. Targeting commands run
 * the base behaviour first, then fire a one-shot callback if the chosen target carries the tag
 * registered through SetAttackTargetCallback. AI toggling and empty-space actions are gated by
 * flags, while ForceAIState sets the AI mode directly.
 */
using System;
using UnityEngine;
using game.combat.comms.client;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Entity.Combat;

namespace Game
{
	public sealed class CombatTutorialView : CombatView
	{
		//== Enums and Delegates ==========================

		public	enum MovementType
		{
			None,
			Any,
			Move,
			Strafe,
			/// <summary>
			/// RotateStart is sent when a move-and-rotate gesture begins and Rotate when it ends,
			/// both with the pointer's down position.
			/// </summary>
			Rotate,
			RotateStart,
		}

		/// <summary>
		/// Returning false vetoes the action; screenPos is always in screen space, and world
		/// targets are converted before the call.
		/// </summary>
		public	delegate	bool	CheckCanMoveShipDelegate( MovementType type, Vector2 screenPos );
		public	delegate	bool	CheckCanRotateShipDelegate( float angle );


		//== Public Variables =============================

		public			CheckCanMoveShipDelegate	CheckCanMoveShip;
		public			CheckCanRotateShipDelegate	CheckCanRotateShip;


		//== Private Variables ============================

		private			string			mEntityTargetTag;
		/// <summary>
		/// Holds the callback for mEntityTargetTag; the two are set together and cleared together.
		/// </summary>
		private			Call			mEntityTargetAttackCall;

		private	static	Logger			log				= Log.GetLoggerForClass( typeof( CombatTutorialView ) );


		//== Constructor ==================================

		public CombatTutorialView( CombatInitParams initParams )
			: base( initParams )
		{
			// RotateDisabled and SelectAllDisabled are not assigned here, so they start at false,
			// the auto-property default.
			LimitedShipSelectionTag						= null;
			PreventShipDeselect							= false;
			MovementDisabled							= false;
			GroupSelectionDisabled						= false;
			DragSelectDisabled							= false;
			HideShipSelectionUI							= false;
			HideShipArcs								= false;
			CombatNodeDragDisabled						= false;
			EnableAIToggle								= false;
			EmptySpaceActionDisabled					= false;
		}


		//== Events =======================================

		public	event	Action<Ship>	OnShipSelect;


		//== Properties ==================================

		public	string		LimitedShipSelectionTag		{ get; set; }
		public	bool		PreventShipDeselect			{ get; set; }

		public	override	bool	MovementDisabled		{ get; set; }
		public	override	bool	RotateDisabled			{ get; set; }
		public	override	bool	GroupSelectionDisabled	{ get; set; }
		public	override	bool	DragSelectDisabled		{ get; set; }
		public	override	bool	HideShipSelectionUI		{ get; set; }
		public	override	bool	HideShipArcs			{ get; set; }
		public	override	bool	SelectAllDisabled		{ get; set; }
		public	override	bool	CombatNodeDragDisabled	{ get; set; }

		public	bool		EnableAIToggle				{ get; set; }
		public	bool		EmptySpaceActionDisabled	{ get; set; }


		//== Methods ======================================

		public	override	void	SelectShip( Ship ship, bool select = true, bool playSound = true, bool isScriptCommand = false )
		{
			// Script commands skip both the tag filter and the deselect block.
			if ( !isScriptCommand )
			{
				if ( select )
				{
					// A null tag means no limit; otherwise a ship whose controller tag differs is
					// silently ignored.
					if ( ( LimitedShipSelectionTag != null ) && ( ship.ShipController.TutorialTag != LimitedShipSelectionTag ) )
						return;
				}
				else
				{
					if ( PreventShipDeselect )
						return;
				}
			}

			base.SelectShip( ship, select, playSound, isScriptCommand );

			// Raised for both selection and deselection, but only when the filters above let the
			// call through to the base.
			if ( OnShipSelect != null )
				OnShipSelect( ship );
		}


		//----------------------------------

		protected	override	bool	IsMoveAndSetEndRotation( int action )
		{
			// The base decides first, so the tutorial checks can only narrow its answer.
			if ( !base.IsMoveAndSetEndRotation( action ) )
				return false;

			Vector2		screenPos	= InputManager.Inst.AbsoluteDownPosition;
			if ( CheckCanMoveShip != null )
			{
				if ( !CheckCanMoveShip( MovementType.RotateStart, screenPos ) )
					return false;
			}

			// If a rotation delegate is set, this returns true even when RotateDisabled is true;
			// it returns false only when no delegate is set and rotation is disabled.
			return ( CheckCanRotateShip != null ) || ( !RotateDisabled );
		}

		public	override	bool	MoveAndSetEndRotationEnd()
		{
			if ( RotateDisabled )
				return false;

			// Uses the position where the press began, not the current pointer position.
			Vector2		screenPos	= InputManager.Inst.AbsoluteDownPosition;
			if ( CheckCanMoveShip != null )
			{
				if ( !CheckCanMoveShip( MovementType.Rotate, screenPos ) )
					return false;
			}

			return base.MoveAndSetEndRotationEnd();
		}

		public	override	bool	MoveShips( Vector2 screenPosition )
		{
			if ( CheckCanMoveShip != null )
			{
				if ( !CheckCanMoveShip( MovementType.Move, screenPosition ) )
					return false;
			}
				
			return base.MoveShips( screenPosition );
		}

		public	override	bool	MoveShipsDynamicStrafe( Vector2 screenPosition )
		{
			if ( CheckCanMoveShip != null )
			{
				// Strafe is reported only when every selected ship is strafing; a mixed selection
				// is checked as Move.
				MovementType	type	= AllSelectedShipsInStrafeMode() ? MovementType.Strafe : MovementType.Move;
				if ( !CheckCanMoveShip( type, screenPosition ) )
					return false;
			}

			return base.MoveShipsDynamicStrafe( screenPosition );
		}

		public	override	bool	StrafeShips( Vector2 screenPosition )
		{
			if ( CheckCanMoveShip != null )
			{
				if ( !CheckCanMoveShip( MovementType.Strafe, screenPosition ) )
					return false;
			}

			return base.StrafeShips( screenPosition );
		}

		public	override	void	HandleActionNodeStrafeToggle( Ship ship, bool strafe )
		{
			// If the ship or its action node is null, no check is made and the base runs.
			if ( ( CheckCanMoveShip != null ) && ( ship != null ) && ( ship.ActionNode != null ) )
			{
				if ( !CheckCanMoveShip( MovementType.Strafe, ship.ActionNode.ScreenPosition ) )
					return;
			}

			base.HandleActionNodeStrafeToggle( ship, strafe );
		}

		public	override	void	MoveShipToLocation( Command cmd, Ship ship, float x, float y, float rotation )
		{
			if ( CheckCanMoveShip != null )
			{
				MovementType	type	= ship.Strafe ? MovementType.Strafe : MovementType.Move;
				// The world target is projected through the main camera so the delegate sees
				// screen coordinates, as in the pointer-driven paths.
				if ( !CheckCanMoveShip( type, Camera.main.WorldToScreenPoint( new Vector2( x, y ) ) ) )
					return;
			}

			base.MoveShipToLocation( cmd, ship, x, y, rotation );
		}

		public	override	void	RotateShip( Command cmd, Ship ship, float angle, bool strafe )
		{
			// RotateDisabled wins over any delegate.
			if ( RotateDisabled )
				return;

			// The strafe check runs only for a strafing ship that has an action node; the angle
			// check below runs in every other case too.
			if ( strafe && ( ship != null ) && ( ship.ActionNode != null ) )
			{
				if ( CheckCanMoveShip != null )
				{
					if ( !CheckCanMoveShip( MovementType.Strafe, ship.ActionNode.ScreenPosition ) )
						return;
				}
			}

			if ( CheckCanRotateShip != null )
			{
				if ( !CheckCanRotateShip( angle ) )
					return;
			}

			base.RotateShip( cmd, ship, angle, strafe );
		}

		private	void	CheckAttackTargetScriptEvent( int targetId, Lib.Engine.Entity.Entity e )
		{
			// Nothing is pending, so there is nothing to fire.
			if ( ( mEntityTargetAttackCall == null ) || string.IsNullOrEmpty( mEntityTargetTag ) )
				return;

			//----------------------------------

			ITutorialTag	tagObject	= null;

			// A controlled entity supplies its tag through its controller; otherwise, a
			// non-negative id is matched against the server index of every combat object.
			global::Game.Entity.ControlledEntity	controlled	= e as global::Game.Entity.ControlledEntity;
			if ( controlled != null )
				tagObject	= controlled.Controller as ITutorialTag;
			else if ( targetId >= 0 )
			{
				foreach ( CombatObjectController itr in BattleController.FindAllObjectsOf<CombatObjectController>() )
				{
					ITutorialTag	itrTag	= itr as ITutorialTag;
					// Only objects carrying the wanted tag are kept, and the last match wins.
					if ( ( itr.ServerIndex == targetId ) && ( itrTag != null ) && ( itrTag.TutorialTag == mEntityTargetTag ) )
						tagObject	= itrTag;
				}
			}

			//----------------------------------

			if ( ( tagObject != null ) && ( tagObject.TutorialTag == mEntityTargetTag ) )
			{
				// The pending state is cleared before Process, so the callback fires once and may
				// register a new one without it being wiped.
				Call	call		= mEntityTargetAttackCall;
				mEntityTargetTag	= null;
				mEntityTargetAttackCall	= null;

				call.Process();
			}
		}

		public	override	void	SelectedShipsSetPrimaryTarget( int targetId, Lib.Engine.Entity.Entity e = null )
		{
			// The base command runs before the tutorial event, so the target is already set when
			// the callback fires.
			base.SelectedShipsSetPrimaryTarget( targetId, e );
			CheckAttackTargetScriptEvent( targetId, e );
		}

		public	override	void	SelectedShipsAttackTarget( int targetId, Lib.Engine.Entity.Entity e = null )
		{
			base.SelectedShipsAttackTarget( targetId, e );
			CheckAttackTargetScriptEvent( targetId, e );
		}

		public	void	SetAttackTargetCallback( string tag, Call callback )
		{
			// Replaces any pending registration; a null or empty tag turns the event off.
			mEntityTargetTag	= tag;
			mEntityTargetAttackCall	= callback;
		}

		public	override	void	ToggleAIMode( bool updateUI )
		{
			// Logged even when the toggle is blocked.
			log.Info( "ToggleAIMode enabled: ", EnableAIToggle, ", UpdateUI: ", updateUI );
			if ( !EnableAIToggle )
				return;

			base.ToggleAIMode( updateUI );
		}

		public	override	bool	OnEmptySpaceAction( int action )
		{
			if ( EmptySpaceActionDisabled )
				return false;
			
			return base.OnEmptySpaceAction( action );
		}

		public		void	ForceAIState( bool enabled )
		{
			// 1 means on and 0 means off; EnableAIToggle is not consulted here.
			mAIMode		= ( enabled ? 1u : 0u );
			UpdateAIModeState( true );
		}
	}
}
