/*
 * Pop-up menu with one button per map entity, so the player can pick one of several overlapping
 * objects. PopulateList clears the menu and loads a button prefab for each MetaObject that has a
 * controller. OnButtonLoaded labels each button, stores the entity id as the button object's name
 * and its context path on the button. It also subscribes to the controller's OnDisposing, so a
 * disposed entity's button becomes disabled. A click looks the id up in the MetaView's controller,
 * or in the base controller for ids without ':', selects the entity and hides the menu. ClearList
 * undoes the subscriptions and destroys the buttons. Init registers for NGUI actions and OnDestroy
 * reverses it.
 */
using System.Collections.Generic;
using Game;
using Game.Controllers;
using Game.Controllers.Meta.Planet;
using Game.Entity;
using Game.Entity.Meta;
using Game.UIControllers.Common;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

public class MultiObjectSelectController : DialogController, IKeyboardEvent, IEvent
{
		[SerializeField]
		private UIGrid mButtonGrid;
		
		[SerializeField]
		private UIStretch mBackgroundStretch;
		
		private List<SimpleButton>			mButtons		= new List<SimpleButton>();
		
		private bool						mVisible		= false;
		
		/// <summary>
		/// Half the menu's width, used to push the menu back inside the screen edges.
		/// </summary>
		private static int HALF_WIDTH = 115;
		
		#region IEvent members

		/// <summary>
		/// All IEvent members are no-ops that report false where a result is required.
		/// </summary>
		bool IEvent.OnInputChanged(int action) {return false;}
		void IEvent.OnNGUIPress(Collider collider) {}
		void IEvent.OnNGUIEnd() {}
		bool IEvent.OnResize() {return false;}
		bool IEvent.OnDelay() {return false;}
		bool IEvent.OnEnter() {return false;}
		bool IEvent.OnLeave() {return false;}
		void IEvent.OnLockedUpdate() {}
		bool IEvent.OnLockRemoved() { return false; }
		void IEvent.OnDown() {}
		void IEvent.OnMove() {}
		void IEvent.OnUp() {}

		#endregion
		
		#region Properties
		
		public bool Visible
		{
				get
				{
						return mVisible;
				}
		}
		#endregion
		

		#region Public
		
		public void Init()
		{
			Singleton<InputManager>.Inst.RegisterNGUIForActions(this);
		}
		
		public void HideMenu()
		{
				NGUITools.SetActive( gameObject, false );
				
				ClearList();
				
				mVisible = false;
		}

		public void ShowMenu( Vector2 worldPosition, Vector2 screenPosition )
		{
			
				NGUIHelper.AttachToWorldPosition( gameObject, worldPosition );
				
				// Adjust the position if part of the window is hanging off screen
				Vector3[] temp = NGUITools.GetSides( UICamera.currentCamera, transform );
				
				Bounds bounds = gameObject.GetComponent<UIWidget>().CalculateBounds();				
				
				Vector3 localPosition = transform.localPosition;
				// Each threshold is a fixed offset from HALF_WIDTH or from the menu's bounds
				// height. For example, when temp[0].x exceeds -114, x shifts by temp[0].x + 115.
				if ( temp[0].x > 1-HALF_WIDTH ) // right
						localPosition.x += temp[0].x + HALF_WIDTH;
				else if ( temp[2].x < HALF_WIDTH ) // left
						localPosition.x += temp[2].x - HALF_WIDTH;
				if ( temp[3].y > 1.0f - bounds.size.y ) // top
						localPosition.y += temp[3].y + bounds.size.y*1;

				transform.localPosition = localPosition;
				
				NGUITools.SetActive(gameObject, true);
				
				mVisible = true;
		}


		#endregion

		#region Monobehaviours
		protected override void OnDestroy()
		{
				Singleton<InputManager>.Inst.UnregisterNGUIForActions (this);
				ClearList ();
				base.OnDestroy();
		}

		#endregion

		#region Private Helpers
		
		
		private void ClearList()
		{				
				MetaView metaView = null;
				// metaView stays null when the current view is not a MetaView, so only the base
				// controller lookup can succeed.
				if (Singleton<RootView>.Inst.CurrentView is MetaView)
				{
						metaView = (MetaView)Singleton<RootView>.Inst.CurrentView;
				}

				for( int i = 0 ; i < mButtons.Count ; ++i )
				{
						ObjectController controller = null;
						if (metaView != null && metaView.Controller != null) 
						{
							// The button object's name holds the entity id, set in OnButtonLoaded.
							controller = metaView.Controller.FindObj(mButtons[i].Button.name);
						}
	
						if (controller != null)
						{
								controller.OnDisposing -= HandleOnDisposing;
						}
						else if (!mButtons[i].Button.name.Contains(":"))
						{
							controller = Singleton<RootView>.Inst.BaseControl.FindObj(mButtons[i].Button.name);
							if (controller != null) 
							{
								controller.OnDisposing -= HandleOnDisposing;
							}
							else
							{
								UnityEngine.Debug.Log("Error, can't find base entity");
							}
						}

						// Every button is destroyed, whether or not its controller was found.
						NGUITools.Destroy(mButtons[i].gameObject);
				}

				mButtons.Clear();
		}
		
		public void PopulateList( List<Entity> Entities )
		{
			ClearList();
			
			for( int i = 0 ; i < Entities.Count ; ++i )
			{
				// The direct cast throws InvalidCastException for an entity that is not a
				// MetaObject.
				MetaObject obj = (MetaObject)Entities[i];
				if (obj != null && obj.Controller != null)
				{
					// Buttons are only added when OnButtonLoaded runs for each entity, so the list
					// fills as loads complete.
					Singleton<DataManager>.Inst.Load<Entity>("UIAssets/Prefabs/GenericComponents/GenericBlueButtonThin.prefab", OnButtonLoaded, Entities[i]);
				}
			}
		}
		
		private void OnButtonLoaded( object obj, Entity e)
		{
				GameObject sourceButton = obj as GameObject;

				DebugUtils.Assert (obj != null);
				
				GameObject go = NGUITools.AddChild( mButtonGrid.gameObject, sourceButton );
				// Puts the new button above the widgets already under this menu.
				NGUITools.AdjustDepth( go, NGUITools.CalculateNextDepth( gameObject ) );
				SimpleButton button = go.GetComponent<SimpleButton>();

				MetaObject metaObj = (MetaObject)e;
				// This subscription is removed again in ClearList.
				metaObj.Controller.OnDisposing += HandleOnDisposing;
				
				button.LabelComponent.SetText( GetNameForObject((MetaObject)e) );
				button.PathComponent.Path = e.FullContextStr;
				// The name is the key that ClearList and OnButtonClicked use to find the
				// controller again.
				button.Button.name  = e.Id;
				
				UIEventListener.Get( button.Button.gameObject ).onClick += OnButtonClicked;
				
				mButtons.Add(button);
				
				// The grid is re-laid out after each button, since buttons arrive one load at a
				// time.
				mButtonGrid.Reposition();
				mBackgroundStretch.enabled = true;
				 
		}
		
		private void OnButtonClicked( GameObject gObject)
		{
				// Requires the current view to be a MetaView, because the cast here throws
				// otherwise.
				ObjectController controller = ((MetaView)Singleton<RootView>.Inst.CurrentView).Controller.FindObj(gObject.name);
				if (controller != null)
				{
					MetaObject metaObj = ((MetaView)Singleton<RootView>.Inst.CurrentView).GetEntityFromController (controller) as MetaObject;
					if (metaObj != null)	
					{
						metaObj.MetaObjectSelect();
					}
				}
				else if (!gObject.name.Contains(":"))
				{
					// is base entity
					controller = Singleton<RootView>.Inst.BaseControl.FindObj(gObject.name);
					if (controller != null)
					{
						MetaObject metaObj = ((MetaView)Singleton<RootView>.Inst.CurrentView).GetEntityFromController (controller) as MetaObject;
						if (metaObj != null)	
						{
							metaObj.MetaObjectSelect();
						}
						else
						{
							UnityEngine.Debug.Log("Error, can't find bookmark entity");
						}
					}
					else
					{
						UnityEngine.Debug.Log("Error, can't find base entity");
					}
				}
				
				
				// The menu hides after every click, whether or not an entity was found.
				HideMenu();
		}
		
		private void HandleOnDisposing( ObjectController obj )
		{
				int count = mButtons.Count;
				for (int i = 0; i < count; ++i)
				{
						// Buttons are matched by context path. A disposed entity's button is
						// disabled but kept in the list until ClearList.
						if (obj.FullContextStr == mButtons[i].PathComponent.FullContextPath)
						{
								mButtons[i].SetEnabled(false);
						}
				}
		}
		
		private string GetNameForObject(MetaObject obj)
		{
				// Checks run in order and the first matching type wins. Fleets prefer the "player"
				// context value. Asteroid fields become the type name plus " Field", so "Iron"
				// gives "Iron Field".
				if (obj is MetaPlanet)
						return "[/s.sectorui_contextmenu_planetcontextmenu_title_value]";
				if (obj is WarpGate)
						return "[/s.sectorui_contextmenu_warpgatecontextmenu_title_value]";
				if (obj is MetaFleet)
				{
						string name;
						if (obj.CurrentContext.TryGetValue("player", out name))
						{
							return name;
						}
						
						return "[/s.sectorui_contextmenu_fleetattackcontextmenu_title_value]";
				}
				if (obj is MetaBookmark)
						return "[/s.sectorui_contextmenu_bookmarkcontextmenu_title_value]";
				if (obj is MetaBase)
						return "[/s.sectorui_contextmenu_basecontextmenu_title_value]";				
				if (obj is PlanetComplex)
						return "[/s.sectorui_contextmenu_complexcontextmenu_title_value]";
				if (obj is PlanetArtifact)
						return "[/s.sectorui_contextmenu_artifactcontextmenu_title_value]";
				if (obj.Controller is PlanetAsteroidController)
				{
						string type;
						if(obj.CurrentContext.TryGetValue("type.name", out type))
						{
							return StringUtil.EmptyStringBuilder.Append(type).Append(" Field").ToString();
						}
						
						return string.Empty;
				}
				return string.Empty;
		}

		#endregion

		#region IKeyboardEvent Implementation
		/// <summary>
		/// Key events are never handled here.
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
