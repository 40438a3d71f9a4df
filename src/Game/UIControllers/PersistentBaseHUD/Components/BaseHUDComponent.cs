/*
 * Base for persistent base-HUD pieces. Init subscribes to the base controller held by the RootView
 * singleton, and those subscriptions are dropped on OnDestroy or when that controller reports
 * disposal. OnViewSwitch hides the piece in combat views and shows it in base, planet and sector
 * views, while Show and Hide only record visibility for subclasses.
 */
using Game.Controllers;
using Game.Entity;
using Lib.Core.Utils;
using UnityEngine;
using Lib.Engine.Components;

namespace Game.UIControllers.PersistentBaseHUD.Components
{
	public class BaseHUDComponent : MonoBehaviour
	{
		public BaseHudController.AnchorPoint Point;

		protected BaseController mBaseController;
		protected bool mVisible = true;

		public virtual void Init()
		{
			RegisterToBaseControllerEvents();
		}

		/// <summary>
		/// OnDestroy is called when this object is being removed.
		/// </summary>
		public virtual void OnDestroy() 
		{
			ClearBaseControllerEvents();
		}
		protected virtual void RegisterToBaseControllerEvents()
		{
			// Clearing first keeps repeated Init calls from subscribing twice; with no RootView or
			// base controller, nothing is subscribed and mBaseController stays null.
			ClearBaseControllerEvents();
			if (Singleton<RootView>.Inst == null || Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}

			this.mBaseController = Singleton<RootView>.Inst.BaseControl;
			// Subscribing the clear method to disposal releases both handlers and the reference
			// when the controller goes away.
			this.mBaseController.OnDisposed += ClearBaseControllerEvents;
			this.mBaseController.OnInitialDataLoaded += OnInitialBaseDataLoaded;
		}
		protected virtual void ClearBaseControllerEvents()
		{
			if (this.mBaseController == null)
			{
				return;
			}
			this.mBaseController.OnDisposed -= ClearBaseControllerEvents;
			this.mBaseController.OnInitialDataLoaded -= OnInitialBaseDataLoaded;

			this.mBaseController = null;
		}
		protected virtual void OnInitialBaseDataLoaded(bool isFullState)
		{
		}

		/// <summary>
		/// Called whenever we switch between our main views (base/planet/sector/base combat/combat/combat replay).
		/// </summary>
		/// <param name="viewType">View type.</param>
		public virtual void OnViewSwitch(RootView.ViewType viewType)
		{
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
			// Other view types leave the active state unchanged.
			default:
				break;
			}
		}

		public virtual void OnBaseCombat(bool isInCombat)
		{
		}
		public virtual void Show(bool animate)
		{
			mVisible = true;
		}
		public virtual void Hide(bool animate)
		{
			mVisible = false;
		}
	}
}
