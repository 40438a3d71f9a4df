using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using static Game.Entity.RootView;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.Script;
using Lib.Engine.Event;
using Lib.Core.Process;

namespace Lib.Engine.Script
{
	/// <summary>
	/// One server-driven script on the client. The server sends commands through Run, which
	/// dispatches them to the loaded libraries; a command may suspend the script until a dialog,
	/// entity, script object or library condition is met, and ResumeServer then answers using the
	/// response id of the last server command.
	/// </summary>
	public class ScriptInstance : Disposable
	{
		private IScriptComms mComms;
		private string mId;
		private string mLogIdentifier;
		private string mResponseId;
		private LockInputToEntity mLockedEntity;
		private bool mAutoLock = false;

		/// <summary>
		/// Only Suspended, Entity and WaitForScriptObject are polled by Update (see NeedsUpdate);
		/// Dialog is resumed from the dialog load callback.
		/// </summary>
		public enum ExecutionState { WaitingForServer, Suspended, Dialog, Entity, WaitTransitionClose, WaitForScriptObject }
		private ExecutionState mState;
		private List<ScriptFunctionLibrary> mLibraries;

		/// <summary>
		/// Both lists run inside ResumeServer before the server is told to continue, plain calls
		/// first.
		/// </summary>
		private List<Call> mCallOnResume = new List<Call>();
		private List<PendingScriptCall> mRunOnResume = new List<PendingScriptCall>();
		struct PendingScriptCall
		{
			internal string Cmd;
			internal string[] Args;

			public override string ToString()
			{
				if (Args != null && Args.Length > 0)
				{
					return new StringBuilder().Append('(').Append(Cmd).Append(" \"").Append(string.Join("\" \"", Args)).Append("\")").ToString();
				}
				else
				{
					return new StringBuilder(Cmd.Length + 2).Append('(').Append(Cmd).Append(')').ToString();
				}
			}
		}

		private List<PendingScriptCall> mRunOnDestroy;

		private Dictionary<string, DialogController> mScriptDialogs = new Dictionary<string, DialogController>();

		private GameObject mHiddenGameObjectRoot;
		private List<HiddenDialog> mHiddenDialogs;
		private bool mCanBePaused;

		struct HiddenDialog
		{
			internal DialogController Dialog;
			internal Transform PreviousTransform;
		}

		private static readonly string[] SCRIPT_DIALOG_LAYER = new string[] { "scriptdialog" };

		/// <summary>
		/// Seconds left before the current suspension is forced to resume; -1 means none.
		/// ResumeServer resets it, so a timeout covers only the next suspension.
		/// </summary>
		private float mTimeout = -1.0f;
		private Call mTimeoutCall;

		private List<GameObject> mLockedGameObjects = new List<GameObject>();
		private List<Entity.Entity> mManualEnabledEntities;
		private string[] mAlwaysEnableEntities;
		private string[] mInputLockParentRestrictions;
		private List<GameObject> mLockedGameObjectParents = new List<GameObject>();

		private string[] mWaitScriptObjects;
		private bool mWaitForObjectsExists = true;
		private bool mWaitForObjectsActive = true;

		struct WaitEntityPath
		{
			internal string[] Path;
			internal string FullPath;
		}
		private WaitEntityPath[] mWaitEntities;
		private bool mWaitForEntityVisible = false;
		private bool mWaitForEntityExists = true;

		/// <summary>
		/// Sent to the server once per instance, from Init.
		/// </summary>
		private const int CLIENT_SCRIPT_VER = 5;

		#region Skip tutorial
		private const string SCRIPT_SKIP_TUTORIAL_DIALOG = "skipTutorialDialog";
		private const string SCRIPT_SKIP_TUTORIAL_DIALOG_PATH = "ui/dialog/messageboxdynamic/visual.txt";
		private const string SCRIPT_SKIP_TUTORIAL_DIALOG_CONTEXT = "dialog.messagebox.tutSkip";
		/// <summary>
		/// Expands to "skipTutorialDialog.yes,skipTutorialDialog.no,skipTutorialDialog.close".
		/// </summary>
		private const string SCRIPT_SKIP_TUTORIAL_ALWAYS_ENABLE = SCRIPT_SKIP_TUTORIAL_DIALOG + ".yes," +
			SCRIPT_SKIP_TUTORIAL_DIALOG + ".no," + SCRIPT_SKIP_TUTORIAL_DIALOG + ".close";
		#endregion

		private static Logger log = Log.GetLoggerForClass(typeof(ScriptInstance));

		#region Callbacks

		public bool NeedsUpdate
		{
			get { return mState == ExecutionState.Suspended || mState == ExecutionState.WaitForScriptObject || mState == ExecutionState.Entity; }
		}

		public string[] AlwaysEnableEntities
		{ set { mAlwaysEnableEntities = value; } }

		public bool AutoLock
		{
			get { return mAutoLock; }
			set { mAutoLock = value; }
		}

		public bool CanBePaused
		{
			get { return mCanBePaused; }
			set
			{
				mCanBePaused = value;
				// If the manager is already paused when pausing becomes allowed, hide the dialogs
				// now rather than waiting for the next pause change.
				if (mCanBePaused && Singleton<ScriptManager>.Inst.IsPaused)
				{
					OnPauseStateChanged(mCanBePaused);
				}
			}
		}

		public bool IsPaused
		{
			get
			{
				return CanBePaused && Singleton<ScriptManager>.Inst.IsPaused;
			}
		}

		#endregion

		#region Init / Cleanup

		public void Init(string id, IScriptComms comms, ScriptFunctionLibrary[] defaultLibraries)
		{
			mId = id;
			mComms = comms;

			// Inform the server what version of data this client 
			// uses. Server may then make necessary corrections.
			mComms.SendClientScriptVersion(id, CLIENT_SCRIPT_VER);

			int count = defaultLibraries.Length;
			mLibraries = new List<ScriptFunctionLibrary>(count);
			for (int i = 0; i < count; ++i)
			{
				ScriptFunctionLibrary library = defaultLibraries[i];
				library.Init(this);
				mLibraries.Add(library);
			}
		}

		public override void Dispose()
		{
			// Destroy calls run first, while libraries, comms and dialogs are still available to
			// the commands they issue.
			ProcessDestroyCalls();
			base.Dispose();

			ClearInputLocks();
			ClearInputParentLockRestriction();
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				mLibraries[i].Dispose();
			}
			SafeDispose(ref mLockedEntity);
			if (mScriptDialogs != null)
			{
				// Closing a dialog triggers its close handler, set mScriptDialogs
				// to null first to avoid having to remove them all
				Dictionary<string, DialogController> dialogs = mScriptDialogs;
				mScriptDialogs = null;

				foreach (DialogController dialog in dialogs.Values)
				{
					dialog.Close();
				}
				// NOTE! They're not yet disposed
			}

			if (mHiddenGameObjectRoot != null)
			{
				// Ensure there are no children still - Any DestroyObject calls 
				// to the root should delete the children if this line is hit
				DebugUtils.Assert(mHiddenGameObjectRoot.transform.childCount == 0, "Disposing hidden game object but it still has ", mHiddenGameObjectRoot.transform.childCount, " children.");

				UnityEngine.Object.Destroy(mHiddenGameObjectRoot);
			}
			mHiddenDialogs = null;

			// Clear potential circular references
			mComms = null;
			mLibraries = null;
			mCallOnResume = null;
			mRunOnResume = null;
			mRunOnDestroy = null;
			mLockedGameObjects = null;
			mLockedGameObjectParents = null;
			mWaitEntities = null;
			mWaitScriptObjects = null;
			mTimeoutCall = null;
			mAlwaysEnableEntities = null;
		}

		private void ClearInputLocks()
		{
			// Unlocks global UI input and drops every object this instance locked; the locked
			// entity is kept, with an empty list.
			UICamera.LockUIInput = false;
			foreach (GameObject go in mLockedGameObjects)
			{
				UICamera.RemoveInputLockObject(go);
			}
			mLockedGameObjects.Clear();
			if (mLockedEntity != null)
			{
				mLockedEntity.LockedEntities.Clear();
			}
		}

		#endregion
		#region Pausing
		/// <summary>
		/// If dialog controller exists and the script is paused then move the dialog
		/// to a hidden gameobject so it won't interact with the game.
		/// </summary>
		/// <param name="controller"> DialogController that should be processed for script pauses </param>
		public void UpdatePausedDialogState(DialogController controller)
		{
			if (IsPaused && controller != null)
			{
				DebugUtils.Assert(mHiddenGameObjectRoot != null, "Script is paused but no hidden game object root exists");
				DebugUtils.Assert(mHiddenDialogs != null, "Script is paused but no list of hidden dialogs");

				// A dialog that is already hidden is left alone, so its recorded original parent
				// is not overwritten with the hidden root.
				foreach (HiddenDialog hiddenDialog in mHiddenDialogs)
				{
					if (hiddenDialog.Dialog == controller)
					{
						return;
					}
				}

				Transform previousParent = controller.transform.parent;
				controller.transform.parent = mHiddenGameObjectRoot.transform;

				mHiddenDialogs.Add(new HiddenDialog
				{
					Dialog = controller,
					PreviousTransform = previousParent
				});
			}
		}

		public void OnPauseStateChanged(bool isPaused)
		{
			if (CanBePaused)
			{
				// Unpausing restores each dialog to its recorded parent, skipping dialogs disposed
				// meanwhile; the list is dropped so the next pause builds a fresh one.
				if (!isPaused && mHiddenDialogs != null)
				{
					foreach (HiddenDialog hiddenDialog in mHiddenDialogs)
					{
						if (hiddenDialog.Dialog != null && !hiddenDialog.Dialog.IsDisposed)
						{
							hiddenDialog.Dialog.transform.parent = hiddenDialog.PreviousTransform;
						}
					}

					mHiddenDialogs = null;
				}
				else if (isPaused && mHiddenDialogs == null)
				{
					mHiddenDialogs = new List<HiddenDialog>();

					if (mHiddenGameObjectRoot == null)
					{
						mHiddenGameObjectRoot = new GameObject(StringUtil.EmptyStringBuilder.Append("HiddenDialogsScriptID: ").Append(mId).ToString());
						// Inactive root, so dialogs moved under it are inactive in the hierarchy
						// and take no input.
						mHiddenGameObjectRoot.SetActive(false);
						mHiddenGameObjectRoot.transform.parent = Game.Game.Inst.UIRoot.transform;
						mHiddenGameObjectRoot.transform.localPosition = Vector3.zero;
						mHiddenGameObjectRoot.transform.localScale = Vector3.one;
						mHiddenGameObjectRoot.transform.localRotation = Quaternion.identity;
					}

					// Move all dialogs to a hidden game object
					if (mScriptDialogs != null)
					{
						foreach (DialogController dialogController in mScriptDialogs.Values)
						{
							UpdatePausedDialogState(dialogController);
						}
					}
				}

				// Libraries are told of every pause change, but only while this instance
				// CanBePaused.
				foreach (ScriptFunctionLibrary library in mLibraries)
				{
					library.OnPauseStateChanged(isPaused);
				}
			}
		}
		#endregion

		#region Helpers

		public StringBuilder LogPrefix(StringBuilder builder = null)
		{
			if (builder == null)
			{
				builder = StringUtil.EmptyStringBuilder;
			}
			return builder.Append("Script[").Append(mId).Append(':').Append(mLogIdentifier).Append("] ");
		}

		public void SetNextSuspendTimeout(float time, Call call = null)
		{
			mTimeout = time; mTimeoutCall = call;
		}

		/// <summary>
		/// Adds a call that will be processed when the script is finished
		/// suspending the execution to allow for server interaction.
		/// </summary>
		public void AddCallOnResume(Call call)
		{
			mCallOnResume.Add(call);
		}

		/// <summary>
		/// Adds a call that will be ran as a script once the script is finished
		/// suspending the execution to allow for server interaction.
		/// </summary>
		private void AddRunOnResume(string cmd, string[] args)
		{
			mRunOnResume.Add(new PendingScriptCall { Cmd = cmd, Args = args });
		}

		/// <summary>
		/// Processes calls registered with AddCallOnResume and AddRunOnResume
		/// </summary>
		private void ProcessResumeCalls()
		{
			int callCount = mCallOnResume.Count;
			int runCount = mRunOnResume.Count;
			if (callCount == 0 && runCount == 0)
			{
				return;
			}

			for (int i = 0; i < callCount; ++i)
			{
				mCallOnResume[i].Process();
			}

			for (int i = 0; i < runCount; ++i)
			{
				PendingScriptCall call = mRunOnResume[i];
				log.Info(LogPrefix(), "Running resume call: ", call.ToString());
				// Run as resume calls, so Run's state check logs info instead of a fatal error.
				this.Run(null, null, null, call.Cmd, call.Args, true);
			}

			mCallOnResume.Clear();
			mRunOnResume.Clear();
		}
		#endregion
		#region Run on destroy or resume
		/// <summary>
		/// Register commands that should be ran when this instance is disposed
		/// (Server should always clear this if they are registered)
		/// </summary>
		private void AddRunOnDestroy(string cmd, string[] args)
		{
			if (mRunOnDestroy == null)
			{
				mRunOnDestroy = new List<PendingScriptCall>();
			}
			mRunOnDestroy.Add(new PendingScriptCall { Cmd = cmd, Args = args });
		}

		private void ClearRunOnDestroyCalls()
		{
			if (mRunOnDestroy != null)
			{
				mRunOnDestroy.Clear();
			}
		}

		/// <summary>
		/// Called from dispse
		/// </summary>
		private void ProcessDestroyCalls()
		{
			if (mRunOnDestroy == null)
			{
				return;
			}

			for (int i = 0, count = mRunOnDestroy.Count; i < count; ++i)
			{
				PendingScriptCall call = mRunOnDestroy[i];
				// Each destroy call is isolated, so one failure neither stops the rest nor aborts
				// Dispose.
				try
				{
					log.Info(LogPrefix(), "Running destroy call: ", call.ToString());
					this.Run(null, null, null, call.Cmd, call.Args, true);
				}
				catch (Exception e)
				{
					log.Remote("CRITICAL.ScriptInstance.ProcessDestroyCalls", "Error while running destroy call: ", call.ToString(), ", Exception: ", e);
				}
			}
			mRunOnDestroy.Clear();
		}

		#endregion
		#region Script state

		/// <summary>
		/// Suspends execution until resume server or timeout called
		/// </summary>
		public void SuspendExecution()
		{
			log.Info(LogPrefix(), "Suspending execution");
			mState = ExecutionState.Suspended;
		}

		private void ResumeServer(string withData = null)
		{
			// "-1" means no server command is waiting for an answer.
			if (mResponseId == "-1")
			{
				log.Error(LogPrefix(), "Unexpected resume server call"); return;
			}

			// The id is taken and cleared before the resume calls run, so one of them reaching
			// ResumeServer again hits the check above instead of answering twice.
			string responseId = mResponseId;
			mResponseId = "-1";
			mState = ExecutionState.WaitingForServer;

			ProcessResumeCalls();

			// Lock input by default
			if (mAutoLock)
			{
				LockAllInput();
			}

			if (withData == null)
			{
				log.Info(LogPrefix(), "Resuming execution on server");
				mComms.ResumeScript(mId, responseId);
			}
			else
			{
				log.Info(LogPrefix(), "Returning data to server: ", withData);
				mComms.ReturnScriptVariable(mId, responseId, withData);
			}
			mState = ExecutionState.WaitingForServer;
			mTimeout = -1.0f;
			mTimeoutCall = null;

			// Tell all libraries that server resumed execution
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				// Notified after the server has been answered; the base library clears its pending
				// view here.
				mLibraries[i].OnResumeServer();
			}
		}

		public void LoadDialog(string name, int layer, string path, string context = null, Call<GameObject> callback = null)
		{
			// A duplicate name answers the server at once instead of suspending, so the script
			// does not wait on a load that never comes.
			if (mScriptDialogs.ContainsKey(name))
			{
				log.Error(LogPrefix(), "Dialog '", name, "' has already been created for this instance");
				ResumeServer();
				return;
			}

			SuspendExecution();
			// Dialog state is not polled by Update; OnDialogLoad resumes the server once the
			// dialog exists.
			mState = ExecutionState.Dialog;
			Singleton<UIManager>.Inst.QueueDialog(name, path, Call<GameObject>.Make(OnDialogLoad, name, context, callback), layer);
		}

		/// <summary>
		/// No duplicate check here; OnAnyDialogLoaded closes and replaces a dialog already loaded
		/// under the same name.
		/// </summary>
		public void LoadAnimatedDialog(string name, int layer, string path, string context = null, Call<GameObject> callback = null)
		{
			SuspendExecution();
			mState = ExecutionState.Dialog;
			Singleton<UIManager>.Inst.QueueDialog(name, path, Call<GameObject>.Make(OnDialogLoad, name, context, callback), layer);
		}

		public void OnDialogLoad(GameObject go, string name, string context, Call<GameObject> callback)
		{
			OnAnyDialogLoaded(name, go, context);

			if (callback != null)
			{
				callback.Process(go);
			}
			// Resumes only after the callback, so its setup is done before the server continues.
			ResumeServer();
		}

		/// <summary>
		/// To be called by OnDialogLoad and when default_frontend.xml is loaded
		/// </summary>
		public void OnAnyDialogLoaded(string name, GameObject go, string context)
		{
			if (context != null)
			{
				go.SetContext(context);
			}
			DialogController controller = go.GetComponent<DialogController>();
			controller.DialogScriptName = name;

			// If script includes same dialog we should probably close it and overwrite it
			DialogController oldController;
			if (mScriptDialogs.TryGetValue(name, out oldController))
			{
				oldController.Close();
				log.Warn(LogPrefix(), "Removing old dialog using name: ", name);

				// When the old dialog gets closed its close handler runs, so
				// remove the item FIRST to avoid removing the new dialog as well
				mScriptDialogs.Remove(name);
			}
			mScriptDialogs.Add(name, controller);
			// The comparison stops a replaced dialog's late close from removing its successor
			// under the same name.
			controller.OnDialogClosed += () =>
			{
				// If script is being cleaned up no extra operations are required
				if (IsDisposed || mScriptDialogs == null) { return; }

				DialogController existing;
				if (mScriptDialogs.TryGetValue(name, out existing) && existing == controller)
				{
					mScriptDialogs.Remove(name);
				}
			};

			controller.InitScriptDialog();
			// A dialog that loads while the script is paused is hidden immediately.
			UpdatePausedDialogState(controller);
		}
		#endregion

		private void CreateLockedEntity()
		{
			if (mLockedEntity == null)
			{
				// Created once, then placed as the first child of the scriptdialog layer entity.
				mLockedEntity = (LockInputToEntity)Singleton<EntityManager>.Inst.CreateBlankEntity("lock", "LockInputToEntity");
				GetEntity(SCRIPT_DIALOG_LAYER).AddChildAt(mLockedEntity, 0);
				mLockedEntity.Init();
			}
		}

		public void SetInputLockOnlyOnParents(string parents)
		{
			ClearInputParentLockRestriction();
			List<string> gameEntityPaths = new List<string>();
			List<Entity.Entity> entities = new List<Entity.Entity>();
			if (!string.IsNullOrEmpty(parents))
			{
				// Paths found in ScriptIDRegistry go to mLockedGameObjectParents; every path
				// without a registered object is kept as text and resolved again as an entity on
				// each LockInputToEntityObject.
				FindScriptableObjects(parents.Split(','), entities, mLockedGameObjectParents, gameEntityPaths);
			}
			mInputLockParentRestrictions = gameEntityPaths.ToArray();
			if (mLockedEntity != null)
			{
				mLockedEntity.InputLockParentRestrictions = entities;
			}

			// Script objects found on first FindScriptableObjects call are restricting
			// lock even after all entities are disabled
			foreach (GameObject go in mLockedGameObjectParents)
			{
				UICamera.AddLockInputRequiredParent(go);
			}
		}

		public void ClearInputParentLockRestriction()
		{
			if (mLockedEntity != null)
			{
				mLockedEntity.InputLockParentRestrictions = null;
			}

			foreach (GameObject go in mLockedGameObjectParents)
			{
				UICamera.RemoveLockInputRequiredParent(go);
			}
			mInputLockParentRestrictions = null;
			mLockedGameObjectParents.Clear();
		}

		public void ManualEnableInputOnEntity(Entity.Entity ent)
		{
			if (mManualEnabledEntities == null)
			{
				mManualEnabledEntities = new List<Entity.Entity>();
			}

			// Adding the same entity twice is ignored.
			if (mManualEnabledEntities.Contains(ent))
			{
				return;
			}

			mManualEnabledEntities.Add(ent);

			if (mLockedEntity != null)
			{
				mLockedEntity.LockedEntities.Add(ent);
			}
		}

		public void RemoveManualEnableInput(Entity.Entity ent)
		{
			if (mManualEnabledEntities == null)
			{
				return;
			}

			mManualEnabledEntities.Remove(ent);

			if (mLockedEntity != null)
			{
				mLockedEntity.LockedEntities.Remove(ent);
			}
		}

		public void LockInputToEntityObject(string entityPath, bool andChildren)
		{
			CreateLockedEntity();

			// The lock is rebuilt from scratch: always-enabled objects, then the given paths, then
			// manually enabled entities.
			ClearInputLocks();

			this.mLockedEntity.IncludeChildren = andChildren;
			List<Entity.Entity> entityList = mLockedEntity.LockedEntities;
			if (mAlwaysEnableEntities != null)
			{
				FindScriptableObjects(mAlwaysEnableEntities, entityList, mLockedGameObjects);
			}
			if (!string.IsNullOrEmpty(entityPath))
			{
				FindScriptableObjects(entityPath.Split(','), entityList, mLockedGameObjects);
			}

			if (mManualEnabledEntities != null)
			{
				entityList.AddRange(mManualEnabledEntities);
			}

			if (mInputLockParentRestrictions != null)
			{
				List<Entity.Entity> restrictions = mLockedEntity.InputLockParentRestrictions;
				if (restrictions == null)
				{
					restrictions = new List<Entity.Entity>();
				}
				else
				{
					restrictions.Clear();
				}
				// A null GameObject list means only entities are collected from the stored
				// restriction paths.
				FindScriptableObjects(mInputLockParentRestrictions, restrictions, null);
				mLockedEntity.InputLockParentRestrictions = restrictions;
			}
			else
			{
				mLockedEntity.InputLockParentRestrictions = null;
			}

			foreach (GameObject go in mLockedGameObjects)
			{
				UICamera.AddInputLockObject(go);
			}

			Singleton<InputManager>.Inst.ClearInputBuffer();
		}

		public void StopLockingInput()
		{
			ClearInputLocks();
			SafeDispose(ref mLockedEntity);
		}

		public void LockAllInput()
		{
			ClearInputLocks();

			CreateLockedEntity();

			if (mAlwaysEnableEntities == null || mAlwaysEnableEntities.Length > 0)
			{
				LockInputToEntityObject(null, false);
			}

			// When no GameObject ended up locked, the whole UI input is locked instead.
			if (mLockedGameObjects.Count == 0)
			{
				UICamera.LockUIInput = true;
			}
		}

		private void FindScriptableObjects(string[] entityPaths, List<Entity.Entity> entityList, List<GameObject> gameObjects,
			List<string> gameEntityPaths = null, List<string> scriptIdPaths = null)
		{
			for (int i = 0, count = entityPaths.Length; i < count; ++i)
			{
				string entityId = entityPaths[i];

				// Registry names take precedence; only names without a registered GameObject are
				// tried as entity paths.
				GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(entityId);
				if (go == null)
				{
					// If game entity could be found then save it for later use
					// (if the entity is disabled this function wont detect them correctly)
					if (gameEntityPaths != null)
					{
						gameEntityPaths.Add(entityId);
					}

					if (entityList != null)
					{
						// The id is a dot path resolved through GetEntity(string).
						Entity.Entity entity = GetEntity(entityId);

						// Entity or GameObject must exist
						if (entity != null)
						{
							entityList.Add(entity);
						}
					}
				}
				else
				{
					if (gameObjects != null)
					{
						gameObjects.Add(go);
						// Script id paths are recorded only when a GameObject list is given.
						if (scriptIdPaths != null)
						{
							scriptIdPaths.Add(entityId);
						}
					}
				}
			}
		}

		/// <summary>
		/// Will parse an entity id from a dot delimited string
		/// </summary>
		/// <returns></returns>
		public Entity.Entity GetEntity(string id)
		{
			// "a.b.c" becomes ["a","b","c"], walked one child per token.
			return GetEntity(id.Split('.'));
		}

		public Entity.Entity GetEntity(string[] tokens)
		{
			// Dialogs can be split into multiple pieces, process those first
			foreach (ScriptFunctionLibrary library in mLibraries)
			{
				Entity.Entity entity = library.GetEntity(tokens);
				if (entity != null)
				{
					return entity;
				}
			}

			// Finally when no special handling found process it from root down
			return GetEntityFrom(EntityRoot, tokens);
		}

		public void WaitForEntity(string entityList, bool waitForVisible = false)
		{
			SuspendExecution();
			mState = ExecutionState.Entity;
			// Entries are comma-separated dot paths; FullPath is also looked up whole in
			// ScriptIDRegistry.
			string[] list = entityList.Split(',');
			mWaitEntities = new WaitEntityPath[list.Length];
			for (int i = 0; i < list.Length; ++i)
			{
				mWaitEntities[i] = new WaitEntityPath
				{
					Path = list[i].Split('.'),
					FullPath = list[i]
				};
			}
			mWaitForEntityVisible = waitForVisible;
			mWaitForEntityExists = true;
		}

		public void WaitForScriptObject(string entityList, bool waitForObjectsActive = false)
		{
			SuspendExecution();
			mState = ExecutionState.WaitForScriptObject;
			mWaitScriptObjects = entityList.Split(',');
			mWaitForObjectsActive = waitForObjectsActive;
			mWaitForObjectsExists = true;
		}

		public Root EntityRoot
		{
			get { return Singleton<EntityManager>.Inst.EntityRoot; }
		}

		public DialogController GetDialog(string name)
		{
			DialogController controller;
			// Lookup order: this instance's dialogs, then ScriptIDRegistry, then dialog packages
			// tagged with the name in UIManager.
			if (mScriptDialogs.TryGetValue(name, out controller))
			{
				return controller;
			}

			// Dialogs can also be found using the script id's
			GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(name);
			if (go != null)
			{
				return go.GetComponent<DialogController>();
			}

			// Some dialogs can also be created from script library
			DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag(name);
			if (package != null && package.Dialog != null)
			{
				return package.Dialog;
			}

			return null;
		}

		public bool HasDialog(string name)
		{
			// Checks only this instance's own dialogs, unlike GetDialog.
			return mScriptDialogs.ContainsKey(name);
		}

		public void CloseDialog(string name)
		{
			DialogController controller = GetDialog(name);
			if (controller)
			{
				controller.Close();
				mScriptDialogs.Remove(name);
			}
			mScriptDialogs.Remove(name);
		}

		public GameObject GetUIGameObject(GameObject go, string id)
		{
			string[] tokens = id.Split(',');

			// Check if it refers to some dialog first
			for (int index = 0; go != null && index < tokens.Length; ++index)
			{
				if (index == 0 && mScriptDialogs.ContainsKey(tokens[index]))
				{
					go = mScriptDialogs[tokens[index]].gameObject;
				}
			}
			return go;
		}

		public Entity.Entity GetEntityFrom(Entity.Entity e, string[] tokens)
		{
			// Stops at the first missing child and returns null; an empty token array returns e
			// itself.
			for (int i = 0; e != null && i < tokens.Length; e = e.FindChild(tokens[i]), ++i)
			{ }
			return e;
		}

		#region Running
		public void Run(string responseId, string block, string line, string cmd, string[] args, bool isResumeCall = false)
		{
			// Only server commands carry all three; resume, timeout and destroy calls pass null
			// and keep the previous response id and log identifier.
			if (responseId != null && block != null && line != null)
			{
				mLogIdentifier = new StringBuilder().Append(block).Append(':').Append(line).ToString();
				mResponseId = responseId;
			}

			if (mState != ExecutionState.WaitingForServer)
			{
				if (!isResumeCall)
				{
					// Logged, but the command is still executed.
					log.Fatal(LogPrefix(), "Received execute command but not waiting on server: ", cmd);
				}
				else
				{
					log.Info(LogPrefix(), "Running resume command: ", cmd);
				}
			}

			bool wasHandled = false;

			// Control commands that need to access private members can be handled here
			if (cmd == "callOnResume" && args.Length >= 1)
			{
				// Add a pending script call to be ran once the script execution is suspended
				string command = args[0];
				string[] params_ = new string[args.Length - 1];
				for (int i = 0; i < args.Length - 1; ++i)
				{
					params_[i] = args[i + 1];
				}

				AddRunOnResume(command, params_);
				wasHandled = true;
			}
			else if (cmd == "callOnDestroy" && args.Length >= 1)
			{
				// Add a pending script call to be ran when this script instance 
				// is disposed from CallOnDestroy, extra arguments passed with this command are forwarded to the call
				string command = args[0];
				string[] params_ = new string[args.Length - 1];
				for (int i = 0; i < args.Length - 1; ++i)
				{
					params_[i] = args[i + 1];
				}

				AddRunOnDestroy(command, params_);
				wasHandled = true;
			}
			else if (cmd == "clearCallOnDestroy")
			{
				ClearRunOnDestroyCalls();
				wasHandled = true;
			}
			else if (cmd == "setNextCallTimeoutOrCall" && args.Length >= 2)
			{
				// Run a subcommand as soon as time in second has passed or server command is run
				float timeout = float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);
				string command = args[1];
				string[] params_ = new string[args.Length - 2];
				for (int i = 0; i < args.Length - 2; ++i)
				{
					params_[i] = args[i + 2];
				}

				SetNextSuspendTimeout(timeout, Call.Make<string, string, string, string, string[], bool>(Run, null, null, null, command, params_, true));
				wasHandled = true;
			}
			else
			{
				for (int i = 0, count = mLibraries.Count; i < count; ++i)
				{
					// The first library that has the command handles it, so an earlier-loaded
					// library wins a name clash.
					if (mLibraries[i].Run(cmd, args))
					{
						wasHandled = true;
						break;
					}
				}
			}

			// If script was left back to wait server state keep this up as safety
			if (mState == ExecutionState.WaitingForServer)
			{
				mResponseId = "-1";
			}


			if (!wasHandled)
			{
				log.Fatal(LogPrefix(), "Unknown command: ", cmd);
			}
		}

		public ScriptFunctionLibrary GetActiveLibrary(string name)
		{
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				if (mLibraries[i].Name == name)
				{
					return mLibraries[i];
				}
			}
			return null;
		}

		public T GetActiveLibrary<T>() where T : ScriptFunctionLibrary
		{
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				if (mLibraries[i] is T)
				{
					return mLibraries[i] as T;
				}
			}
			return null;
		}

		/// <summary>
		/// Loading a name that is already loaded does nothing.
		/// </summary>
		public void LoadLibrary(string name)
		{
			// Library is already loaded
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				if (mLibraries[i].Name == name)
				{
					return;
				}
			}

			ScriptFunctionLibrary library = Singleton<ScriptManager>.Inst.GetNewLibrary(name);
			if (library != null)
			{
				library.Init(this);
				mLibraries.Add(library);
			}
			else
			{
				log.Error(LogPrefix(), "Unknown library: ", name);
			}
		}

		public void UnloadLibrary(string name)
		{
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				if (mLibraries[i].Name == name)
				{
					mLibraries[i].Dispose();
					// Returns right after RemoveAt, so the index shift does not matter.
					mLibraries.RemoveAt(i);
					return;
				}
			}
		}

		public void OnViewChangeInitiated(ViewType view)
		{
			for (int i = 0, count = mLibraries.Count; i < count; ++i)
			{
				mLibraries[i].OnViewChangeInitiated(view);
			}
		}
		#endregion
		#region Update
		public void Update(float dt)
		{
			// While paused, waits and the timeout countdown are frozen.
			if (IsPaused) { return; }

			if (mState == ExecutionState.Suspended)
			{
				for (int i = 0, count = mLibraries.Count; i < count; ++i)
				{
					string resumeData = null;
					switch (mLibraries[i].UpdateSuspended(dt, ref resumeData))
					{
						case ScriptUpdateState.Resume:
							ResumeServer();
							break;
						case ScriptUpdateState.ResumeWithData:
							DebugUtils.Assert(!string.IsNullOrEmpty(resumeData), LogPrefix(), "Library ", mLibraries[i].Name, " requested to return data to server but no data found");
							ResumeServer(resumeData);
							break;
					}
				}
			}
			else if (mState == ExecutionState.Entity)
			{
				bool continueWaiting = true;
				foreach (WaitEntityPath path in mWaitEntities)
				{
					GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(path.FullPath);
					// An object found in the registry counts as present without an entity lookup.
					Entity.Entity entity = (go != null) ? null : GetEntity(path.Path);
					if (!mWaitForEntityExists)
					{
						if (entity != null)
						{
							continueWaiting = false;
							break;
						}
					}
					else if (go == null && entity == null || (entity != null && mWaitForEntityVisible && entity.IsHidden))
					{
						continueWaiting = false;
						break;
					}
				}

				if (continueWaiting)
				{
					mWaitEntities = null;
					ResumeServer();
				}
			}
			else if (mState == ExecutionState.WaitForScriptObject)
			{
				bool continueWaiting = true;
				foreach (string scriptObject in mWaitScriptObjects)
				{
					GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptObject);

					if (!mWaitForObjectsExists)
					{
						if (go != null)
						{
							continueWaiting = false;
							break;
						}
					}
					else if (go == null || (mWaitForObjectsActive && !go.activeInHierarchy))
					{
						continueWaiting = false;
						break;
					}
				}

				if (continueWaiting)
				{
					mWaitEntities = null;
					ResumeServer();
				}
			}

			// Counts down only in polled states; e.g. a 3 s timeout at 60 fps expires after about
			// 180 frames.
			if (mTimeout > 0f && NeedsUpdate)
			{
				mTimeout -= dt;
				if (mTimeout <= 0f)
				{
					// Libraries drop what they waited for before the timeout call and the resume.
					for (int i = 0, count = mLibraries.Count; i < count; ++i)
					{
						mLibraries[i].OnForceResume();
					}

					log.Info(LogPrefix(), "State ", mState, " has timed out");
					if (mTimeoutCall != null)
					{
						// Cleared before processing, so the call runs only once even if it
						// re-enters this instance.
						Call call = mTimeoutCall;
						mTimeoutCall = null;
						call.Process();
					}
					mTimeout = -1.0f;
					ResumeServer();
				}
			}
		}
		#endregion
	}
}
