/*
 * Runs the desktop bottom-left HUD buttons and their tooltip. Init hooks construction start and
 * stop on the base controller, connects to the ship factory module, points the queue timer at the
 * shortest build queue, rebinds the breadcrumbs and caches tooltip texts, then lets the base class
 * subscribe its own events. Construction events, factory menu changes, view switches and the end
 * of base combat all reach HandleShipFactoryStateChange, which dims and disables the factory
 * button unless the factory's menu state allows use. Hovering writes a cached text into the
 * typewriter label, and most presses open a dialog through RootView and then clear that label.
 */
using Game.UIControllers.Common.MultiStateButton;
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using UnityEngine;
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Engine.GameData;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	/// <summary>
	/// Desktop base hud.
	/// </summary>
	public class DesktopBottomLeftController : BaseHUDComponent
	{
		#region Unity Elements
		[SerializeField]
		private MultiStateButton mStoreButton;

		[SerializeField]
		private MultiStateButton mShipFactoryButton;

		[SerializeField]
		private MultiStateButton mProcessButton;

		[SerializeField]
		private MultiStateButton mMissionsButton;

		[SerializeField]
		private MultiStateButton mBlueprintButton;

		[SerializeField]
		private TypeWriterTextComponent mTooltipLabel;

		[SerializeField]
		private ContextPathComponent mQueueTimer;

		[SerializeField]
		protected UIControllers.Breadcrumb.BreadcrumbCounterController mBuildBreadcrumb;

		[SerializeField]
		protected UIControllers.Breadcrumb.BreadcrumbCounterController mMissionsBreadcrumb;
		#endregion Unity Elements

		/// <summary>
		/// Null while no factory is connected or after it is disposed; OnViewSwitch and
		/// OnBaseCombat reconnect in that case.
		/// </summary>
		private ModuleController mShipFactoryController;

		/// <summary>
		/// The tooltip texts stay empty until Init resolves them through the root context.
		/// </summary>
		private string mStoreText = string.Empty;
		private string mShipFactoryText = string.Empty;
		private string mBuildQueueText = string.Empty;
		private string mMissionsText = string.Empty;

		#region Overrides
		public override void Init()
		{
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				Singleton<RootView>.Inst.BaseControl.OnModuleStartConstruction += HandleOnStartConstruction;
				Singleton<RootView>.Inst.BaseControl.OnModuleStopConstruction += HandleOnStopConstruction;
				ConnectShipFactory();
			}
			UpdateQueueTimer();

			mBuildBreadcrumb.ForceFullRebind();
			// The missions breadcrumb is optional, while the build breadcrumb is used without a
			// check.
			if (mMissionsBreadcrumb != null)
			{
				mMissionsBreadcrumb.ForceFullRebind();
			}

			// Resolved once here and reused on every hover.
			mStoreText = Lib.Engine.GameData.Context.Root.Process("[/s.gameobjects_common_store:U]");
			mShipFactoryText = Lib.Engine.GameData.Context.Root.Process("[/s.modules_MOD_REB_FAC_01_name:U]");
			mBuildQueueText = Lib.Engine.GameData.Context.Root.Process("[/s.gameobjects_buildqueue:U]");
			mMissionsText = Lib.Engine.GameData.Context.Root.Process("[/s.gameobjects_missions:U]");

			base.Init();
		}

		public override void OnDestroy()
		{
			UnregisterShipFactory();

			// Teardown also handles a missing RootView.
			var baseController = Singleton<RootView>.Inst != null ? Singleton<RootView>.Inst.BaseControl : null;
			if (baseController != null)
			{
				baseController.OnModuleStartConstruction -= HandleOnStartConstruction;
				baseController.OnModuleStopConstruction -= HandleOnStopConstruction;
			}

			base.OnDestroy();
		}

		void OnShipFactoryDispose()
		{
			// Dropping the reference lets the next Base view or the end of base combat look the
			// factory up again.
			UnregisterShipFactory();
		}

		void UnregisterShipFactory()
		{
			if (mShipFactoryController != null)
			{
				mShipFactoryController.OnContextMenuStateChange -= HandleShipFactoryStateChange;
				mShipFactoryController.OnDisposed -= OnShipFactoryDispose;
				mShipFactoryController = null;
			}
		}

		/// <summary>
		/// Construction of any module refreshes both the factory button and the queue timer; the
		/// arguments are not used.
		/// </summary>
		void HandleOnStartConstruction(ModuleController module, Game.Controllers.Base.ModuleStates.ProgressState state, string queue)
		{
			HandleShipFactoryStateChange();
			UpdateQueueTimer();
		}

		void HandleOnStopConstruction(ModuleController module, string queue)
		{
			HandleShipFactoryStateChange();
			UpdateQueueTimer();
		}

		void HandleShipFactoryStateChange()
		{
			// With no factory connected, the button is drawn at 0.2 alpha and disabled.
			if (mShipFactoryController == null)
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
				return;
			}

			string state = mShipFactoryController.GetCurrentContextMenuState();
			// Only the "normal" and "normalmax" menu states enable the button; any other state
			// dims and disables it.
			if (state == "normal" || state == "normalmax")
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 1.0f);
				mShipFactoryButton.ButtonEnabled = true;
			}
			else
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
			}
		}

		void UpdateQueueTimer()
		{
			if (mQueueTimer == null)
			{
				return;
			}

			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				NGUITools.SetActive(mQueueTimer.gameObject, false);
				return;
			}

			// A null or empty result hides the timer; otherwise the returned string becomes the
			// timer's context path.
			string shortest = Singleton<RootView>.Inst.BaseControl.GetShortestQueue();
			if (string.IsNullOrEmpty(shortest))
			{
				NGUITools.SetActive(mQueueTimer.gameObject, false);
			}
			else
			{
				NGUITools.SetActive(mQueueTimer.gameObject, true);
				mQueueTimer.Path = shortest;
			}
		}

		public override void OnViewSwitch(RootView.ViewType viewType)
		{
			switch (viewType)
			{
			case RootView.ViewType.Combat:
			case RootView.ViewType.BaseCombat:
			case RootView.ViewType.CombatReplay:
				NGUITools.SetActive(this.gameObject, false);
				break;
			case RootView.ViewType.Planet:
			case RootView.ViewType.Sector:
				NGUITools.SetActive(gameObject, true);
				break;
			// Entering the base view retries the factory lookup if the last one found nothing or
			// the factory was disposed.
			case RootView.ViewType.Base:
				NGUITools.SetActive(this.gameObject, true);
				if (mShipFactoryController == null)
				{
					ConnectShipFactory();
				}
				break;
			default:
				break;
			}
		}

		public override void OnBaseCombat(bool isBaseCombat)
		{
			// During base combat the store and factory buttons are dimmed and disabled. Afterwards
			// the store comes back, while the factory's state is checked again rather than simply
			// enabled.
			if (isBaseCombat)
			{
				SetWidgetAlpha(mStoreButton.gameObject, 0.2f);
				mStoreButton.ButtonEnabled = false;
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
			}
			else
			{
				SetWidgetAlpha(mStoreButton.gameObject, 1.0f);
				mStoreButton.ButtonEnabled = true;
				if (mShipFactoryController == null)
				{
					ConnectShipFactory();
				}
				HandleShipFactoryStateChange();
			}
		}
		#endregion Overrides


		#region Custom Methods

		void ConnectShipFactory()
		{
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				// The as-cast yields null when no "ShipFactory" object exists or it is not a
				// ModuleController, and the button then stays disabled by later checks.
				mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
				if (mShipFactoryController != null)
				{
					mShipFactoryController.OnContextMenuStateChange += HandleShipFactoryStateChange;
					mShipFactoryController.OnDisposed += OnShipFactoryDispose;
					// Syncs the button right away instead of waiting for the first state change.
					HandleShipFactoryStateChange();
				}
			}
		}

		#region buttons

		void SetWidgetAlpha(GameObject obj, float value)
		{
			// Passing true includes inactive children, so hidden widgets get the same alpha when
			// they appear later.
			UIWidget[] widgets = obj.GetComponentsInChildren<UIWidget>(true);
			for (int i = 0; i < widgets.Length; i++)
			{
				widgets[i].alpha = value;
			}
		}

		/// <summary>
		/// Each press opens its dialog and then clears the tooltip through OnHoverOut.
		/// </summary>
		public void OnStoreButtonPress()
		{
			Singleton<RootView>.Inst.SpawnStoreDialog("modules", string.Empty);
			OnHoverOut();
		}
		public void OnStoreButtonHover()
		{
			WriteText(mStoreText);
		}
		public void OnHoverOut()
		{
			WriteText (string.Empty);
		}
		public void OnShipFactoryButtonPress()
		{
			Singleton<RootView>.Inst.SpawnShipFactoryHullSelector();
			OnHoverOut();
		}
		public void OnShipFactoryButtonHover()
		{
			WriteText(mShipFactoryText);
		}
		public void OnQueueButtonPress()
		{
			Singleton<RootView>.Inst.SpawnPlayerSettings(string.Empty);
			OnHoverOut();
		}
		public void OnQueueButtonHover()
		{
			WriteText(mBuildQueueText);
		}
		public void OnMissionButtonPress()
		{
			Singleton<RootView>.Inst.SpawnMissionsDialog(string.Empty);
			OnHoverOut();
		}

		public void OnMissionButtonHover()
		{
			WriteText(mMissionsText);
		}

		public void WriteText (string label)
		{
			mTooltipLabel.Write(label);
		}

		/// <summary>
		/// Unlike the other presses, the blueprints press leaves the tooltip as it is.
		/// </summary>
		public void OnBlueprintsButtonPress()
		{
			Singleton<RootView>.Inst.SpawnStoreDialog("blueprints", string.Empty);
		}
		#endregion buttons

		#endregion Custom Methods

	}
}
