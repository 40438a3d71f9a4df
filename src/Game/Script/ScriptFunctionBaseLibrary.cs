/*
 * Exposes tutorial script functions under the "base" name for camera focus, building placement
 * locks, input flags on the game view, and arrows, footprints and dialogs placed on grid cells.
 * Waiting functions set mSuspendReason and suspend the script instance. UpdateSuspended then polls
 * InteralUpdateSuspended each frame and resumes the script once the condition for that reason
 * holds. The unpowered-location flow depends on call order: setNextModuleToUnpoweredLocation
 * installs a one-shot placement override on RootView, which records the next placed module and a
 * pair of unpowered and powered grid positions that later functions read. Dispose, OnForceResume
 * and OnResumeServer run stored cleanup delegates so event handlers are unhooked when the script
 * stops waiting.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers.Script;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;
using System;

namespace Game.Script
{
	public sealed class ScriptFunctionBaseLibrary : ScriptFunctionLibrary
	{
		public const string NAME = "base";
		
		/// <summary>
		/// Hides the inherited log field, so messages from this library go to a logger keyed to
		/// this class.
		/// </summary>
		private static new Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionBaseLibrary));
		
		/// <summary>
		/// States a suspended script can be in; None means UpdateSuspended leaves the decision to
		/// the base class.
		/// </summary>
		private enum SuspendReason
		{
			None,
			/// <summary>
			/// Set by the module-placed handler, so the script resumes on the next poll rather than
			/// inside the placement event.
			/// </summary>
			ResumeNextFrame,
			WaitingForPlace,
			WaitingForBaseControlledEntities,
			WaitingForModuleInUnpoweredLocation
		}
		
		private SuspendReason mSuspendReason;
		/// <summary>
		/// Cleanup from WaitForModulePlace that unsubscribes its OnModulePlaced handler when the
		/// wait ends early; cleared on a normal resume, by which point the handler has already
		/// removed itself.
		/// </summary>
		private System.Action mForcedResumeCall;
		/// <summary>
		/// Ids from waitForBaseControllerEntities; every one must resolve to a controller and a
		/// view entity before the script resumes.
		/// </summary>
		private string[] mWaitForControlledEntities;
		
		/// <summary>
		/// Filled by OnOverrideGridPlacement and reset by SetNextModuleToUnpoweredLocation; both
		/// locations stay at Vec2.zero until a placement is overridden.
		/// </summary>
		private bool mFoundUnpoweredLocation;
		private Vec2 mUnpoweredLocation = Vec2.zero;
		private Vec2 mPoweredLocation = Vec2.zero;
		private string mUnpoweredModuleId;
		
		/// <summary>
		/// Cleanup from PlayUnpoweredMoveModuleSquence; it cancels a pending arrow callback and
		/// unhooks the module pickup and drop handlers.
		/// </summary>
		private System.Action mClearUnpoweredToPoweredArrow;
		
		public override string Name { get { return NAME; } }
		
		public ScriptFunctionBaseLibrary() { }
		
		public override void Init(ScriptInstance instance)
		{
			// The generic arguments of each Register call give the types of the arguments the
			// script passes, in order.
			base.Init(instance);
			
			Register<string,float>("focusOnBuilding", FocusOnBuilding);
			
			Register<Vector2, Vector2, float>("focusOnGridCell", FocusOnGridCell);
			
			Register<Vector2, Vector2>("lockBuildingPlacement", LockBuildingPlacement);
			
			Register("clearBuildingPlacementLock", ClearBuildingPlacementLock);
			
			Register("disableBuildingPlacement", DisableBuildingPlacement);
			
			Register("enableBuildingPlacement", EnableBuildingPlacement);
			
			Register("waitForModulePlace", WaitForModulePlace);
			
			Register("disableCameraMoveOnModuleDrag", DisableCameraMoveOnModuleDrag);
			
			Register("enableCameraMoveOnModuleDrag", EnableCameraMoveOnModuleDrag);
			
			Register("disableModuleSelect", DisableModuleSelect);
			
			Register("enableModuleSelect", EnableModuleSelect);
			
			Register("disableModuleMove", DisableModuleMove);

			Register("enableModuleMove", EnableModuleMove);
			
			Register<string>("preventCompletion", PreventCompletion);

			Register<string>("allowCompletion", AllowCompletion);

			Register<string>("waitForBaseControllerEntities", WaitForBaseControllerEntities);
			
			Register<string>("selectModule", SelectModule);
			
			Register<string>("setHomePlanetContext", SetHomePlanetContext);
			
			Register("setNextModuleToUnpoweredLocation", SetNextModuleToUnpoweredLocation);
			
			Register("waitForModuleInUnpoweredLocation", WaitForModuleInUnpoweredLocation);
			
			Register("enableInputOnUnpoweredModule", EnableInputOnUnpoweredModule);
			
			Register("disableInputOnUnpoweredModule", DisableInputOnUnpoweredModule);

			Register<string, string>("playUnpoweredMoveModuleSquence", PlayUnpoweredMoveModuleSquence);

			// Passes a null arrow mode so the two-argument script form reuses the three-argument
			// method.
			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtUnpoweredModule", (a,b) => PointArrowAtUnpoweredModule(a, b, null));

			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowModeAtUnpoweredModule", PointArrowAtUnpoweredModule);

			// The lambda reads mPoweredLocation when the script calls it, not at registration, so
			// it uses the latest overridden placement, locked to a one-cell area.
			Register("lockBuildingPlacementToPoweredLocation", () => LockBuildingPlacement(mPoweredLocation.ToVector2(), Vector2.one));

			// These location lambdas also read the fields at call time; before any override has
			// run they target cell 0,0.
			Register<string, string>("loadFollowDialogAtUnpoweredLocation", (a, b) => LoadFollowDialogAtGridPosition(a, b, mUnpoweredLocation.X, mUnpoweredLocation.Y));

			Register<string, Color32>("showFootprintAtUnpoweredLocation", (a, b) => ShowFootprintAt(mUnpoweredLocation, a, b));

			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtUnpoweredLocation", (a,b) => PointArrowAtGridPos(mUnpoweredLocation, a, b, null));

			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowMoveAtUnpoweredLocation", (a, b, c) => PointArrowAtGridPos(mUnpoweredLocation, a, b, c));

			Register<string, string>("loadFollowDialogAtPoweredLocation", (a, b) => LoadFollowDialogAtGridPosition(a, b, mPoweredLocation.X, mPoweredLocation.Y));
			
			Register<string, Color32>("showFootprintAtPoweredLocation", (a, b) => ShowFootprintAt(mPoweredLocation, a, b));
			
			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtPoweredLocation", (a,b) => PointArrowAtGridPos(mPoweredLocation, a, b, null));
			
			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowMoveAtPoweredLocation", (a, b, c) => PointArrowAtGridPos(mPoweredLocation, a, b, c));
		}
		
		/// <summary>
		/// Runs both cleanup delegates so no event handler outlives the library, then releases the
		/// placement override only if this library still owns it.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if(mForcedResumeCall != null)
			{
				mForcedResumeCall();
				mForcedResumeCall = null;
			}
			if(mClearUnpoweredToPoweredArrow != null)
			{
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
			ClearPlacementCallback();
		}
		
		public override void OnResumeServer()
		{
			base.OnResumeServer();
			if(mClearUnpoweredToPoweredArrow != null)
			{
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
		}
		
		/// <summary>
		/// The forced-resume cleanup runs only if a suspension was active, but it is dropped either
		/// way so it cannot run twice.
		/// </summary>
		public override void OnForceResume()
		{
			base.OnForceResume();
			if(mSuspendReason != SuspendReason.None)
			{
				mSuspendReason = SuspendReason.None;
				if(mForcedResumeCall != null)
					mForcedResumeCall();
			}
			mForcedResumeCall = null;
			
			if(mClearUnpoweredToPoweredArrow != null)
			{
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
		}
		
		/// <summary>
		/// When this library's own wait condition holds, the script resumes and the cleanup is
		/// dropped; otherwise the base class decides.
		/// </summary>
		public override ScriptUpdateState UpdateSuspended (float dt, ref string serverReturnVariable)
		{
			if(mSuspendReason != SuspendReason.None && InteralUpdateSuspended(dt))
			{
				mSuspendReason = SuspendReason.None;
				mForcedResumeCall = null;
				return ScriptUpdateState.Resume;
			}
			return base.UpdateSuspended (dt, ref serverReturnVariable);
		}
		
		/// <summary>
		/// Returns true when the current wait is over. WaitingForPlace falls through to false here
		/// and ends only when the placement handler switches the reason to ResumeNextFrame.
		/// </summary>
		private bool InteralUpdateSuspended(float dt)
		{
			switch(mSuspendReason)
			{
				case SuspendReason.ResumeNextFrame:
					return true;
				// Requires the base view to be current. For ids "a,b", both must have a controller
				// and a view entity; the first miss returns false and the check repeats on the
				// next frame.
				case SuspendReason.WaitingForBaseControlledEntities:
					BaseController bc = Singleton<RootView>.Inst.BaseControl;
					BaseView bv = Singleton<RootView>.Inst.CurrentView as BaseView;
					if(bv == null || bc == null)
						return false;
					
					foreach(string s in mWaitForControlledEntities)
					{
						ObjectController oc = bc.FindObj(s);
						if(oc == null)
							return false;
						
						Lib.Engine.Entity.Entity ve = bv.GetEntityFromController(oc);
						if(ve == null)
							return false;
					}
					// Ids are dropped once all resolve, so a later wait must supply new ones.
					mWaitForControlledEntities = null;
					return true;
				case SuspendReason.WaitingForModuleInUnpoweredLocation:
					return mFoundUnpoweredLocation;
			}
			
			return false;
		}
		
		private void FocusOnBuilding(string id, float time)
		{
			Singleton<RootView>.Inst.ScrollToBaseObjectByID(id, time);
		}
		
		private void SetHomePlanetContext(string contextStr)
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			
			// Results that exist but are not a Context are treated as missing too.
			Context context = Context.Root.Exists(contextStr) as Context;
			if(context == null)
			{
				log.Error(LogPrefix() , "Unable to find home planet context: ", contextStr);
				return;
			}
			gv.SetHomePlanetContext(context);
		}
		
		private void FocusOnGridCell(Vector2 gridPos, Vector2 gridSize, float time)
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			gv.ScrollToGridCoordinates(gridPos, gridSize, time);
		}
		
		private void LockBuildingPlacement(Vector2 pos, Vector2 size)
		{
			BaseView bv = GetView<BaseView>(true);
			if(bv == null)
				return;
			bv.SetPlacementLocked(pos, size);
		}
		
		private void DisableCameraMoveOnModuleDrag()
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			gv.AllowModuleDragMoveCamera = false;
		}
		
		private void EnableCameraMoveOnModuleDrag()
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			gv.AllowModuleDragMoveCamera = true;
		}
		
		private void DisableModuleSelect()
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			gv.AllowModuleSelect = false;
		}
		
		private void EnableModuleSelect()
		{
			GameView gv = GetView<GameView>(false);
			if(gv == null)
				return;
			gv.AllowModuleSelect = true;
		}
		
		private void DisableModuleMove()
		{
			GameView gv = GetView<GameView>(true);
			if(gv == null)
				return;
			gv.AllowModuleMove = false;
		}
		
		private void EnableModuleMove()
		{
			GameView gv = GetView<GameView>(false);
			if(gv == null)
				return;
			gv.AllowModuleMove = true;
		}
		
		private void ClearBuildingPlacementLock()
		{
			BaseView bv = GetView<BaseView>(false);
			if(bv == null)
				return;
			bv.ClearPlacementLock();
		}
		
		private void DisableBuildingPlacement()
		{
			BaseView bv = GetView<BaseView>(true);
			if(bv == null)
				return;
			bv.DisableBuildingPlacement(true);
		}
		
		private void EnableBuildingPlacement()
		{
			BaseView bv = GetView<BaseView>(false);
			if(bv == null)
				return;
			bv.DisableBuildingPlacement(false);
		}
		
		/// <summary>
		/// Suspends the script until the base view reports a module placed; if there is no base
		/// view, the script is not suspended.
		/// </summary>
		private void WaitForModulePlace()
		{
			BaseView v = GetView<BaseView>(true);
			if(v == null)
				return;
			
			// Declared as null first so the delegate body can refer to itself to unsubscribe.
			Action<Module> onPlacedCallback = null;
			onPlacedCallback = delegate(Module m) {
				// A null reference means the handler was already removed, which guards against a
				// second invocation.
				if(onPlacedCallback == null)
					return;
				
				v.OnModulePlaced -= onPlacedCallback;
				onPlacedCallback = null;
				
				// A placement after disposal or after the wait was force-resumed is ignored.
				if(IsDisposed || mSuspendReason != SuspendReason.WaitingForPlace)
					return;
				
				mSuspendReason = SuspendReason.ResumeNextFrame;
			};
			
			mForcedResumeCall = delegate() {
				if(onPlacedCallback != null)
				{
					v.OnModulePlaced -= onPlacedCallback;
					onPlacedCallback = null;
				}
			};
			v.OnModulePlaced += onPlacedCallback;
			

			// The reason is set after subscribing, so the handler's reason check matches once the
			// wait begins.
			mSuspendReason = SuspendReason.WaitingForPlace;
			mInstance.SuspendExecution();
		}
		
		private void PreventCompletion(string id)
		{
			ModuleController mc = Singleton<RootView>.Inst.BaseControl.FindObj<ModuleController>(id);
			if(mc == null)
			{
				log.Error(LogPrefix() , "Unable to find module: ", id);
				return;
			}
			
			// Passing true here and false in AllowCompletion toggles the same module setting.
			mc.DisableProgressCompleteAndReset(true);
		}

		private void AllowCompletion(string id)
		{
			ModuleController mc = Singleton<RootView>.Inst.BaseControl.FindObj<ModuleController>(id);
			if(mc == null)
			{
				log.Error(LogPrefix() , "Unable to find module: ", id);
				return;
			}
			
			mc.DisableProgressCompleteAndReset(false);
		}
		
		private void WaitForBaseControllerEntities(string ids)
		{
			// Split does not trim, so "a, b" would look up " b"; ids must be written without
			// spaces around the commas.
			mWaitForControlledEntities = ids.Split(',');
			mSuspendReason = SuspendReason.WaitingForBaseControlledEntities;
			mInstance.SuspendExecution();
		}
		
		private void SelectModule(string id)
		{
			BaseView bv = GetView<BaseView>(true);
			if(bv == null)
				return;
			
			ModuleController mc = Singleton<RootView>.Inst.BaseControl.FindObj<ModuleController>(id);
			if(mc == null)
			{
				log.Error(LogPrefix() , "Unable to find module: ", id);
				return;
			}
			
			Module module = bv.GetEntityFromController(mc) as Module;
			
			if(module == null)
			{
				log.Error(LogPrefix() , "Unable to find entity for module: ", id);
				return;
			}
			
			module.ModuleSelect();
		}
		
		/// <summary>
		/// Resumes once mFoundUnpoweredLocation is true. Only SetNextModuleToUnpoweredLocation
		/// resets that flag, so a flag left true by an earlier placement resumes the script on the
		/// next poll.
		/// </summary>
		private void WaitForModuleInUnpoweredLocation()
		{
			mSuspendReason = SuspendReason.WaitingForModuleInUnpoweredLocation;
			mInstance.SuspendExecution();
		}
		
		/// <summary>
		/// Clears the previous result, then routes the next grid placement through
		/// OnOverrideGridPlacement.
		/// </summary>
		private void SetNextModuleToUnpoweredLocation()
		{
			mFoundUnpoweredLocation = false;
			mUnpoweredLocation = Vec2.zero;
			mPoweredLocation = Vec2.zero;
			Singleton<RootView>.Inst.OverrideGridPlacementFunction = OnOverrideGridPlacement;
		}
		
		private void ClearPlacementCallback()
		{
			// Delegate equality matches the same method on this instance, so an override installed
			// by another script is left in place.
			if(Singleton<RootView>.Inst.OverrideGridPlacementFunction == OnOverrideGridPlacement) // Let another script use it if necessary 
				Singleton<RootView>.Inst.OverrideGridPlacementFunction = null;
		}
		
		/// <summary>
		/// Handles one placement only. It records the module id, asks the placement manager for the
		/// unpowered and powered cells, places the module on the unpowered one and uninstalls
		/// itself. Returning false with a zero position declines the override.
		/// </summary>
		private bool OnOverrideGridPlacement(GridPlacementManager placementManager, Module module, out Vec2 pos)
		{
			if(IsDisposed || module == null || module.Controller == null)
			{
				pos = Vec2.zero;
				return false;
			}
			
			mUnpoweredModuleId = module.Controller.Id;
			mFoundUnpoweredLocation = true;
			placementManager.SelectTutorialUnpoweredLocation(out mUnpoweredLocation, out mPoweredLocation);
			pos = mUnpoweredLocation;
			ClearPlacementCallback();
			return true;
		}
		
		/// <summary>
		/// Resolves the recorded id through the base controller and then the view entity, logging
		/// whichever step fails and returning null.
		/// </summary>
		private Module GetUnpoweredModuleEntity()
		{
			if(string.IsNullOrEmpty(mUnpoweredModuleId))
			{
				log.Error(LogPrefix() , "Unpowered module id not specified");
				return null;
			}
			
			BaseController bc = Singleton<RootView>.Inst.BaseControl;
			if(bc == null)
			{
				log.Error(LogPrefix() , "Base controller is null");
				return null;
			}
			
			BaseView bv = GetView<BaseView>(true);
			if(bv == null)
				return null;
			
			ObjectController oc = Singleton<RootView>.Inst.BaseControl.FindObj(mUnpoweredModuleId);
			if(oc == null)
			{
				log.Error(LogPrefix() , "Unable to find controller: ", mUnpoweredModuleId);
				return null;
			}
			
			Module ent = bv.GetEntityFromController(oc) as Module;
			if(ent == null)
			{
				log.Error(LogPrefix() , "Unable to find visual entity for controller: ", mUnpoweredModuleId);
				return null;
			}

			return ent;
		}
		
		private void EnableInputOnUnpoweredModule()
		{
			Module mod = GetUnpoweredModuleEntity();
			if(mod == null)
				return;
			
			// Paired with RemoveManualEnableInput in DisableInputOnUnpoweredModule to lift and
			// restore input blocking on this one module.
			mInstance.ManualEnableInputOnEntity(mod);
		}
		
		private void DisableInputOnUnpoweredModule()
		{
			Module mod = GetUnpoweredModuleEntity();
			if(mod == null)
				return;
			
			mInstance.RemoveManualEnableInput(mod);
		}

		/// <summary>
		/// Each argument is a comma-separated list of dialog paths. While the unpowered module is
		/// held, the arrow points at the powered cell and the powered dialogs show; on drop, the
		/// arrow returns to the module and the unpowered dialogs show.
		/// </summary>
		private void PlayUnpoweredMoveModuleSquence(string unpoweredDialogsStr, string poweredDialogsStr)
		{
			string[] unpoweredDialogsPaths = unpoweredDialogsStr.Split(',');
			string[] poweredDialogsPaths = poweredDialogsStr.Split(',');
			ScriptFunctionCommonLibrary lib = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();

			if(lib == null)
			{
				log.Error(LogPrefix() , "Common library is not currently active");
				return;
			}
			
			Module ent = GetUnpoweredModuleEntity();
			if(ent == null)
				return;
			
			BaseView bv = GetView<BaseView>(true);
			if(bv == null)
				return;
			
			Action clearCallbacks = null;
			// Covers a cleanup that runs before GetArrow delivers the arrow; the callback then
			// returns without subscribing anything.
			bool cancelled = false;

			mClearUnpoweredToPoweredArrow = delegate() {
				cancelled = true;
				if(clearCallbacks != null)
					clearCallbacks();
				clearCallbacks = null;
			};

			lib.GetArrow(Call<ArrowDialogController>.Make(delegate(ArrowDialogController arrow) {
				if(cancelled)
					return;

				arrow.Init(bv.Iso);
				arrow.SetArrowDir(ArrowDialogController.ArrowDir.Down);
				arrow.SetArrowMode(null);
				arrow.gameObject.SetActive(true);
				
				Action onArrowPickup = null;
				Action onArrowDrop = null;

				// Unsubscribes both handlers and nulls ent and arrow, so any handler invocation
				// still pending returns early on its null checks.
				clearCallbacks = delegate() {
					if(onArrowPickup == null && onArrowDrop == null)
						return;
					if(onArrowPickup != null)
					{
						ent.OnModulePickup -= onArrowPickup;
						onArrowPickup = null;
					}
					if(onArrowDrop != null)
					{
						ent.OnModuleDrop -= onArrowDrop;
						onArrowDrop = null;
					}
					ent = null;
					arrow = null;
				};

				// true shows the powered dialog set and hides the unpowered set; false does the
				// reverse. Paths with no dialog are skipped.
				Action<bool> showDialogs = delegate(bool showPowered) {
					if(IsDisposed || mInstance == null)
						return;
					foreach(string s in poweredDialogsPaths)
					{
						DialogController dc = mInstance.GetDialog(s);
						if(dc != null)
							dc.gameObject.SetActive(showPowered);
					}
					foreach(string s in unpoweredDialogsPaths)
					{
						DialogController dc = mInstance.GetDialog(s);
						if(dc != null)
							dc.gameObject.SetActive(!showPowered);
					}
				};

				// Captured once when the arrow arrives, so a later placement override does not
				// move this target.
				Vector2 powerdLoc = mPoweredLocation.ToVector2();
				onArrowPickup = delegate() {
					if(IsDisposed || mInstance == null || arrow == null || ent == null)
						return;
					arrow.SetGridPosTarget(powerdLoc);
					showDialogs(true);
				};
				onArrowDrop = delegate() {
					if(IsDisposed || mInstance == null || arrow == null || ent == null)
						return;
					arrow.SetEntityTarget(ent);
					showDialogs(false);
				};

				// The handlers are attached before the initial onArrowDrop call, which sets the
				// starting state to the arrow on the module with the unpowered dialogs shown.
				ent.OnModulePickup += onArrowPickup;
				ent.OnModuleDrop += onArrowDrop;

				// Initialize
				onArrowDrop();
			}), true);
		}

		/// <summary>
		/// Needs both the common library and the recorded unpowered module; if either is missing,
		/// nothing is drawn.
		/// </summary>
		private void PointArrowAtUnpoweredModule(ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			ScriptFunctionCommonLibrary lib = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(lib == null)
			{
				log.Error(LogPrefix() , "Common library is not currently active");
				return;
			}
			
			Module ent = GetUnpoweredModuleEntity();
			if(ent == null)
				return;
			
			lib.PointArrowAtEntity(ent, dir, autoHide, arrowMode);
		}

		/// <summary>
		/// Converts the Vec2 cell to a Vector2 for the common library.
		/// </summary>
		private void PointArrowAtGridPos(Vec2 pos, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			ScriptFunctionCommonLibrary lib = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(lib == null)
			{
				log.Error(LogPrefix() , "Common library is not currently active");
				return;
			}

			lib.PointArrowAtGridPos(pos.ToVector2(), dir, autoHide, arrowMode);
		}

		private void ShowFootprintAt(Vec2 pos, string name, Color32 color)
		{
			ScriptFunctionCommonLibrary lib = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(lib == null)
			{
				log.Error(LogPrefix() , "Common library is not currently active");
				return;
			}
			
			// The footprint covers a single 1 by 1 cell at the given grid position.
			lib.ShowFootprintAt(name, pos.X, pos.Y, 1, 1, color);
		}
		
		/// <summary>
		/// Forwards to the common library, which must be active in the same script instance.
		/// </summary>
		private void LoadFollowDialogAtGridPosition(string name, string path, int xGrid, int yGrid)
		{
			ScriptFunctionCommonLibrary lib = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(lib == null)
			{
				log.Error(LogPrefix() , "Common library is not currently active");
				return;
			}
			
			lib.LoadFollowDialogAtGridPosition(name, path, xGrid, yGrid);
		}
	}
}
