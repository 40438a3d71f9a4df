/*
 * Runs the player's base screen: it reacts to base controller events, places, rotates and upgrades
 * module entities, and turns context menu picks into dialogs or base commands. Most actions queue
 * a prefab with UIManager and pass a callback that binds the loaded dialog to a controller or id.
 * Scrapping ships and recycling modules run as confirm, optional warning, then process, where each
 * step gets the pressed button's name. Tutorial breadcrumbs load once per view, after full initial
 * data, outside an active tutorial. Camera jumps and placement legality depend on whether initial
 * data has loaded and on the placement lock and disable flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Core.Math;

using Game;
using Game.Entity;
using Game.Descriptor;
using Game.Entity.Base;
using Game.Controllers;
using Game.UIControllers;
using Game.UIControllers.StoreDialog;
using Game.UIControllers.HullSelector;
using Game.UIControllers.RecycleModuleDialog;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.UpgradeModuleDialog;
using Game.UIControllers.FleetManagerDialogV2;
using Lib.Core.Logging;
using Lib.Core;
using Game.UIControllers.ContextMenu;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.UIControllers.ResearchDialogV2;
using Game.UIControllers.TutorialBreadcrumb;

namespace Game {
public sealed class BaseView : GameView
{
	/// <summary>
	/// Raised from OnModulePositioned after the base class has handled the module.
	/// </summary>
	public event System.Action<Module> OnModulePlaced;
	private static Logger log = Log.GetLoggerForClass(typeof(BaseView));
	
	/// <summary>
	/// Null when the view's controller is not a BaseController; Init asserts it is one.
	/// </summary>
	public BaseController GetBaseController {
		get { return this.Controller as BaseController; }
	}

	/// <summary>
	/// Always succeeds and hands back null, so returning to this view needs no parameters.
	/// </summary>
	public override bool GetReturnToViewInitParams(out object initParams) {
		initParams = null;
		return true;
	}

	public override void Init(ViewDescr d, GameController controller) {
		DebugUtils.Assert((controller as BaseController) != null);
		base.Init(d, controller);

		// Covers data that finished loading before this view registered. The OnInitialDataLoaded
		// subscription in RegisterForControllerEvents covers data that arrives later.
		if (GetBaseController.InitialDataLoaded) {
			OnInitialBaseControllersLoaded(true);
		}
	}

	public override void Dispose() {
		// Drops a LookAtModule request that is still waiting, so no position update reaches a
		// disposed view.
		if (mPendingLookController != null) {
			mPendingLookController.OnPositionUpdated -= this.HandleOnModulePositionUpdated;
			mPendingLookController = null;
		}
		base.Dispose();
	}
	
	protected override void RegisterForControllerEvents() {
		base.RegisterForControllerEvents();
		
		BaseController bc = GetBaseController;
		if (bc != null) {
			bc.OnNewBaseObject += this.OnCreateBaseObjectController;
			bc.OnPowerDistanceChanged += this.SetPoweredDistance;
			bc.OnInitialDataLoaded += OnInitialBaseControllersLoaded;
			// Applies the current power distance at once, since the event only reports later
			// changes.
			this.SetPoweredDistance(bc.PowerDistance);
		}
	}
	protected override void ClearControllerEvents() {
		base.ClearControllerEvents();

		BaseController bc = GetBaseController;
		if (bc != null) {
			bc.OnNewBaseObject -= this.OnCreateBaseObjectController;
			bc.OnPowerDistanceChanged -= this.SetPoweredDistance;
			bc.OnInitialDataLoaded -= OnInitialBaseControllersLoaded;
		}
	}

	/// <summary>
	/// A partial load does nothing. Breadcrumbs load in one pass over mModules, guarded by
	/// mLoadContextTutorialBreadcrumbs, and are skipped while the tutorial is Active. Later modules
	/// get theirs through OnModuleLoaded.
	/// </summary>
	private void OnInitialBaseControllersLoaded(bool isFullData) {
		if (isFullData) {
			if (!mLoadContextTutorialBreadcrumbs && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
				mLoadContextTutorialBreadcrumbs = true;
				foreach (Module module in mModules) {
					LoadContextTutorialBreadcrumb(module);
				}
			}
			this.OnControllerDataLoaded();
		}
	}

	/// <summary>
	/// Set only when LookAtModule runs before initial data; cleared after the first position update
	/// or on Dispose.
	/// </summary>
	private Controllers.Interfaces.IModuleController mPendingLookController;

	/// <summary>
	/// mPlacementLocked, mPlacementLockPos and mPlacementLockSize are set together by
	/// SetPlacementLocked and reset by ClearPlacementLock.
	/// </summary>
	private bool mPlacementLocked;
	private bool mPlacementDisabled;
	/// <summary>
	/// Set once and never reset, so the breadcrumb pass happens at most once per view.
	/// </summary>
	private bool mLoadContextTutorialBreadcrumbs;
	private UnityEngine.Vector2 mPlacementLockPos = UnityEngine.Vector2.zero;
	private UnityEngine.Vector2 mPlacementLockSize = UnityEngine.Vector2.zero;
	
	/// <summary>
	/// Handles the "mid" and "ista" tokens here, then always forwards every token list to the base
	/// class.
	/// </summary>
	public override void DispatchBase(string[] tokens) {
		switch(tokens[0]) {
		case "mid":
			if (mReadyForPlanetMesh) {
				SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);
			}
			break;
		// Same once-only breadcrumb pass as OnInitialBaseControllersLoaded. Whichever path runs
		// first sets the flag and the other skips.
		case "ista":
			if (!mLoadContextTutorialBreadcrumbs) {
				if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
					mLoadContextTutorialBreadcrumbs = true;
					foreach (Module module in mModules) {
						LoadContextTutorialBreadcrumb(module);
					}
				}
			}
			break;
		}
		base.DispatchBase(tokens);
	}
	
	public override void DispatchEvent(string[] tokens) {	
		// Only events with at least four tokens are inspected. Event kind "cc" is kept here and
		// never reaches the base class.
		if (tokens.Length >= 4) {
			switch (tokens[2]) {
			case "cc":			
				DialogPackage package = Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.GetDialogPackageWithTag("Repair Yard");
				if (package != null && package.IsOpen) {
					FleetManagerControllerV2 dialog = package.Dialog as FleetManagerControllerV2;
					if(dialog != null) {
					}
				}
				break;
			default:
				base.DispatchEvent(tokens);
				break;
			}
		} else {
			base.DispatchEvent(tokens);
		}		
	}

    /// <summary>
    /// Runs the shared controller creation first, then handles EditModuleController, which
    /// ManageModule's EditModule request leads to.
    /// </summary>
    private void OnCreateBaseObjectController(BaseObjectController controller)
    {
        OnCreateControllerObject(controller);

		//if creating a controller of the type we are currently editing, just refresh the dialog instead of opening a new one (maintain scroll position)
		if (controller is EditModuleController) {
			DialogPackage package = Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.GetDialogPackageWithTag("Manage Module");
			if (package != null && package.IsOpen) {
				ManageModuleV2Controller dialog = package.Dialog as ManageModuleV2Controller;
				if (dialog != null)
				{
					dialog.ReloadDialogFromController(controller as EditModuleController);
				}
			} else {
				SpawnManageDialog(controller);
			}
		}
    }

	/// <summary>
	/// Called for every module, but LoadContextTutorialBreadcrumb does nothing until the breadcrumb
	/// flag is set.
	/// </summary>
	protected override void OnModuleLoaded(Module module) {
		base.OnModuleLoaded(module);
		LoadContextTutorialBreadcrumb(module);
	}

	/// <summary>
	/// Needs the flag, a controller with InitialDataLoaded and a ScriptTriggerSystem. A module with
	/// no breadcrumb code gets no icon. The dialog tag is made per module type: a type "X" gives
	/// "ContextBreadcrumb_X".
	/// </summary>
	private void LoadContextTutorialBreadcrumb(Module module) {
		BaseController controller = GetBaseController;
		if (mLoadContextTutorialBreadcrumbs && controller != null && controller.InitialDataLoaded && controller.ScriptTriggerSystem != null) {
			string breadcrumbCode = controller.ScriptTriggerSystem.GetModuleBreadcrumbScriptCode(module.BaseModuleControl);
			if (!string.IsNullOrEmpty(breadcrumbCode)) {
				string tag = StringUtil.EmptyStringBuilder.Append("ContextBreadcrumb_").Append(module.CurrentContext["type.type"]).ToString();
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
					tag, "UIAssets/Prefabs/NUX/Breadcrumbs/ModuleBreadcrumbIcon.prefab", Call<GameObject>.Make<Module, string>(this.OnContextTutorialBreadcrumbLoad, module, breadcrumbCode), 160, 0);
			}
		}
	}

	/// <summary>
	/// Gets the module and script code bound in LoadContextTutorialBreadcrumb. A prefab without the
	/// controller is asserted and then ignored.
	/// </summary>
	private void OnContextTutorialBreadcrumbLoad(GameObject obj, Module module, string code) {
		TutorialBreadcrumbDialogController controller = obj.GetComponent<TutorialBreadcrumbDialogController>();
		DebugUtils.Assert(controller != null, "Tutorial breadcrumb dialog controller missing from prefab!");
        if (controller == null)
        {
            return; 
        }

		// Tells the breadcrumb whether a full screen dialog is already up when it loads.
		bool hasFullscreenDialog = Lib.Core.Utils.Singleton<UIManager>.Inst.IsFullScreenDialogOpen();
		controller.Init(this, code, module, hasFullscreenDialog);
	}

	/// <summary>
	/// Rotation swaps the footprint. A 2x3 object becomes 3x2, GridRot toggles between 0 and 1, and
	/// the matching descriptor ("type.rotateddescriptor" for 1) is loaded. A square footprint such
	/// as 2x2 returns at once with nothing changed.
	/// </summary>
	public void OnRotateModule(IGridPositionableController obj, Module mod)
	{
		if (obj != null) {
			UnityEngine.Vector2 oldSize = UnityEngine.Vector2.zero;
			oldSize.x = obj.GridSize.y;
			oldSize.y = obj.GridSize.x;
			if (oldSize.x == oldSize.y) return;
			obj.GridSize = oldSize;
			obj.GridRot = (obj.GridRot == 0) ? 1 : 0;
			string descriptor = "type.descriptor";
			if (obj.GridRot == 1) {
				descriptor = "type.rotateddescriptor";
			}
			// If no URL is found, the swapped size and toggled rotation stay on the controller and
			// only a log line is written.
			string loadUrl = obj.CurrentContext[descriptor] as string;
			if (loadUrl != null) {
				// The old entity is disposed before the new one is requested, so the module has no
				// entity until the load callback runs.
				mod.Dispose();
				log.Info("Creating: ", loadUrl, ", (", obj.ControllerTypeName, ")");
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.EntityManager>.Inst.Load(loadUrl, Call<Lib.Engine.Entity.Entity>.Make<string, IGridPositionableController>(this.OnRotatedBaseObjectLoaded, loadUrl, obj));
			}
			else {
				log.Info("OnRotateModule: Unable to find descriptor for Id:", obj.Id, ", Kind:", obj.Kind, ", Type: ", obj.CurrentContext["type.type"]);
			}
		}
	}
	
    /// <summary>
    /// Copies the controller's Id onto the new entity, so it keeps the identity of the one it
    /// replaces. The cast throws if the descriptor did not produce a Module.
    /// </summary>
    private void OnRotatedBaseObjectLoaded(Lib.Engine.Entity.Entity entity, string url, IGridPositionableController controller)
    {
        entity.Id = controller.Id;
        Module m = (Module)entity;
        OnGridObjectLoaded(entity, url, controller, null);
		// Called only after OnGridObjectLoaded has handled the entity.
		m.ModulePickup(true);
    }

    /// <summary>
    /// Disposed or missing inputs end the upgrade with nothing done.
    /// </summary>
    public void OnModuleUpgrade(Module entity, ModuleController controller)
    {
        if (entity == null || controller == null || entity.IsDisposed || controller.IsDisposed)
        {
            return;
        }

		// Removed from mModules before disposal so no pass over the module list meets the disposed
		// entity.
		mModules.Remove(entity);
        entity.Dispose();

        // The URL comes from the controller's current state, so the upgraded descriptor is loaded
        // under the same controller.
        string loadUrl = GetDescriptorUrl(controller);
        Singleton<EntityManager>.Inst.Load(loadUrl, Call<Lib.Engine.Entity.Entity>.Make<string, ModuleController, MultiStageCallback>(OnGridObjectLoaded, loadUrl, controller, null));
    }
	

	/// <summary>
	/// Before initial data loads, the module position may not be final, so the jump waits for the
	/// controller's next position update.
	/// </summary>
	protected override void LookAtModule(global::Game.Entity.Base.Module module, IModuleController controller)
	{
		if (GetBaseController.InitialDataLoaded) {
			mScrollCamera.JumpTo(module.Pos);
		}
		else {
			mPendingLookController = controller;
			mPendingLookController.OnPositionUpdated += HandleOnModulePositionUpdated;
		}
	}

	/// <summary>
	/// Acts only on the first update, then unsubscribes, so later moves of the module do not move
	/// the camera.
	/// </summary>
	void HandleOnModulePositionUpdated (UnityEngine.Vector2 obj)
	{
		if (mPendingLookController != null) {
			mScrollCamera.JumpTo(obj);
			mPendingLookController.OnPositionUpdated -= HandleOnModulePositionUpdated;
			mPendingLookController = null;
		}
	}	
	
	/// <summary>
	/// ModuleController targets handle every listed button, and BonusNodeController targets handle
	/// only Dispose. Other target types and buttons are only logged.
	/// </summary>
	public override void OnContextMenuClick(ObjectController targetController, ContextMenuController.ContextButton type)
	{
		log.Info("Context Menu Click : ", type.ToString());

		if (targetController is ModuleController)
		{
			ModuleController mc = (targetController as ModuleController);
			switch (type)
			{
			case ContextMenuController.ContextButton.Construct:
				// Construct opens the store on its "modules" tab with no blueprint chosen.
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
					"Store","UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab",
					Call<UnityEngine.GameObject>.Make<string,string>(this.OnStoreDialogLoaded, "modules", string.Empty), 50);				
				break;
			case ContextMenuController.ContextButton.Bank_All:
				GetBaseController.BaseComms.BankAll((targetController as ModuleController).Id);
				break;
			case ContextMenuController.ContextButton.Upgrade:
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
					"Upgrade Module","UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab",
					Call<UnityEngine.GameObject>.Make<ModuleController>(this.OnUpgradeModuleDialogLoaded, mc), RootView.LAYER_PRIMARY_DIALOGS);				
				break;
			case ContextMenuController.ContextButton.Cancel:
				Lib.Core.Utils.Singleton<RootView>.Inst.OnCancelProcess(mc, null);
				break;
			case ContextMenuController.ContextButton.Instant:
				// Sends the module's current state tag with its Id so the request names which
				// process to speed up.
				GetBaseController.BaseComms.AccelProcess((targetController as ModuleController).Id, (targetController as ModuleController).GetCurrentStateTag());
				break;
			case ContextMenuController.ContextButton.Manage_Fleet:
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
					"Repair Yard","UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab",
					Call<UnityEngine.GameObject>.Make<string>(this.OnFleetManagementDialogLoaded, string.Empty), RootView.LAYER_PRIMARY_DIALOGS, 10);				
				break;
			case ContextMenuController.ContextButton.Build:
				//forward teh request to RootView since RootView is not associated with a particular player towards so can attribute the heroComms request
				//even if we are interfaced to a teammates starbase: may want to rethink this in future: don't like how we open up the base build from many PoVs
				Lib.Core.Utils.Singleton<RootView>.Inst.SpawnShipFactoryHullSelector();
				break;
			case ContextMenuController.ContextButton.Research:
				SpawnResearchDialog(targetController.Id);
				break;
			case ContextMenuController.ContextButton.Manage:
				ManageModule(targetController);
				break;
			case ContextMenuController.ContextButton.Repair_All:
				GetBaseController.BaseComms.RepairAllStore();
				break;
			}
		} else if (targetController is Controllers.Base.BonusNodeController) {
			switch (type) {
			case ContextMenuController.ContextButton.Dispose:
				GetBaseController.BaseComms.Recycle(targetController.Id);			
				break;
			}
		}

	}
	
	/// <summary>
	/// An unknown module id is ignored without a dialog.
	/// </summary>
	public void SpawnModuleRecycleDialog(string moduleID)
	{
		ModuleController controller = Controller.FindObj<ModuleController>(moduleID);
		if (controller != null)
		{
			Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
				"Recycle Module","UIAssets/Prefabs/UI/Dialogs/RecycleModule/RecycleDialog.prefab",
				Call<UnityEngine.GameObject>.Make<ModuleController>(this.OnModuleRecycleDialogLoaded, controller), RootView.LAYER_PRIMARY_DIALOGS);
		}
	}
	
	/// <summary>
	/// Starts the scrap flow: confirmation, then an optional refund warning, then ProcessScrapShip.
	/// An unknown ship id opens nothing.
	/// </summary>
	public void SpawnScrapShipConfirmation(string shipID) {
		BaseShipController ship = Controller.FindObj<BaseShipController>(shipID);
		if (ship != null) {
			Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
				"Scrap Ship",
                "UIAssets/Prefabs/UI/Popups/ScrapShipConfirmationDialog.prefab",
				Call<UnityEngine.GameObject>.Make<string>(OnScrapShipConfirmationDialogLoaded, shipID), RootView.LAYER_WARNING_DIALOGS, 0
			);
		} //otherwise, ignore it
		
	}
	
	//generic popup gets a tag comprised of a basecontext into kind/type/id game data
	//this is the base context for a scrap ship in a scrap ship dialog
	private void OnScrapShipConfirmationDialogLoaded(GameObject obj, string shipID) {
		
		//create the generic popup
		GameObject popup = obj;
		// The tag built from the ship id points the popup's text at that ship's data under
		// instances.base. Buttons "ok" and "cancel" are the names OnScrapShipConfirmation checks.
		GenericPopupDialogController genericPopup = popup.GetComponent<GenericPopupDialogController>();
        genericPopup.Init( "[/s.dialog_recmod_title]",
			               "[/s.unity_scrap_ship_confirmation]",
			Call<GameObject>.Make<string>(this.OnScrapShipConfirmation, shipID),
			2,
			StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(shipID).ToString(), false);
        genericPopup.AddButton(GenericPopupDialogController.ButtonType.GenBlue, "[/s.dialog_recycleship_visual_accept_value]", string.Empty,"ok", null);
        genericPopup.AddButton(GenericPopupDialogController.ButtonType.GenBlue, "[/s.dialog_recycleship_visual_cancel_value]", string.Empty, "cancel", null);
	}
	
	//this processes the dialog, normal/sad path and queues the new destructive destructatron  dialog if required
	private void OnScrapShipConfirmation(GameObject obj, string shipID)
	{
		// Only an "ok" press checks refund capacity. Cancel, or a ship that cannot be found, goes
		// straight to ProcessScrapShip with the pressed name.
		BaseShipController sc = null;
		
		if (obj.name == "ok")
		{
			sc = Controller.FindObj<BaseShipController>(shipID);
			if (sc != null) {
				int orePaid = -1;
				int radsPaid = -1;
				int voidPaid = -1;
				sc.CurrentContext.TryGetValue("type.refund.Ore", out orePaid);
				sc.CurrentContext.TryGetValue("type.refund.Rads", out radsPaid);
				sc.CurrentContext.TryGetValue("type.refund.Void", out voidPaid);
				
				int orecur = -1;
				int radscur = -1;
				int voidcur = -1;
				Context.Root.TryGetValue("instances.base.Ore.cur", out orecur);
				Context.Root.TryGetValue("instances.base.Rads.cur", out radscur);
				Context.Root.TryGetValue("instances.base.Void.cur", out voidcur);

				int oremax = -1;
				int radsmax = -1;
				int voidmax = -1;
				Context.Root.TryGetValue("instances.base.Ore.max", out oremax);
				Context.Root.TryGetValue("instances.base.Rads.max", out radsmax);
				Context.Root.TryGetValue("instances.base.Void.max", out voidmax);
				// Warns if any one resource would go over its cap. With Ore at 900 of 1000 and a
				// refund of 150, 900 + 150 = 1050 > 1000, so the warning dialog replaces the
				// scrap.
				if (voidmax < voidcur + voidPaid || 
				    oremax < orecur + orePaid ||
				    radsmax < radscur + radsPaid) {
					
					//need to spawn a dialog correctly if any resources 'capped' out on a scrap: limited.
					SpawnScrapWarningDialog(shipID);
					return; //to dialog
				}
			} else {
				log.Info("Can't find ship with ID ", shipID, " to scrap!");
			}
		}
		ProcessScrapShip(shipID, obj.name);
	}
	
	/// <summary>
	/// The second button is the back-button default, so backing out of the popup counts as cancel.
	/// </summary>
	private void SpawnScrapWarningDialog(string shipId) {
		//add popup type button
		var buttons = new GenericPopupDialogController.ButtonSetup[2];
		buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
		buttons[0].label = "[/s.proceed]";
		buttons[0].id = "ok";
		
		buttons[1].buttonType =  GenericPopupDialogController.ButtonType.GenBlue;
		buttons[1].label = "[/s.contextbutton_cancel:U]";
		buttons[1].id = "cancel";		
		buttons[1].isBackButtonDefault = true;
		
		
 		Lib.Core.Utils.Singleton<RootView>.Inst.AddPopupDialog(
			"scraprefundloss", 
			"[/s.unity_recycle_warning_title]", 
			"[/s.unity_recycle_reduced_refund]", 
			buttons,
			Call<GameObject>.Make<string>(this.OnShipRefundWarningLoaded, shipId),
			true, 
			false,
			"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
	}
	
	/// <summary>
	/// Passes the button name straight through, so both "ok" and "cancel" reach ProcessScrapShip.
	/// </summary>
	private void OnShipRefundWarningLoaded(GameObject obj, string shipId) {
		ProcessScrapShip(shipId, obj.name);
	}

	/// <summary>
	/// Only "ok" with a known ship sends Recycle, disposes the ship and plays the scrap sound. The
	/// ship's type name is read and put through the context before disposal, for the Hull Selector
	/// report.
	/// </summary>
	public void ProcessScrapShip(string shipID, string command) {
		bool success = false;
		BaseShipController bsc = null;
		string shipType = string.Empty;
		if (command == "ok") {
			bsc = Controller.FindObj<BaseShipController>(shipID);
			if (bsc != null) {
				bsc.CurrentContext.TryGetValue("type.name", out shipType);
				shipType = bsc.CurrentContext.Process(shipType);
				Lib.Core.Utils.Singleton<RootView>.Inst.BaseComms.Recycle(bsc.Id);
				bsc.Dispose();
				success = true;
				Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipscrap"));
			} else {
				log.Info("Can't find ship with ID ", shipID, " to scrap!");
			}
		}
		//tell it to reopen
		Lib.Engine.Entity.UI.UIManagement.DialogPackage package = Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.GetDialogPackageWithTag("Hull Selector");
		// An open Hull Selector is told the outcome. After a cancel the ship is looked up again
		// and reported with success false and an empty type.
		if (package != null && package.IsOpen) {
			HullSelectorController dialog = package.Dialog as HullSelectorController;
			if (dialog != null)
			{
				if (bsc == null) bsc = Controller.FindObj<BaseShipController>(shipID);
				// After a scrap, bsc still holds the disposed controller, so its Id can be
				// reported.
				if(bsc != null) dialog.ShipScraped(success, bsc.Id, shipType);
			}
		}
	}
	
	/// <summary>
	/// With refundLost the module is recycled only after the warning is confirmed. Otherwise it is
	/// recycled at once.
	/// </summary>
	public void RecycleBuilding(ModuleController controller, bool refundLost)
	{
		if (refundLost)
		{
			SpawnRecycleWarningDialog(controller);
		}
		else
		{
			ProcessModuleRecycle(controller);
		}
	}
	
	/// <summary>
	/// Uses the same "scraprefundloss" tag as the ship warning. No back-button default is set here.
	/// </summary>
	private void SpawnRecycleWarningDialog(ModuleController controller)
	{
		//add popup type button
		var buttons = new GenericPopupDialogController.ButtonSetup[2];
		buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
		buttons[0].label = "[/s.proceed]";
		buttons[0].id = "ok";
		
		buttons[1].buttonType =  GenericPopupDialogController.ButtonType.GenBlue;
		buttons[1].label = "[/s.contextbutton_cancel:U]";
		buttons[1].id = "cancel";

 		Lib.Core.Utils.Singleton<RootView>.Inst.AddPopupDialog(
			"scraprefundloss", 
			"[/s.unity_recycle_warning_title]", 
			"[/s.unity_recycle_reduced_refund]", 
			buttons,
			Call<GameObject>.Make<ModuleController>(this.OnModuleRefundWarningLoaded, controller),
			true, 
			false,
			"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");		
	}	
	
	/// <summary>
	/// Any button other than "ok" drops the recycle without further action.
	/// </summary>
	private void OnModuleRefundWarningLoaded(GameObject obj, ModuleController controller) {
		if (obj.name == "ok") {
			ProcessModuleRecycle(controller);
		}
	}
	
	/// <summary>
	/// The local controller is disposed right after the request is sent.
	/// </summary>
	private void ProcessModuleRecycle(ModuleController controller) {
		Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimodulerecycle"));
		Lib.Core.Utils.Singleton<RootView>.Inst.BaseComms.Recycle(controller.Id);
		controller.Dispose();				
	}
	
	public void SpawnResearchDialog(string controllerId)
	{
		Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
			"Research Lab","UIAssets/Prefabs/ResearchV2/ResearchDialog.prefab",
			Call<UnityEngine.GameObject>.Make<string>(this.OnResearchDialogLoaded, controllerId), RootView.LAYER_PRIMARY_DIALOGS);
	}
		
	/// <summary>
	/// Expects a ModuleController, which is the only caller branch. The dialog opens later, when
	/// the resulting EditModuleController reaches OnCreateBaseObjectController.
	/// </summary>
	private void ManageModule(ObjectController controller)
	{	ModuleController mc = controller as ModuleController;
		mc.EditModule();	//use the comms to send the RequestEditStart
	}
	
	public void SpawnManageDialog(ObjectController moduleController)
	{
		Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
			"Manage Module", "UIAssets/Prefabs/ManageModule/ManageModuleV2Dialog.prefab",
			Call<GameObject>.Make<ObjectController>(this.OnManageModuleDialogLoaded, moduleController), RootView.LAYER_PRIMARY_DIALOGS);				
	}

	/// <summary>
	/// Keeps this view's selection and RootView's context menu target on the same object.
	/// </summary>
	public void SetContextMenuTarget(BaseObject target)
	{
		SelectedEntity = target;
		Lib.Core.Utils.Singleton<RootView>.Inst.SetContextMenuController(target.Controller);
	}

	/// <summary>
	/// The new module gets its grid position before the base class handles placement.
	/// </summary>
	protected override void OnPlacementModuleLoaded(Module module)
	{
		DetermineLocationForNewModule(module);
		base.OnPlacementModuleLoaded(module);
	}

	public void DetermineLocationForNewModule(Module module) {
		Lib.Core.Math.Vec2 pos;
		// Init is called before the override or the random pick queries the manager. The using
		// block disposes the manager once a cell is chosen.
		using (GridPlacementManager placement = new GridPlacementManager(mModules, mBonusNodes, module)) {
			placement.Init();
			// The RootView override gets first choice. If there is none, or it returns false, a
			// random cell is used.
			if (Lib.Core.Utils.Singleton<RootView>.Inst.OverrideGridPlacementFunction == null || !Lib.Core.Utils.Singleton<RootView>.Inst.OverrideGridPlacementFunction(placement, module, out pos)) {
				pos = placement.RandomallyDetermineCell();
			}
		}
		ModuleController controller = module.BaseModuleControl;
		Lib.Core.Utils.DebugUtils.Assert(!(controller == null));
		log.Info("Placing new module '", controller.Id, "' at ", pos);
		// Sets the local grid position and sends Move with the same coordinates, then moves the
		// camera to that cell's isometric center and selects the module.
		controller.GridPos = pos.ToVector2();
		GetBaseController.BaseComms.Move(controller.Id, pos.X, pos.Y, 0);
		mScrollCamera.LerpTo(Iso.cartGridToIsoCellCenter(controller.GridPos, 1f, 1f), 1f, null);
		module.ModuleSelect();
	}

    /// <summary>
    /// Closes the calling dialog first. A Repair Yard that is repairing or below full health opens
    /// nothing. An unpowered yard shows the unpowered dialog. With no yard, the fleet dialog opens
    /// anyway.
    /// </summary>
    public void SpawnRepairYardAtFleet(string fleetId, DialogController spawnDialog)
    {
        if (spawnDialog != null)
        {
            spawnDialog.Close();
        }

		ModuleController controller = GetBaseController.GetMainBaseObject("RepairYard") as ModuleController;
		if (controller != null) {
			if (controller.ActivityName == "repair" || controller.Health < 1.0f) {
				return;
			}
			if (controller.IsPowered) {
				Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
					"Repair Yard","UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab",
					Call<UnityEngine.GameObject>.Make<string>(this.OnFleetManagementDialogLoaded, fleetId), RootView.LAYER_PRIMARY_DIALOGS, 10);				
			}
			else {
				Lib.Core.Utils.Singleton<RootView>.Inst.SpawnModuleUnpoweredDialog(controller.FullContextStr, false);
			}
		}
		else {
			Lib.Core.Utils.Singleton<Lib.Engine.Entity.UI.UIManagement.UIManager>.Inst.QueueDialog(
				"Repair Yard","UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab",
				Call<UnityEngine.GameObject>.Make<string>(this.OnFleetManagementDialogLoaded, fleetId), RootView.LAYER_PRIMARY_DIALOGS, 10);						
		}

    }
	
	/// <summary>
	/// The store prefab is assumed to carry StoreDialogController. This callback has no null check,
	/// unlike the other dialog callbacks.
	/// </summary>
	private void OnStoreDialogLoaded(GameObject dialog, string tab, string blueprintId)
	{
		StoreDialogController controller = dialog.GetComponent<StoreDialogController>();
		controller.Init(tab, blueprintId);
	}
	
	public void SpawnStoreDialogAtTab(string tab, string blueprintId)
	{
		Singleton<UIManager>.Inst.QueueDialog("Store", "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", Call<GameObject>.Make<string,string>(this.OnStoreDialogLoaded, tab, blueprintId), 50);
	}
	
	/// <summary>
	/// Only an EditModuleController fills the dialog. Any other controller leaves it as loaded.
	/// </summary>
	private void OnManageModuleDialogLoaded(GameObject dialog, ObjectController moduleController)
	{
		ManageModuleV2Controller controller = dialog.GetComponent<ManageModuleV2Controller>();
		if(controller != null && moduleController is EditModuleController) {
			controller.LoadDialogFromController(moduleController as EditModuleController);
		}
	}

	private void OnUpgradeModuleDialogLoaded(GameObject dialog, ModuleController moduleController)
	{
		UpgradeModuleController controller = dialog.GetComponent<UpgradeModuleController>();
		if(controller != null) {
			controller.InitUpgrade(moduleController);
		}
	}
	
	private void OnFleetManagementDialogLoaded(GameObject dialog, string fleetId)
	{
		FleetManagerControllerV2 controller = dialog.GetComponent<FleetManagerControllerV2>();
		if(controller != null) {
			controller.Init(fleetId);
		}
	}
	
	private void OnResearchDialogLoaded(GameObject dialog, string labId)
	{
		ResearchControllerV2 controller = dialog.GetComponent<ResearchControllerV2>();
		if(controller != null) {
			controller.InitResearch(labId);
		}
	}
	
	private void OnModuleRecycleDialogLoaded(GameObject dialog, ModuleController moduleController)
	{
		RecycleModuleController controller = dialog.GetComponent<RecycleModuleController>();
		if(controller != null) {
			controller.Init(moduleController);
		}
	}

	public override void BookmarkObjectAt(Vector2 location) {
		Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);
	}

	/// <summary>
	/// Links to chat only an entity at the point that has a controller. Empty space or an
	/// uncontrolled entity returns silently.
	/// </summary>
	public override void ChatObjectAt(Vector2 location) {
		Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);
		ControlledEntity ce = entity as ControlledEntity;
		if( ce == null ) {
			return;
		}
		if( ce.Controller == null ) {
			return;
		}
		Singleton<RootView>.Inst.ChatController.SetHyperlink(Singleton<RootView>.Inst.HomeClientCoords, ce.Controller, false);
	}

	public void ClearPlacementLock() {
		mPlacementLocked = false;
		mPlacementLockPos = Vector2.zero;
		mPlacementLockSize = Vector2.zero;
	}

	/// <summary>
	/// While locked, only a placement matching this position and size passes
	/// CheckPlacementLegalityAdditionalRules.
	/// </summary>
	public void SetPlacementLocked(Vector2 pos, Vector2 size) {
		mPlacementLocked = true;
		mPlacementLockPos = pos;
		mPlacementLockSize = size;
	}

	/// <summary>
	/// Disabling takes priority over the lock and over the base rules.
	/// </summary>
	public void DisableBuildingPlacement(bool disabled = true) {
		mPlacementDisabled = disabled;
	}

	//override for base specific check for gridcellpos and gridtilepos where the containers give us valid/but not explicitly marhsalled for placement tiles
	public override bool CheckPlacementLegalityAdditionalRules(Vector2 pos, Vector2 size) {
		if (mPlacementDisabled) {
			return false;
		}
		//we add a special case post force pull in here when the context specifies it must be in a certain position
		if (mPlacementLocked) {
			// Both sides are cast to int, which truncates. With a lock at (4.0, 7.0) size (2, 2),
			// a candidate at (4.6, 7.2) size (2, 2) matches as (4, 7), and (5, 7) fails. A match
			// still has to pass the base rules.
			return ((int)(mPlacementLockPos.x) == (int)(pos.x) &&   //base controller core: resolve cCell/CTile mismatch
			        (int)(mPlacementLockPos.y) == (int)(pos.y) &&
			        (int)(mPlacementLockSize.x) == (int)(size.x) && 
			        (int)(mPlacementLockSize.y) == (int)(size.y))
					&& base.CheckPlacementLegalityAdditionalRules(pos, size);
		}
		return base.CheckPlacementLegalityAdditionalRules(pos, size);
	}

	public override void OnModulePositioned(Module mod) {
		base.OnModulePositioned(mod);
		if (OnModulePlaced != null) {
			OnModulePlaced(mod);
		}
	}

	/// <summary>
	/// Width is mCoordee.x - mCoord00.x, so -10 and 30 give 40. The rectangle starts at x 0 and y
	/// mCoorde0.y, and its height is mCoord0e.y - mCoorde0.y.
	/// </summary>
	protected override void CalcBounds() {
		float x = mCoordee.x - mCoord00.x;
		GetBaseController.SetBounds(new Rect(0f, mCoorde0.y, x, mCoord0e.y - mCoorde0.y));
	}
}
}
