/*
 * Registers the script commands with the running ScriptInstance and keeps the state a few of them
 * need: one arrow dialog shared by all arrow commands, footprint entities kept by name, and a
 * countdown for timed waits. Most commands only forward to the instance. The arrow, footprint and
 * follow-dialog commands load their assets asynchronously and finish in callbacks that first check
 * the library and the GameView. Arrow requests made while the arrow dialog is loading are queued
 * and all served when it arrives. A timed wait suspends the script and is counted down in
 * UpdateSuspended, and any resume cancels it.
 */
using System.Collections.Generic;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers.Script;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.Script
{
	// The script commands every script has (registered as the default library "common"): script dialogs,
	// input locks, waits for entities, script objects or time, loading further libraries, and the
	// tutorial's pointers on the base grid (the arrow, footprints and dialogs that follow a grid cell).
	// The view libraries ("base", ...) reach the pointers through GetActiveLibrary<ScriptFunctionCommonLibrary>.
	public sealed class ScriptFunctionCommonLibrary : ScriptFunctionLibrary
	{
		public const string NAME = "common";

		/// <summary>
		/// The arrow dialog is queued under this name, and Dispose closes it by the same name.
		/// </summary>
		private const string ARROW_DIALOG_NAME = "scriptArrow";
		private const string ARROW_DIALOG_PATH = "UIAssets/Prefabs/NUX/Script/ArrowDialog.prefab";
		private const string FOOTPRINT_PATH = "ui/baseui/footprint/footprint.txt";

		private static new Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionCommonLibrary));

		/// <summary>
		/// Null until the dialog has loaded, and null again once it closes, so the next GetArrow
		/// loads a new one.
		/// </summary>
		private ArrowDialogController mArrow;
		/// <summary>
		/// Keeps a single QueueDialog in flight; callbacks that arrive meanwhile wait in
		/// mArrowRequests.
		/// </summary>
		private bool mArrowLoading;
		private List<Call<ArrowDialogController>> mArrowRequests = new List<Call<ArrowDialogController>>();
		/// <summary>
		/// Set from the autoHide argument of the latest pointing command; HideArrow clears it.
		/// </summary>
		private bool mHideArrowOnResume;

		/// <summary>
		/// At most one footprint per script-given name; showing a name again replaces the old
		/// footprint.
		/// </summary>
		private Dictionary<string, Footprint> mFootprints = new Dictionary<string, Footprint>();

		// seconds left of a "wait"; negative when not waiting
		private float mWaitTime = -1f;

		public override string Name
		{
			get { return NAME; }
		}

		public ScriptFunctionCommonLibrary()
		{
		}

		public override void Init(ScriptInstance instance)
		{
			base.Init(instance);

			// Each command's generic arguments are the parameter types the script passes to it.
			Register<string, int, string>("loadDialog", (name, layer, path) => mInstance.LoadDialog(name, layer, path));
			Register<string, int, string, string>("loadDialogWithContext", (name, layer, path, context) => mInstance.LoadDialog(name, layer, path, context));
			Register<string, int, string>("loadAnimatedDialog", (name, layer, path) => mInstance.LoadAnimatedDialog(name, layer, path));
			Register<string>("closeDialog", name => mInstance.CloseDialog(name));

			Register<string, bool>("lockInputToEntity", (path, andChildren) => mInstance.LockInputToEntityObject(path, andChildren));
			Register("lockAllInput", () => mInstance.LockAllInput());
			Register("stopLockingInput", () => mInstance.StopLockingInput());
			Register<string>("setInputLockOnlyOnParents", parents => mInstance.SetInputLockOnlyOnParents(parents));
			Register("clearInputParentLockRestriction", () => mInstance.ClearInputParentLockRestriction());

			Register<string>("waitForEntity", list => mInstance.WaitForEntity(list));
			Register<string>("waitForEntityVisible", list => mInstance.WaitForEntity(list, true));
			Register<string>("waitForScriptObject", list => mInstance.WaitForScriptObject(list));
			Register<string>("waitForScriptObjectActive", list => mInstance.WaitForScriptObject(list, true));
			// Handled here rather than by the instance: the countdown lives in mWaitTime and is
			// checked in UpdateSuspended.
			Register<float>("wait", Wait);

			Register<string>("loadLibrary", name => mInstance.LoadLibrary(name));
			Register<string>("unloadLibrary", name => mInstance.UnloadLibrary(name));

			// The script form takes an entity path, which is resolved by the instance; the public
			// PointArrowAtEntity takes the entity itself.
			Register<string, ArrowDialogController.ArrowDir, bool, string>("pointArrowAtEntity", PointArrowAtEntityPath);
			Register<Vector2, ArrowDialogController.ArrowDir, bool, string>("pointArrowAtGridPos", PointArrowAtGridPos);
			Register("hideArrow", HideArrow);

			Register<string, int, int, int, int, Color32>("showFootprint", ShowFootprintAt);
			Register<string>("removeFootprint", RemoveFootprint);

			Register<string, string, int, int>("loadFollowDialogAtGridPos", LoadFollowDialogAtGridPosition);
		}

		public override void Dispose()
		{
			foreach (Footprint footprint in mFootprints.Values)
			{
				footprint.Dispose();
			}
			mFootprints.Clear();
			mArrowRequests.Clear();
			// Closed only once loaded. A load still under way ends in OnArrowLoaded, whose check
			// destroys the object.
			if (mArrow != null && mInstance != null)
			{
				mInstance.CloseDialog(ARROW_DIALOG_NAME);
			}
			mArrow = null;
			base.Dispose();
		}

		#region Waiting

		private void Wait(float seconds)
		{
			mWaitTime = seconds;
			mInstance.SuspendExecution();
		}

		public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable)
		{
			// Example: wait(1.5) with dt 0.5 gives 1.0, 0.5 and 0.0, which is not below zero, so
			// the script resumes on the fourth update at -0.5. A negative argument never counts
			// down and leaves the decision to the base.
			if (mWaitTime >= 0f)
			{
				mWaitTime -= dt;
				if (mWaitTime < 0f)
				{
					return ScriptUpdateState.Resume;
				}
			}
			// Other suspensions, such as the entity and script-object waits, are decided by the
			// base.
			return base.UpdateSuspended(dt, ref serverReturnVariable);
		}

		public override void OnForceResume()
		{
			base.OnForceResume();
			// Clearing the countdown keeps a stale wait from resuming a later suspension.
			mWaitTime = -1f;
		}

		public override void OnResumeServer()
		{
			base.OnResumeServer();
			mWaitTime = -1f;
			if (mHideArrowOnResume)
			{
				HideArrow();
			}
		}

		#endregion

		#region Arrow

		// hands the script's arrow to callback, loading the arrow dialog the first time. startHidden: the
		// arrow stays inactive until the callback has aimed it and shows it.
		public void GetArrow(Call<ArrowDialogController> callback, bool startHidden)
		{
			if (mArrow != null)
			{
				if (startHidden)
				{
					// Hiding the arrow before the callback keeps it from being seen at its old
					// target. The pointing callbacks show it again only after aiming it.
					mArrow.gameObject.SetActive(false);
				}
				callback.Process(mArrow);
				return;
			}

			mArrowRequests.Add(callback);
			if (!mArrowLoading)
			{
				mArrowLoading = true;
				// Only the first queued request's startHidden reaches the loaded dialog. Both
				// pointing commands pass true.
				Singleton<UIManager>.Inst.QueueDialog(ARROW_DIALOG_NAME, ARROW_DIALOG_PATH,
					Call<GameObject>.Make<bool>(OnArrowLoaded, startHidden), RootView.LAYER_TUTORIAL);
			}
		}

		private void OnArrowLoaded(GameObject go, bool startHidden)
		{
			mArrowLoading = false;
			// The library or script went away during the load, so the new dialog object is
			// destroyed instead of kept.
			if (IsDisposed || mInstance == null)
			{
				Object.Destroy(go);
				return;
			}

			mInstance.OnAnyDialogLoaded(ARROW_DIALOG_NAME, go, null);
			mArrow = go.GetComponent<ArrowDialogController>();
			if (mArrow == null)
			{
				log.Error(LogPrefix(), "the arrow dialog has no ArrowDialogController");
				mArrowRequests.Clear();
				return;
			}
			// Clearing mArrow on close means a closed dialog is never reused.
			mArrow.OnDialogClosed += OnArrowClosed;
			if (startHidden)
			{
				go.SetActive(false);
			}

			// The callbacks run over a copy, so the list is free to change while they run.
			List<Call<ArrowDialogController>> requests = new List<Call<ArrowDialogController>>(mArrowRequests);
			mArrowRequests.Clear();
			for (int i = 0; i < requests.Count; ++i)
			{
				requests[i].Process(mArrow);
			}
		}

		private void OnArrowClosed()
		{
			mArrow = null;
		}

		// points the arrow at an entity; autoHide: the arrow goes away when the script next resumes
		public void PointArrowAtEntity(Lib.Engine.Entity.Entity entity, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			// Recorded at once, before the arrow may even have loaded; a later pointing command
			// overwrites it.
			mHideArrowOnResume = autoHide;
			GetArrow(Call<ArrowDialogController>.Make(delegate(ArrowDialogController arrow)
			{
				// Without a GameView the arrow is left inactive, because the callback returns
				// before showing it.
				if (!InitArrow(arrow, dir, arrowMode))
				{
					return;
				}
				arrow.SetEntityTarget(entity);
				arrow.gameObject.SetActive(true);
			}), true);
		}

		public void PointArrowAtGridPos(Vector2 gridPos, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			mHideArrowOnResume = autoHide;
			GetArrow(Call<ArrowDialogController>.Make(delegate(ArrowDialogController arrow)
			{
				if (!InitArrow(arrow, dir, arrowMode))
				{
					return;
				}
				arrow.SetGridPosTarget(gridPos);
				arrow.gameObject.SetActive(true);
			}), true);
		}

		private void PointArrowAtEntityPath(string entityPath, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			Lib.Engine.Entity.Entity entity = mInstance.GetEntity(entityPath);
			if (entity == null)
			{
				log.Error(LogPrefix(), "pointArrowAtEntity: no entity ", entityPath);
				return;
			}
			PointArrowAtEntity(entity, dir, autoHide, arrowMode);
		}

		private bool InitArrow(ArrowDialogController arrow, ArrowDialogController.ArrowDir dir, string arrowMode)
		{
			GameView view = GetView<GameView>();
			if (view == null)
			{
				return false;
			}
			arrow.Init(view.Iso);
			arrow.SetArrowDir(dir);
			arrow.SetArrowMode(arrowMode);
			return true;
		}

		private void HideArrow()
		{
			// Clearing the flag keeps a later resume from hiding an arrow that was pointed again.
			mHideArrowOnResume = false;
			if (mArrow != null)
			{
				mArrow.gameObject.SetActive(false);
			}
		}

		#endregion

		#region Footprints and follow dialogs

		// shows a footprint of w x h cells at grid cell (x, y) in the given colour; a footprint of the
		// same name is replaced
		public void ShowFootprintAt(string name, int x, int y, int w, int h, Color32 color)
		{
			// Removing here stops the old footprint from showing during the load. The removal is
			// repeated after loading, since another call with the same name may have finished
			// first.
			RemoveFootprint(name);
			Singleton<EntityManager>.Inst.Load(FOOTPRINT_PATH,
				Call<Lib.Engine.Entity.Entity>.Make<string, int, int, int, int, Color32>(OnFootprintLoaded, name, x, y, w, h, color));
		}

		private void OnFootprintLoaded(Lib.Engine.Entity.Entity entity, string name, int x, int y, int w, int h, Color32 color)
		{
			Footprint footprint = entity as Footprint;
			// If the library is disposed or there is no GameView, the loaded entity is disposed
			// and nothing is kept.
			GameView view = IsDisposed ? null : GetView<GameView>();
			if (footprint == null || view == null)
			{
				if (entity != null)
				{
					entity.Dispose();
				}
				return;
			}

			view.ModuleEntityLayer.AddChild(footprint);
			footprint.Init();
			footprint.GameView = view;
			footprint.Iso = view.Iso;
			footprint.IsManuallyControlled = true;
			footprint.BuildingSize = new Vector2(w, h);
			footprint.GridPos = new Vector2(x, y);
			// Placed at the centre of the w x h block of cells whose grid position is (x, y),
			// converted to iso coordinates.
			footprint.Pos = view.Iso.cartGridToIsoCellCenter(footprint.GridPos, w, h);
			footprint.SetState(footprint.CurrentState);
			footprint.SetColor(color);

			RemoveFootprint(name);
			mFootprints[name] = footprint;
		}

		private void RemoveFootprint(string name)
		{
			Footprint footprint;
			if (mFootprints.TryGetValue(name, out footprint))
			{
				mFootprints.Remove(name);
				footprint.Dispose();
			}
		}

		// loads a script dialog that stays over grid cell (x, y) of the base
		public void LoadFollowDialogAtGridPosition(string name, string path, int xGrid, int yGrid)
		{
			// The grid cell travels with the load callback as a Vector2, and the dialog goes on
			// the tutorial layer.
			mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, null,
				Call<GameObject>.Make<Vector2>(OnFollowDialogLoaded, new Vector2(xGrid, yGrid)));
		}

		private void OnFollowDialogLoaded(GameObject go, Vector2 gridPos)
		{
			FollowEntityDialog dialog = go.GetComponent<FollowEntityDialog>();
			GameView view = GetView<GameView>();
			if (dialog == null || view == null)
			{
				// The dialog stays loaded but does not follow the cell.
				log.Error(LogPrefix(), "follow dialog ", go.name, " cannot follow grid cell ", gridPos);
				return;
			}
			dialog.Init(view.Iso);
			dialog.SetGridPosTarget(gridPos);
		}

		#endregion
	}
}
