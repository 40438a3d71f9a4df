/*
 * Keeps a client-side list of proxy fleets that mirrors the fleet objects reported by the base
 * controller, and sends player fleet commands to the server. Init subscribes to new base objects.
 * Each fleet object becomes a ProxyFleet entry in a list sorted by numeric id, and the entry is
 * removed again when its base fleet is disposed. Meta fleet controllers are attached to the
 * matching proxy as they are created, and UpdateMetaConnections keeps one map connection for each
 * map that holds a fleet. Selection, follow and escort state live here and are shared by context
 * menu handling and launch commands, while a combat counter drives the peace-state event.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Meta;
using Game.Entity;
using Game.Entity.Meta;
using Game.UIControllers.ContextMenu;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using UnityEngine;

#endregion

namespace Game.Controllers.Managers {
	/// <summary>
	/// Reached through Singleton&lt;FleetManager&gt;.Inst. Fleets only appear after Init has hooked
	/// the base controller's new-object event.
	/// </summary>
	public class FleetManager : Singleton<FleetManager> {
		#region Constants

		/// <summary>
		///     Fleet context path.
		/// </summary>
		public const string CONTEXT_PATH = "instances.fleet";

		/// <summary>
		///     Fleet context path with dot at the end.
		/// </summary>
		public const string CONTEXT_PATH_DOT = CONTEXT_PATH + ".";

		#endregion

		#region Log 

		private static readonly Logger log = Log.GetLoggerForClass(typeof(FleetManager));

		#endregion

		#region Events

		/// <summary>
		/// Raised after the new proxy is initialised, added and the list re-sorted, so handlers
		/// already find it in ProxyFleets.
		/// </summary>
		public event Action<ProxyFleet> OnNewProxyFleet;

		/// <summary>
		/// Carries the current selection, which can be null when a settings change fires it with
		/// nothing selected.
		/// </summary>
		public event Action<ProxyFleet> OnFleetSelected;

		/// <summary>
		/// Raised with (false, true) when a fleet battle begins and with (true, false) when one
		/// ends, on every change of the combat count.
		/// </summary>
		public event Action<bool, bool> OnPeaceStateChanged;

		#endregion

		#region Members

		/// <summary>
		/// Cached copy of the meta.highlightvalidfleets client setting, refreshed only inside
		/// TriggerOnFleetSelect.
		/// </summary>
		private bool mShowValidFleetTargets;

		/// <summary>
		/// While true, JoinCombat returns at once, which makes both the Join and View context
		/// buttons do nothing.
		/// </summary>
		private bool mDisableJoinButtonAction;
		/// <summary>
		///     Base controller.
		/// </summary>
		private BaseController mBase;

		/// <summary>
		///     Meta connections used to know what ship/fleets are on the Map.
		/// </summary>
		private List<MetaConnectionHandle> mMetaConnections = new List<MetaConnectionHandle>();

		/// <summary>
		///     Should we update the meta connections?
		/// </summary>
		private bool mMetaConnectionUpdateRequested;

		/// <summary>
		///     Current selected fleet
		/// </summary>
		private ProxyFleet mCurrentSelectedFleet;

		/// <summary>
		///     List of proxy fleets which should contain one fleet at each level.
		/// </summary>
		private List<ProxyFleet> mFleets = new List<ProxyFleet>();

		/// <summary>
		/// Incremented on each battle begin and decremented on each battle end in
		/// OnFleetBattleStateChanged; AnyFleetsInCombat is true while it is above zero.
		/// </summary>
		private int mNumFleetsInCombat;

		/// <summary>
		/// Set when Escort is picked on the selected fleet itself; ProcessPendingEscort clears it
		/// after handling the next target.
		/// </summary>
		protected bool mPendingEscort;

		/// <summary>
		/// Escort groups keyed by the target fleet's base id, each pairing that target with one
		/// escort fleet.
		/// </summary>
		private Dictionary<string, EscortGroup> mCurrentEscortGroups = new Dictionary<string, EscortGroup>();

		/// <summary>
		/// Starts at construction time, so before any battle ends, TimeSinceLastCombat counts from
		/// when the manager was created.
		/// </summary>
		private float mTimeStampOnLastCombatEnd = TimeManager.GetTimeSeconds();

		/// <summary>
		/// Fleet the camera follows; FollowFleet keeps only fleets that have a meta fleet here.
		/// </summary>
		private ProxyFleet mFollowFleet;

		#endregion

		#region Getter & Setter

		public List<ProxyFleet> ProxyFleets => mFleets;

		public bool HasPendingEscort {
			get { return mPendingEscort; }
			set { mPendingEscort = value; }
		}

		public bool DisableJoinButtonAction {
			get { return mDisableJoinButtonAction; }
			set { mDisableJoinButtonAction = value; }
		}

		public BaseController BaseControl => mBase;

		public ProxyFleet CurrentSelectedFleet => mCurrentSelectedFleet;
		
		public bool AnyFleetsInCombat => mNumFleetsInCombat > 0;

		/// <summary>
		/// Reads 0 whenever a fleet is in combat; otherwise the seconds since the last battle end,
		/// so an end at 100 read at 130 gives 30.
		/// </summary>
		public float TimeSinceLastCombat => AnyFleetsInCombat ? 0 : TimeManager.GetTimeSeconds() - mTimeStampOnLastCombatEnd;

		public bool ShowValidFleetTargets => mShowValidFleetTargets;

		#endregion

		#region Public Methods

		/// <summary>
		/// Initialize fleet manager.
		/// </summary>
		/// <param name="controller">Base controller</param>
		public void Init(BaseController controller) {
			// Every base object the controller announces after this passes through
			// OnNewBaseObject, which keeps only fleets.
			mBase = controller;
			mBase.OnNewBaseObject += OnNewBaseObject;
			// Toggling the valid-fleet highlight setting re-raises OnFleetSelected so listeners
			// can redraw with the new value.
			Singleton<ClientSettingsManager>.Inst.OnValueChanged += OnClientSettingsValueChanged;
		}

		private void OnClientSettingsValueChanged(string key) {
			if (key == "meta.highlightvalidfleets") {
				TriggerOnFleetSelect();
			}
		}

		/// <summary>
		///     Clean up when being disposed
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			if (mBase != null) {
				mBase.OnNewBaseObject -= OnNewBaseObject;
				mBase = null;
			}
			Singleton<ClientSettingsManager>.Inst.OnValueChanged -= OnClientSettingsValueChanged;
			// Each proxy is detached from its base fleet's disposing event before disposal, so a
			// later base fleet disposal cannot reach OnBaseFleetDisposing on this emptied manager.
			for (int i = 0; i < mFleets.Count; i++) {
				if (mFleets[i].BaseFleet != null) {
					mFleets[i].BaseFleet.OnDisposing -= OnBaseFleetDisposing;
				}
				mFleets[i].Dispose();
			}
			// Both lists are replaced with empty ones; the selection is cleared below, while the
			// follow and escort fields are not touched here.
			mMetaConnections = new List<MetaConnectionHandle>();
			mFleets = new List<ProxyFleet>();

			if (mCurrentSelectedFleet != null) {
				mCurrentSelectedFleet = null;
			}
		}

		/// <summary>
		///     Request a meta connection update.
		/// </summary>
		public void RequestMetaConnectionUpdate() {
			// Only sets a flag; the work happens on the next UpdateMetaConnections call, so
			// several requests in a row cost one pass.
			mMetaConnectionUpdateRequested = true;
		}

		/// <summary>
		///     Update our interest in st points for fleets.
		/// </summary>
		public void UpdateMetaConnections() {
			// The early exit lets callers run this often and pay for the loops only after a
			// request.
			if (!mMetaConnectionUpdateRequested) {
				return;
			}
			int numFleets = mFleets.Count;
			int numConnections = mMetaConnections.Count;
			// Process new connections
			for (int i = 0; i < numFleets; ++i) {
				// Only positive MetaIds get a connection; 0 and below are skipped.
				int mapID = mFleets[i].BaseFleet.MetaId;
				if (mapID > 0) {
					// Check if connection exists
					bool foundConnection = false;
					for (int j = 0; j < numConnections; ++j) {
						if (mMetaConnections[j].Controller.MapId == mapID) {
							foundConnection = true;
							break;
						}
					}
					// No connection is opened while the tutorial is active, and the request flag
					// is still cleared at the end, so those fleets wait for a later request.
					if (!foundConnection && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
						MetaConnectionHandle handle = Singleton<RootView>.Inst.ConnectMeta(mapID, MetaConnectionType.Fleet);
						mMetaConnections.Add(handle);
						// Refreshing the count lets a later fleet on the same map find this
						// handle. For fleets on maps 4, 4 and 9 with an existing handle for 9,
						// exactly one handle for map 4 is added.
						numConnections = mMetaConnections.Count;
					}
				}
			}
			// Process removed connections
			for (int i = 0; i < numConnections; ++i) {
				// Check if fleet exists for connection
				int mapID = mMetaConnections[i].Controller.MapId;
				// Second pass: a handle whose map no longer holds any fleet is disposed and
				// dropped.
				bool foundFleet = false;
				for (int j = 0; j < numFleets; ++j) {
					if (mFleets[j].BaseFleet.MetaId == mapID) {
						foundFleet = true;
						break;
					}
				}
				// Stepping i back after RemoveAt re-checks the handle that shifted into this slot.
				// With handles for maps 9 and 12 and no fleet left on 12, only the handle for 12
				// goes.
				if (!foundFleet) {
					mMetaConnections[i].Dispose();
					mMetaConnections.RemoveAt(i);
					--numConnections;
					--i;
				}
			}
			mMetaConnectionUpdateRequested = false;
		}

		/// <summary>
		///     Handle new base object in  base controller
		/// </summary>
		/// <param name="obj"></param>
		private void OnNewBaseObject(BaseObjectController obj) {
			// Only fleet controllers are tracked; other base objects are ignored.
			if (obj is BaseFleetController) {
				// Add new fleet proxy object
				int count = mFleets.Count;
				// A base fleet that already has a proxy is ignored, so repeated announcements
				// never create duplicates.
				for (int i = 0; i < count; i++) {
					if (mFleets[i].BaseFleet == obj) {
						return;
					}
				}
				ProxyFleet fleet = new ProxyFleet();
				// The context path is the fleet id appended to CONTEXT_PATH_DOT, so id "7" gives
				// "instances.fleet.7".
				fleet.Init(obj as BaseFleetController, CONTEXT_PATH_DOT + obj.Id);
				mFleets.Add(fleet);
				// Ids are compared as integers, so "2" and "10" sort as 2, 10 rather than the
				// string order 10, 2. GetFleetFromIndex, GetFleetOnMap and GetPlayerFleetContexts
				// depend on this order, and a non-numeric id makes Int32.Parse throw.
				mFleets.Sort((ProxyFleet p1, ProxyFleet p2) => {
					int i1 = Int32.Parse(p1.BaseFleet.Id);
					int i2 = Int32.Parse(p2.BaseFleet.Id);
					return i1.CompareTo(i2);
				});
				obj.OnDisposing += OnBaseFleetDisposing;

				// Trigger event
				if (OnNewProxyFleet != null) {
					OnNewProxyFleet(fleet);
				}
			}
		}

		/// <summary>
		///     Handle base fleet object being disposed.
		/// </summary>
		/// <param name="obj">Disposed object</param>
		private void OnBaseFleetDisposing(ObjectController obj) {
			// Unsubscribing first means this handler runs once per base fleet.
			obj.OnDisposing -= OnBaseFleetDisposing;
			BaseFleetController fleet = obj as BaseFleetController;
			ProxyFleet proxyFleet = GetFleetFromBaseId(fleet.Id);
			mFleets.Remove(proxyFleet);
			// The selection is cleared before the proxy is disposed, which also unmarks its meta
			// fleet, so CurrentSelectedFleet is not left on a disposed proxy.
			if (mCurrentSelectedFleet == proxyFleet) {
				DeselectFleet(mCurrentSelectedFleet.Id);
			}
			proxyFleet.Dispose();
		}

		/// <summary>
		///     Meta Fleet created event
		/// </summary>
		/// <param name="fleet">Meta Fleet Controller.</param>
		public void OnMetaFleetCreated(MetaFleetController fleet, int fleetId) {
			// Check if proxy exists
			int count = mFleets.Count;
			// Base ids are strings while the meta side supplies an int, so the id is converted
			// once before the loop.
			string fleetIdStr = fleetId.ToString();
			for (int i = 0; i < count; ++i) {
				if (mFleets[i].BaseFleet.Id == fleetIdStr) {
					// Update proxy fleet
					mFleets[i].RegisterMetaFleet(fleet);
					// A meta fleet that appears after its proxy was selected is marked selected
					// here, so the map shows it highlighted.
					if (CurrentSelectedFleet != null && mFleets[i] == CurrentSelectedFleet) {
						fleet.IsSelected = true;
					}
					break;
				}
			}
		}

		/// <summary>
		///     Tries to find a fleet associated with a map id and returns its fleet id if found.
		/// </summary>
		/// <param name="mapID">Map id associated with the fleet</param>
		/// <returns>Fleet id</returns>
		public string GetFleetOnMap(int mapID) {
			// The selected fleet wins when several fleets share the map. Otherwise the first match
			// in list order, the lowest numeric id, is returned, and the empty string when no
			// fleet is on that map.
			if (CurrentSelectedFleet != null && CurrentSelectedFleet.BaseFleet != null &&
				CurrentSelectedFleet.BaseFleet.MetaId == mapID) 
			{
				return CurrentSelectedFleet.BaseFleet.Id;
			}
			else {
				int fleetsCount = mFleets.Count;
				for (int i = 0; i < fleetsCount; i++) {
					if (mFleets[i].BaseFleet != null && mFleets[i].BaseFleet.MetaId == mapID) {
						return mFleets[i].BaseFleet.Id;
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		///     Retrieve a proxy fleet from the source fleet id
		/// </summary>
		/// <param name="id">Base fleet ID</param>
		/// <returns>Proxy fleet from source</returns>
		public ProxyFleet GetFleetFromBaseId(string id) {
			int count = mFleets.Count;
			for (int i = 0; i < count; i++) {
				// Linear scan by base id; returns null when no proxy matches.
				if (mFleets[i].BaseFleet.Id == id) {
					return mFleets[i];
				}
			}
			return null;
		}

		/// <summary>
		///     Retrieve a proxy fleet by its index
		/// </summary>
		/// <param name="index">Index</param>
		/// <returns>Proxy fleet. Null if not found</returns>
		public ProxyFleet GetFleetFromIndex(int index) {
			// The index is 1-based: index 1 returns mFleets[0], 0 returns null, and with three
			// fleets index 4 returns null.
			if (index == 0 || index > mFleets.Count) return null;
			return mFleets[index - 1];
		}

		/// <summary>
		///     Return an array of player's fleet context strings
		/// </summary>
		/// <returns>string[]. Array of player fleet context strings. Null if fails</returns>
		public string[] GetPlayerFleetContexts() {
			int count = mFleets.Count;
			string[] output = new string[count];
			// Output order follows mFleets, which is ascending numeric id; with no fleets the
			// array is empty.
			for (int i = 0; i < count; i++) {
				output[i] = mFleets[i].BaseFleet.FullContextStr;
			}
			return output;
		}

		/// <summary>
		///     Get default fleet name from content DB
		/// </summary>
		/// <param name="nameValue">Name context value</param>
		/// <returns>string</returns>
		public string ProcessFleetName(string nameValue) {
			// Only names of exactly six characters starting with "Fleet", such as "Fleet3", are
			// rewritten. The last character "3" goes into scratch slot s0 and the
			// default_fleet_name template is processed with it, while "Fleet12" or "Alpha" come
			// back unchanged.
			if (nameValue.StartsWith("Fleet") && nameValue.Length == 6) {
				Context.Scratch["s0"] = nameValue.Substring(nameValue.Length - 1, 1);
				return Context.Scratch.Process("[/s.default_fleet_name]");
			}
			return nameValue;
		}

		/// <summary>
		/// Base combat status changed.
		/// </summary>
		/// <param name="isInCombat"></param>
		public void BaseInCombat(bool isInCombat) {
			// When the base enters combat, a selected fleet that is not deployed loses its
			// selection and meta highlight; no OnFleetSelected event is raised here.
			if (isInCombat && mCurrentSelectedFleet != null &&
				mCurrentSelectedFleet.BaseFleet.GetState() != BaseFleetController.STATE_DEPLOYED) {
				if (mCurrentSelectedFleet.MetaFleet != null) {
					mCurrentSelectedFleet.MetaFleet.IsSelected = false;
				}
				mCurrentSelectedFleet = null;
			}
		}

		/// <summary>
		///     Deselects a fleet. Updates selection state for meta fleet.
		/// </summary>
		/// <param name="id">Fleet Id</param>
		public void DeselectFleet(string id) {
			if (mCurrentSelectedFleet != null) {
				// Nothing happens when no fleet or another fleet is selected, so a stale id cannot
				// clear the current selection.
				if (mCurrentSelectedFleet.BaseFleet.Id != id) {
					return;
				}
				if (mCurrentSelectedFleet.MetaFleet != null) {
					mCurrentSelectedFleet.MetaFleet.IsSelected = false;
				}
				mCurrentSelectedFleet = null;
			}
		}

		/// <summary>
		///     Selects a fleet. Updates selection state for meta fleet.
		/// </summary>
		/// <param name="id">Fleet Id</param>
		public void SelectFleet(string id) {
			if (mCurrentSelectedFleet != null) {
				// Reselecting the same fleet returns early, so the sound, the context update and
				// the event are not repeated.
				if (mCurrentSelectedFleet.BaseFleet.Id == id) {
					return;
				}
				if (mCurrentSelectedFleet.MetaFleet != null) {
					mCurrentSelectedFleet.MetaFleet.IsSelected = false;
				}
				mCurrentSelectedFleet = null;
			}

			mCurrentSelectedFleet = GetFleetFromBaseId(id);
			if (mCurrentSelectedFleet.MetaFleet != null) {
				mCurrentSelectedFleet.MetaFleet.IsSelected = true;
				// A fleet with a meta fleet is highlighted and plays its selection sound; a fleet
				// without one instead tells an open MetaView that there is no meta selection.
				mCurrentSelectedFleet.MetaFleet.PlayFleetSelectSound();
			}
			else if (Singleton<RootView>.Inst.CurrentView is MetaView) {
				(Singleton<RootView>.Inst.CurrentView as MetaView).OnFleetSelected(null);
			}
			// The context flag is written before the event, so handlers that read it see the new
			// selection.
			UpdateFleetLocationContext();
			TriggerOnFleetSelect();
		}

		/// <summary>
		/// Writes meta.contextMenu.selectedFleetOnMap as 1 or 0 for the context menu; it is 0
		/// outside a MetaView or when nothing is selected.
		/// </summary>
		public void UpdateFleetLocationContext() {
			// are we on the meta view?
			if (Singleton<RootView>.Inst.CurrentView is MetaView && mCurrentSelectedFleet != null) {
				//is the selected ship a global fleet controller, check to see if it's the map we're trying to look at (planet or sector) 
				if (mCurrentSelectedFleet.MetaFleet == null) {
					//if not, then lets see if that Map id is a planet or a sector
					if ((Singleton<RootView>.Inst.CurrentView as MetaView).GetMetaController.MapId == Singleton<RootView>.Inst.HomePlanet) {
						// A fleet without a meta fleet counts as on the map only when the viewed
						// map id equals the home planet.
						Context.Root["meta.contextMenu.selectedFleetOnMap"] = 1;
					}
					else {
						Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
					}
				}
				else if (mCurrentSelectedFleet.MetaFleet != null && mCurrentSelectedFleet.MetaFleet.MapId == (Singleton<RootView>.Inst.CurrentView as MetaView).GetMetaController.MapId) {
					// A fleet with a meta fleet counts as on the map only when its map id equals
					// the viewed map id.
					Context.Root["meta.contextMenu.selectedFleetOnMap"] = 1;
				}
				else {
					Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
				}
			}
			else {
				Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
			}
		}

		public void TriggerOnFleetSelect() {
			// The setting is re-read before raising the event, so handlers reading
			// ShowValidFleetTargets get the current value.
			Singleton<ClientSettingsManager>.Inst.TryGetSetting("meta.highlightvalidfleets", out mShowValidFleetTargets);

			if (OnFleetSelected != null) {
				OnFleetSelected(mCurrentSelectedFleet);
			}
		}

		/// <summary>
		///     Get selected fleet level
		/// </summary>
		/// <returns>Fleet level. 0 if fleet is null</returns>
		public int SelectedFleetLevel() {
			if (CurrentSelectedFleet != null) {
				return CurrentSelectedFleet.Level;
			}
			return 0;
		}

		/// <summary>
		///     Locate fleet
		/// </summary>
		/// <param name="id">Fleet Id</param>
		public void LocateFleet(string id) {
			// Locating does nothing during the tutorial or for an unknown id.
			if (Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active) return;
			ProxyFleet fleet = GetFleetFromBaseId(id);
			if (fleet == null || fleet.BaseFleet == null) return;
			// A MetaId of 0 opens the repair yard at this fleet, unless ShowWarningForFleetAction
			// shows a blocking dialog; any other MetaId hands off to FollowFleet.
			if (fleet.BaseFleet.MetaId == 0) {
				if (!ShowWarningForFleetAction()) {
					Singleton<RootView>.Inst.SpawnRepairYardAtFleetRoot(fleet.Id);
				}
			}
			else {
				FollowFleet(fleet);
			}
		}
		/// <summary>
		///     Handle context menu button clicks.
		/// </summary>
		/// <param name="type">Button type</param>
		public bool OnContextMenuClick(ProxyFleet targetFleet, ContextMenuController.ContextButton type) {			
			// Returns true when the button was handled, and false for Join or View on a fleet
			// without a meta fleet and for any other button type.
			switch (type) {
				case ContextMenuController.ContextButton.Escort:
					if (CurrentSelectedFleet != null) {
						// Show escort menu
						if (CurrentSelectedFleet.Id == targetFleet.Id) {
							// Escort on the selected fleet itself arms a pending escort so that
							// the next fleet picked becomes its target. On any other fleet the
							// escort is tried at once with that fleet's meta fleet, and a null
							// meta fleet ends in a dialog.
							HasPendingEscort = true;
						}
						else {
							ProcessPendingEscort(targetFleet.MetaFleet);
						}
					}
					break;
				case ContextMenuController.ContextButton.Disband_Escort:
					DisbandEscort(targetFleet);
					break;
				case ContextMenuController.ContextButton.Launch:
					// The sound plays before Launch; unlike LaunchFleet, it is not skipped for the
					// dockedanddestroyed state.
					PlayFleetLaunchedSound();
					targetFleet.Launch();
					break;
				case ContextMenuController.ContextButton.Recall:
					// Recall and Leave_Planet need a meta fleet and send its map id and id to the
					// sector server.
					if (targetFleet.MetaFleet != null) {
						Singleton<RootView>.Inst.SectorComms.Recall(targetFleet.MetaFleet.Controller.MapId, targetFleet.MetaFleet.Id);
					}
					break;
				case ContextMenuController.ContextButton.Leave_Planet:
					if (targetFleet.MetaFleet != null) {
						Singleton<RootView>.Inst.SectorComms.WarpOut(targetFleet.MetaFleet.Controller.MapId, targetFleet.MetaFleet.Id);
						Singleton<VoiceActor>.Inst.Play(targetFleet.VoiceActor, "vofleetplanetleave", targetFleet);
					}
					break;
				case ContextMenuController.ContextButton.Repair:
					// Without a repair.cost context the button does nothing.
					Context fleetRepairCostContext = targetFleet.BaseFleet.CurrentContext.Exists("repair.cost") as Context;
					if (fleetRepairCostContext != null) {
						Context baseRes = Context.Root.Get("instances.base");

						bool haveResources = false;
						// For each main resource type present in both contexts, haveResources
						// becomes true as soon as a cost exceeds the stored cur amount. A cost of
						// 500 against 300 in stock takes the purchase path, and costs all within
						// stock take the plain Repair call.
						foreach (string rt in BaseController.RESOURCE_TYPES_MAIN) {
							Context costRes = fleetRepairCostContext.Exists(rt) as Context;
							Context inventoryRes = baseRes.Exists(rt) as Context;
							int cost, amount;
							if (costRes != null && inventoryRes != null) {
								if (costRes.TryGetValue("cost", out cost)) {
									if (inventoryRes.TryGetValue("cur", out amount)) {
										if (cost > amount) {
											haveResources = true;
											break;
										}
									}
								}
							}
						}

						if (haveResources) {
							// Both server calls pass the main RepairYard object's id and the
							// fleet's base id.
							Singleton<RootView>.Inst.BaseComms.PurchaseRepairResources((Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard")).Id, targetFleet.BaseFleet.Id);
						}
						else {
							Singleton<RootView>.Inst.BaseComms.Repair((Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard")).Id, targetFleet.BaseFleet.Id, 0);
						}
					}
					break;
				case ContextMenuController.ContextButton.Instant:
					// Instant and Cancel both act on the "repairfleet" process of the repair yard
					// and do nothing when the yard is not a ModuleController.
					ModuleController module = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
					if (module != null) {
						Singleton<RootView>.Inst.BaseComms.AccelProcess(module.Id, "repairfleet");
					}
					break;
				case ContextMenuController.ContextButton.Cancel:
					ModuleController repairYard = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
					if (repairYard != null) {
						Singleton<RootView>.Inst.OnCancelProcess(repairYard, "repairfleet");
					}
					break;
				case ContextMenuController.ContextButton.Join:
					if (targetFleet.MetaFleet == null) {
						return false;
					}
					// Join and View take the same path; JoinCombat still needs a battle server id
					// to do anything.
					JoinCombat(targetFleet);					
					break;
				case ContextMenuController.ContextButton.View:
					if (targetFleet.MetaFleet == null) {
						return false;
					}
					JoinCombat(targetFleet);
					break;
				case ContextMenuController.ContextButton.Manage_Docked_Fleet:
					Singleton<RootView>.Inst.SpawnRepairYardAtFleetRoot(targetFleet.Id);
					break;
				default:
					return false;
			}
			return true;
		}
		
		public bool CanLaunchFleet() {
			if (CurrentSelectedFleet != null) {
				// With nothing selected, no launch is possible.
				return CanLaunchFleet(CurrentSelectedFleet.Id);
			}
			return false;
		}

		public bool CanLaunchFleet(string fleetId) {
			// check if the fleet can launch based on properties that are not related ship health 
			// (so underattack state is still fine to repair)
			ProxyFleet fleet = GetFleetFromBaseId(fleetId);
			// A null fleet passes both fleet checks, so only the repair yard check decides for it.
			if (fleet != null && fleet.GetSimpleState() == "empty") {
				return false;
			}
			if (fleet != null && fleet.MetaFleet == null && fleet.BaseFleet != null) {
				if (fleet.BaseFleet.IsReparing() || fleet.BaseFleet.IsOverweight()) {
					return false;
				}
			}
			// This call can open a dialog, so CanLaunchFleet may show UI even when it is used only
			// as a test.
			if (ShowWarningForFleetAction()) {
				return false;
			}
			return true;
		}

		public bool ShowWarningForFleetAction() {
			// Every fleet action could be related with the repairing services. If a fleetAction should be permitted or not,
			// that check should be in here.
			ModuleController repairYard = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
			// With no repair yard there is nothing to warn about, so the action proceeds.
			if (repairYard == null) {
				return false;
			}
			if (!repairYard.IsPowered) {
				// An unpowered yard shows its unpowered dialog and blocks the action.
				Singleton<RootView>.Inst.SpawnModuleUnpoweredDialog(repairYard.FullContextStr, false);
				return true;
			}
			float health = 0;
			repairYard.CurrentContext.TryGetValue("health", out health);
			// A yard health below 1, for example 0.5, raises the denied-action event with code
			// "bb" and blocks the action.
			if (health < 1) {
				Singleton<RootView>.Inst.HandleActionDeniedEvent("bb", repairYard.Id, null);
				return true;
			}
			return false;
		}

		/// <summary>
		///     Join a meta fleet in combat
		/// </summary>
		/// <param name="pFleet">Target proxy fleet</param>
		public void JoinCombat(ProxyFleet pFleet) {
			if (DisableJoinButtonAction) {
				return;
			}
			// Only a meta fleet with a non-empty battle server id can be joined; any other fleet
			// is ignored.
			if (pFleet.MetaFleet != null && !string.IsNullOrEmpty(pFleet.MetaFleet.BattleServerID)) {
				// BattleEnd runs first. Then MetaInitParams are set to the fleet's map, with this
				// fleet as view fleet at position zero, before the combat view is requested, and
				// an IsBaseBattle value of 1 becomes the true flag.
				Singleton<RootView>.Inst.BattleEnd(pFleet.MetaFleet.FleetId.ToString());
				MetaInitParams tmpParams;
				tmpParams = new MetaInitParams();
				tmpParams.MapId = pFleet.MetaFleet.MapId;
				tmpParams.ViewFleetId = pFleet.Id;
				tmpParams.ViewPosition = Vector2.zero;
				Singleton<RootView>.Inst.MetaInitParams = tmpParams;
				Singleton<RootView>.Inst.RequestCombatView(
					pFleet.MetaFleet.BattleServerID, pFleet.MetaFleet.ChatCoordinateString, false, (pFleet.MetaFleet.IsBaseBattle == 1), false, false, false);
			}
		}

		/// <summary>
		///     Local only launch command.
		/// </summary>
		/// <param name="fleetId">Fleet ID</param>
		public void LaunchFleet(string fleetId) {
			// Sends no command of its own; the launch sound is skipped for fleets in the
			// dockedanddestroyed state.
			ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);
			if (proxyFleet != null) {
				CheckPlayFleetLaunchedSound(fleetId);
				proxyFleet.Launch();
			}
		}

		/// <summary>
		///     Send a server launch command.
		/// </summary>
		/// <param name="proxyFleet">Fleet to launch</param>
		/// <param name="command">Launch command</param>
		private bool AttemptLaunchCommand(ProxyFleet proxyFleet, string command) {
			// Health and launch are read, but whatever values they hold, each branch calls
			// LaunchWithCommand with the same arguments and returns true.
			float health;
			proxyFleet.BaseFleet.CurrentContext.TryGetValue("health", out health);
			int launch;
			proxyFleet.BaseFleet.CurrentContext.TryGetValue("launch", out launch);

			if (health < 1) {
				if (launch == 1) {
					LaunchWithCommand(proxyFleet.Id, command);
					return true;
				}
				else {
					LaunchWithCommand(proxyFleet.Id, command);
					return true;
				}
			}
			else {
				LaunchWithCommand(proxyFleet.Id, command);
				return true;
			}
		}
		/// <summary>
		///     Local only launch command.
		/// </summary>
		/// <param name="fleetId">Fleet ID</param>
		public void LaunchWithCommand(string fleetId, string command) {
			ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);
			if (proxyFleet != null) {
				CheckPlayFleetLaunchedSound(fleetId);
				proxyFleet.LaunchWithCommand(command);
			}
		}

		/// <summary>
		///     Attempt to launch the current fleet and warp to the specified location.
		/// </summary>
		/// <param name="pos">Target</param>
		public void LaunchAndWarpFleet(Vector2 pos) {
			if (CanLaunchFleet()) {
				// The builder is shared, so it is reset to zero length before use and the string
				// is taken before returning.
				StringBuilder mSb = StringUtil.SharedStringBuilder;
				mSb.Length = 0;
				// Coordinates are truncated toward zero, so (12.7, -3.4) gives "w,12,-3".
				string command = mSb.Append("w,").Append(((int)pos.x).ToString()).Append(",").Append(((int)pos.y).ToString()).ToString();
				AttemptLaunchCommand(CurrentSelectedFleet, command);
			}
		}

		/// <summary>
		///     Launches a fleet and moves it to a specified location.
		/// </summary>
		/// <param name="pos">Target position</param>
		public void LaunchAndMoveFleet(Vector2 pos) {
			if (CanLaunchFleet()) {
				StringBuilder mSb = StringUtil.SharedStringBuilder;
				mSb.Length = 0;
				// The current map id is appended, giving "m,12,-3,<map id>". The cast requires the
				// current view to be a MetaView, otherwise it throws InvalidCastException.
				string command = mSb.Append("m,").Append(((int)pos.x).ToString()).Append(",").Append(((int)pos.y).ToString()).
					Append(",").Append(((MetaView)Singleton<RootView>.Inst.CurrentView).MapId).ToString();
				AttemptLaunchCommand(CurrentSelectedFleet, command);
			}
		}

		/// <summary>
		///     Launches a fleet then sends it to attack the specified target.
		/// </summary>
		/// <param name="targetID">Target</param>
		/// <param name="targetType">attack target type</param>
		public bool LaunchAndAttack(string targetID, string targetType) {
			if (CanLaunchFleet()) {
				StringBuilder mSb = StringUtil.SharedStringBuilder;
				mSb.Length = 0;
				// ("55", "base") gives "a,55,base" and ("55", "") gives "a,55". Returns false when
				// CanLaunchFleet fails, and otherwise the result of AttemptLaunchCommand.
				string command = mSb.Append("a,").Append(targetID).Append(targetType != string.Empty ? "," + targetType : string.Empty).ToString();
				return AttemptLaunchCommand(CurrentSelectedFleet, command);				
			}
			return false;
		}

		/// <summary>
		///     Launches a fleet and directs it to guard a location
		/// </summary>
		/// <param name="targetId">Subject being guarded</param>
		public void LaunchAndGuard(string targetId) {
			if (CanLaunchFleet()) {
				StringBuilder mSb = StringUtil.SharedStringBuilder;
				mSb.Length = 0;
				// Builds "g,<target id>", for example "g,31".
				string command = mSb.Append("g,").Append(targetId).ToString();
				AttemptLaunchCommand(CurrentSelectedFleet, command);
			}
		}

		/// <summary>
		///     Launches a fleet and orders it to warp out/.
		/// </summary>
		public void LaunchAndWarpOut() {
			if (CanLaunchFleet()) {
				// The warp-out command carries no arguments.
				string command = "ps";
				AttemptLaunchCommand(CurrentSelectedFleet, command);
			}
		}

		public void LaunchAndEscort(string targetId) {
			if (CanLaunchFleet()) {
				// Builds "e,<target id>"; ProcessPendingEscort uses this path when the selected
				// fleet has no meta fleet.
				string command = "e," + targetId;
				AttemptLaunchCommand(CurrentSelectedFleet, command);
			}
		}

		public void OnFleetBattleStateChanged(bool begin) {
			if (begin) {
				mNumFleetsInCombat++;
				if (OnPeaceStateChanged != null) {
					OnPeaceStateChanged(false, true);
				}
			}
			else {
				// The timestamp is taken at every battle end, so once the count reaches zero,
				// TimeSinceLastCombat measures from the latest end.
				mTimeStampOnLastCombatEnd = TimeManager.GetTimeSeconds();
				mNumFleetsInCombat--;
				if (OnPeaceStateChanged != null) {
					OnPeaceStateChanged(true, false);
				}
			}
			log.Info("OnFleetBattleStateChanged. Begin: ", begin, " | numfleetsincombat: ", mNumFleetsInCombat,"\n");
		}

		public void ProcessPlayerEscort(string playerId, string targetId, string escortId, int state) {
			// Escort updates for other players are ignored.
			if (playerId != Singleton<Config>.Inst.USER_ID) {
				return;
			}
			
			if (state == EscortGroup.ESCORT_NONE) {
				// If no group's escort matches escortId but a group is keyed by escortId, that
				// fleet is itself an escort target, and only its states are refreshed.
				if (!RemoveEscort(escortId, targetId) && mCurrentEscortGroups.ContainsKey(escortId)) {
					EscortGroup group = mCurrentEscortGroups[escortId];
					group.UpdateFleetEscortStates();
				}
			}
			else if (!mCurrentEscortGroups.ContainsKey(targetId)) {
				// A group is created only when both proxies are known; unknown ids leave the
				// dictionary unchanged.
				ProxyFleet target = Singleton<FleetManager>.Inst.GetFleetFromBaseId(targetId);
				ProxyFleet escort = Singleton<FleetManager>.Inst.GetFleetFromBaseId(escortId);

				if (target != null && escort != null) {
					EscortGroup group = new EscortGroup(target, escort, state);
					mCurrentEscortGroups[targetId] = group;

					group.UpdateFleetEscortStates();
				}
			}
			else
			{
				// A target that already has a group keeps its escort fleet; only the state changes
				// before the refresh.
				EscortGroup group = mCurrentEscortGroups[targetId];
				group.State = state;
				group.UpdateFleetEscortStates();
			}
		}

		private bool RemoveEscort(string escortId, string targetId) {
			// Returning right after the Remove keeps the enumerator from advancing over a changed
			// dictionary, which would throw InvalidOperationException.
			foreach (KeyValuePair<string, EscortGroup> kvp in mCurrentEscortGroups) {
				if (kvp.Value.EscortFleet.Id == escortId) {

					if (kvp.Value.EscortFleet.MetaFleet != null) {
						Singleton<VoiceActor>.Inst.Play(kvp.Value.EscortFleet.MetaFleet.VoiceActorInt, "vofleetescortdisband", kvp.Value.EscortFleet.MetaFleet);
					}

					// The entry removed is the one keyed by targetId, not necessarily the one
					// whose escort matched.
					if (mCurrentEscortGroups.ContainsKey(targetId)) {
						mCurrentEscortGroups[targetId].RemoveEscort();
						mCurrentEscortGroups.Remove(targetId);
					}
					return true;
				}
			}
			return false;
		}

		public int CalculateNewEscortIndex() {
			// Returns the lowest index from 1 to 10 that no group uses, so groups using 1 and 3
			// give 2; when all ten are taken it returns 1.
			List<int> intList = new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
			
			foreach (KeyValuePair<string, EscortGroup> kvp in mCurrentEscortGroups) {
				var key = kvp.Value.EscortIndex;
				intList.Remove(key);
			}

			if (intList.Count > 0) {
				return intList[0];
			}
			else {
				return 1;
			}
		}

		private void DisbandEscort(ProxyFleet fleet) {
			foreach (KeyValuePair<string, EscortGroup> kvp in mCurrentEscortGroups) {
				// Acts on the first group that contains the fleet as target or escort, sends only
				// the server request and leaves mCurrentEscortGroups unchanged.
				if (kvp.Value.TargetFleet == fleet || kvp.Value.EscortFleet == fleet) {
					if (kvp.Value.TargetFleet.MetaFleet != null) {
						Singleton<RootView>.Inst.SectorComms.DisbandEscort(kvp.Value.TargetFleet.MetaFleet.MapId, kvp.Value.TargetFleet.MetaFleet.Id);
					}
					if (kvp.Value.EscortFleet != null) {
						Singleton<VoiceActor>.Inst.Play(kvp.Value.EscortFleet.VoiceActor, "vofleetescortdisband", kvp.Value.EscortFleet);
					}
					return;
				}
			}
		}

		public void ProcessPendingEscort(ObjectController controller) {
			if (controller == null) {
				// A null controller shows a dialog built from the selected fleet's context, so
				// this path needs a fleet to be selected.
				Singleton<RootView>.Inst.AddPopupDialog("fedoe", "/dialog.messagebox.fedoe", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			}
			else if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
			{
				// The checks run in order and the first match shows its dialog: escort result -1,
				// escort result 1, the same fleet, a different map (tested only when the selected
				// fleet has a meta fleet), and a target that already has an escort index. A target
				// that is not a MetaFleetController, or one not owned by the local player, gets
				// the feit dialog.
				if (controller is MetaFleetController) {
					MetaFleetController fleet = (controller as MetaFleetController);
					if (fleet.IsOwnedByLocalPlayer) {
						int escortResult = MetaController.CanFleetEscortFleet(Singleton<FleetManager>.Inst.CurrentSelectedFleet.Level, fleet.Level);
						if (escortResult == -1) {
							Singleton<RootView>.Inst.AddPopupDialog("fetl", "/dialog.messagebox.fetl", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else if (escortResult == 1) {
							Singleton<RootView>.Inst.AddPopupDialog("feth", "/dialog.messagebox.feth", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else if (int.Parse(Singleton<FleetManager>.Inst.CurrentSelectedFleet.Id) == fleet.FleetId) {
							Singleton<RootView>.Inst.AddPopupDialog("fes", "/dialog.messagebox.fes", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null && (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.MapId) != fleet.MapId) {
							Singleton<RootView>.Inst.AddPopupDialog("fedm", "/dialog.messagebox.fedm", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else if (fleet.EscortIndex() != 0) {
							Singleton<RootView>.Inst.AddPopupDialog("feae", "/dialog.messagebox.feae", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else {
							Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetescort", Singleton<FleetManager>.Inst.CurrentSelectedFleet);

							// Delay until the VO finishes playing
							Singleton<VoiceActor>.Inst.LockVO(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor);

							// A selected fleet that is already on the map is ordered by the sector
							// server; a fleet without a meta fleet is launched with an escort
							// command instead.
							if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null) {
								Singleton<RootView>.Inst.SectorComms.Escort(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, fleet.Id);
							}
							else {
								LaunchAndEscort(fleet.Id);
							}
						}
					}
					else
					{
						Singleton<RootView>.Inst.AddPopupDialog("feit", "/dialog.messagebox.feit", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					}
				}
				else {
					Singleton<RootView>.Inst.AddPopupDialog("feit", "/dialog.messagebox.feit", Call<GameObject>.Make(OnCloseEscortDialog), Singleton<FleetManager>.Inst.CurrentSelectedFleet.FullContextStr, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
				}
			}
			// Cleared on every path, including when nothing is selected, so a pending escort lasts
			// for one target pick.
			HasPendingEscort = false;
		}

		/// <summary>
		/// Empty close callback handed to every escort dialog.
		/// </summary>
		private void OnCloseEscortDialog(GameObject obj) {

		}

		public void FollowFleet(ProxyFleet p) {
			// Following the same fleet again does nothing, and passing null just stops the current
			// follow.
			if (mFollowFleet == p) {
				return;
			}
			if (mFollowFleet != null) {
				mFollowFleet.Following = false;
			}

			mFollowFleet = p;
			if (mFollowFleet == null) {
				return;
			}

			p.Following = true;
			// In a MetaView that already shows the fleet's map, the camera follows its entity;
			// otherwise the fleet's map view is requested while Following stays true.
			if (p.MetaFleet != null) {
				if (Singleton<RootView>.Inst.CurrentView is MetaView) {
					MetaView mv = (Singleton<RootView>.Inst.CurrentView as MetaView);
					if (mv.MapId == p.MetaFleet.MapId) {
						MetaFleet mf = mv.GetEntityFromController(p.MetaFleet) as MetaFleet;
						if (mf != null) {
							mf.FollowObject();
						}
						return;
					}
				}
				Singleton<RootView>.Inst.RequestMetaView(p.MetaFleet.MapId);
			}
			else {
				// A fleet without a meta fleet cannot be followed, so the follow state is reset.
				mFollowFleet = null;
				p.Following = false;
			}
		}

		public bool IsFollowFleet(MetaFleetController controller) {
			if (mFollowFleet == null) {
				return false;
			}
			// True only when the followed fleet's meta fleet is this exact controller.
			if (mFollowFleet.MetaFleet != null && mFollowFleet.MetaFleet == controller) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Get followed fleet
		/// </summary>
		/// <returns></returns>
		public ProxyFleet HasFollowFleet() {
			return mFollowFleet;
		}

		public void PlayFleetLaunchedSound() {
			SoundInitParams soundParams = null;
			// In planet and sector views the 3D launch sound is placed at the player's planet or
			// home planet. In other views, or when that sound or planet is missing, the plain
			// uifleetlaunch sound plays.
			if (Singleton<RootView>.Inst.CurrentView is PlanetView) {
				PlanetView pv = Singleton<RootView>.Inst.CurrentView as PlanetView;
				MetaObject playerPlanet = pv.GetPlayerBase();
				if (playerPlanet != null) {
					soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch3d");
					if (soundParams != null) {
						soundParams.SetPos(playerPlanet.RenderPos.ToVector3());
					}
				}
			}
			else if (Singleton<RootView>.Inst.CurrentView is SectorView) {
				SectorView sv = Singleton<RootView>.Inst.CurrentView as SectorView;
				MetaObject playerHome = sv.GetHomePlanet();
				if (playerHome != null) {
					soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch3d");
					if (soundParams != null) {
						soundParams.SetPos(playerHome.RenderPos.ToVector3());
					}
				}
			}

			if (soundParams == null) {
				soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch");
			}

			Singleton<AudioEngine>.Inst.Play(soundParams);
		}

		private void CheckPlayFleetLaunchedSound(string fleetId) {
			ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);
			// No launch sound for an unknown fleet or for one in the dockedanddestroyed state.
			if (proxyFleet != null && proxyFleet.GetSimpleState() != "dockedanddestroyed") {
				PlayFleetLaunchedSound();
			}
		}

		#endregion
	}
}
