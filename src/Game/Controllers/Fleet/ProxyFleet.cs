/*
 * Represents one player fleet as a single context that mirrors its base-side fleet and, once
 * launched, its meta-map fleet. Init seeds the shared properties with defaults, inherits from the
 * base fleet's context and subscribes to base events. RegisterMetaFleet attaches a meta fleet,
 * subscribes to its events and repoints the activity, timer and warp-cooldown keys into its
 * context; UnRegisterMetaFleet reverts them to docked defaults. Handlers keep the health, cargo,
 * state, battle and escort keys current and refresh the context menu. Launch and LaunchWithCommand
 * ask the base comms to launch, throttled to one request per second, and hold a command until a
 * meta fleet registers or the fleet reports docked.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Game.Controllers.Base;
using Game.Controllers.Meta;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Entity.Meta;
using Game.Utils;

namespace Game.Controllers.Fleet
{
	public class ProxyFleet : ObjectController
	{	
		/// <summary>
		/// A plain Launch within one second of the last request is dropped, while LaunchWithCommand
		/// stores the command instead.
		/// </summary>
		private const float MIN_TIME_BETWEEN_LAUNCH_COMMANDS = 1f;

		// ------------------------------------------------------------------------------
		public ProxyFleet()
		{
		}
		
		// ------------------------------------------------------------------------------
		public event Action OnFleetLayoutChange;
		/// <summary>
		/// Raised each time context keys are repointed or reset: on register, on unregister, when
		/// const vars load and on an escort change.
		/// </summary>
		public event Action OnRedirectBindsUpdated;

		// ------------------------------------------------------------------------------
		// This is used to denote that this fleet is in a follow command
		public bool Following
		{
			get
			{
				return mFollowing;
			}
			set
			{
				mFollowing = value;
			}
		}
		
		public BaseFleetController BaseFleet
		{
			get
			{
				return mBaseFleet;
			}
		}

		public MetaFleetController MetaFleet
		{
			get
			{
				return mMetaFleet;
			}
		}

		public int Level
		{
			get
			{
				return BaseFleet.Level;
			}
		}

		// ------------------------------------------------------------------------------
		//These are the properties that are copied from base and meta fleets
		private static readonly Dictionary<string, object> SHARED_PROPERTIES = new Dictionary<string, object>
		{
			{ "health", 1f }, 
			{ "cargo", 0 }, 
			{ "activity.type", "idle" }, 
			{ "activity.rem", 0f }, 
			{ "timer.rem", 0f },
			{ "state", "ready" },
			{ "battle.state", "none" },
			{ "warpcooldown.rem", 0f},
			{ "guardBase", "0" },
			{ "activeProcess", ">/instances.base.RepairYard.repairfleet" }
		};

		// ------------------------------------------------------------------------------
		public void Init(BaseFleetController baseFleet, string contextStr)
		{
			SetContext(contextStr);

			// Every shared key gets its default before any base or meta event arrives.
			// OnBaseFleetProperty later forwards only these keys.
			foreach (var p in SHARED_PROPERTIES)
			{
				CurrentContext[p.Key] = p.Value;
			}

			// The ">/" prefix marks a context reference, used the same way for every reference key
			// in this class.
			CurrentContext["_inherits"] = ">/" + baseFleet.FullContextStr;
			CurrentContext["escort.index"] = 0;
			CurrentContext["escort.state"] = 0;
			CurrentContext["escort.isTarget"] = 0;
			// escort.fleet is cleared before being reassigned, matching the ClearData-then-assign
			// pattern used for all reference keys here.
			CurrentContext.ClearData("escort.fleet");
			CurrentContext["escort.fleet"] = ">/meta.emptyFleet";

			Id = baseFleet.Id;
			mBaseFleet = baseFleet;
			mBaseFleet.OnMetaId += OnBaseMetaId;
			mBaseFleet.OnMetaInstanceId += HandleOnMetaInstanceId;
			mBaseFleet.OnBaseProperty += OnBaseFleetProperty;
			mBaseFleet.OnEquip += OnShipAddedOrRemoved;

			// The static counter runs 1 to 6 and wraps, so fleets take voice indices round-robin.
			// Example: counter 6 gives index 6, then (6 % 6) + 1 = 1.
			mVoiceActorIndex = mVoiceActorCounter;
			mVoiceActorCounter = (mVoiceActorCounter % 6) + 1;
		}

		// ------------------------------------------------------------------------------
		private void HandleOnMetaInstanceId(string newValue, string oldValue)
		{
			// Nothing happens unless a controller is active and the view is a planet or sector
			// view.
			if (Singleton<RootView>.Inst.CurrentController == null)
			{
				return;
			}
			
			if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Planet || 
			    Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Sector)
		    {
				// "0:0" counts as unset. The manager is told only on the first change from unset
				// or empty to a real id. Id must parse as an int.
				if (newValue != "0:0")
				{
					if (oldValue == "0:0" || string.IsNullOrEmpty(oldValue))  //oldValue was not set yet
					{
						MetaFleetController metaC = (MetaFleetController)Singleton<RootView>.Inst.CurrentController.FindObj(newValue);
						if (metaC != null)
						{
							Singleton<FleetManager>.Inst.OnMetaFleetCreated(metaC, int.Parse(Id));
						}
					}
				}
			}
		}
		
		// ------------------------------------------------------------------------------
		public override void Dispose()
		{
			// Disposing mid-battle sends the matching false, so the manager is not left with an
			// earlier true it never sees cleared.
			if (mFleetInCombat)
			{
				mFleetInCombat = false;
				Singleton<FleetManager>.Inst.OnFleetBattleStateChanged(false);
			}
			
			UnRegisterMetaFleet();
			base.Dispose();
		}

		// ------------------------------------------------------------------------------
		public void RegisterMetaFleet(MetaFleetController metaFleet)
		{
			// Resets the throttle, so the next launch request from this fleet is not blocked.
			mLastLaunchCommandTime = -1f;

			// A command queued during launch is sent through the newly arrived meta fleet's comms
			// and then dropped.
			if (!string.IsNullOrEmpty(mPendingPostLaunchCommand))
			{
				metaFleet.Comms.SendCommand(metaFleet.MapId, metaFleet.Id, mPendingPostLaunchCommand);
				mPendingPostLaunchCommand = null;
			}

			// Detaches any previous meta fleet first, so handlers are never subscribed twice.
			// Detaching resets the context, which the lines below then overwrite.
			UnRegisterMetaFleet();
			
			mMetaFleet = metaFleet;
			mMetaFleet.OnDisposing += OnMetaFleetDisposing;
			mMetaFleet.OnHealthChanged += OnMetaHealthChanged;
			mMetaFleet.OnCargoCapacityChanged += OnMetaCargoCapacityChanged;
			mMetaFleet.OnFleetStatusUpdate += OnFleetStatusUpdate;
			mMetaFleet.OnActivityStateChanged += OnFleetActivityChanged;
			mMetaFleet.OnGuardBase += OnGuardBase;
			mMetaFleet.OnConstVarsLoaded += OnMetaConstVarsLoaded;
			mMetaFleet.OnEscortStateChange += OnEscortStateChange;
			mMetaFleet.OnBattleStateChange += HandleOnBattleStateChange;
			mMetaFleet.VoiceActorInt = mVoiceActorIndex;
			
			// With a context path "M", the keys become references such as ">/M.activity". Without
			// one, they fall back to local idle defaults.
			CurrentContext.ClearData("warpcooldown");
			CurrentContext.ClearData("activity");
			CurrentContext.ClearData("timer");
			if (!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
			{
				CurrentContext["warpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".warpcooldown").ToString();

				CurrentContext["activity"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".activity").ToString();

				CurrentContext["timer"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".timer").ToString();
			}
			else
			{
				CurrentContext["warpcooldown.rem"] = 0f;
				CurrentContext["activity.type"] = "idle";
				CurrentContext["activity.rem"] = 0f;
				CurrentContext["timer.rem"] = 0f;
			}
			
			// The meta context must already hold int escort values, because these unboxing casts
			// fail on null or non-int values.
			CurrentContext["escort.index"] = (int)mMetaFleet.CurrentContext["escort.index"];
			CurrentContext["escort.state"] = (int)mMetaFleet.CurrentContext["escort.state"];
			CurrentContext["escort.isTarget"] = (int)mMetaFleet.CurrentContext["escort.isTarget"];
			CurrentContext.ClearData("escort.fleet");
			CurrentContext["battle.state"] = mMetaFleet.CurrentContext["battle.state"];
			// The raw, unresolved reference string is copied, so this fleet points at the same
			// escort context as the meta fleet.
			string escortFleet = (string)mMetaFleet.CurrentContext.GetRawValue("escort.fleet");
			if (!string.IsNullOrEmpty(escortFleet))
			{
				CurrentContext["escort.fleet"] = escortFleet;
			}
			else
			{
				CurrentContext["escort.fleet"] = ">/meta.emptyFleet";
			}
			
			// Only the selected fleet refreshes the location context.
			if(Singleton<FleetManager>.Inst.CurrentSelectedFleet == this)
			{
				Singleton<FleetManager>.Inst.UpdateFleetLocationContext();
			}
			
			// Update health, cargo
			OnMetaHealthChanged(mMetaFleet.Health);
			// Both calls push the meta fleet's current values at once instead of waiting for its
			// next change event.
			OnMetaCargoCapacityChanged(mMetaFleet.Cargo, mMetaFleet.Capacity);
			TriggerContextMenuStateChange();
			if (OnRedirectBindsUpdated != null)
			{
				OnRedirectBindsUpdated();
			}

			// When following in a meta view, either switch the view to the fleet's map or make its
			// entity follow it on the current map.
			if (Following &&
			    Singleton<RootView>.Inst.CurrentView is MetaView)
			{
				MetaView metaView = Singleton<RootView>.Inst.CurrentView as MetaView;
				if (metaView.MapId != mMetaFleet.MapId)
				{
					Singleton<RootView>.Inst.RequestMetaView(mMetaFleet.MapId);
				}
				else
				{
					MetaFleet metaFleetEntity = metaView.GetEntityFromController(mMetaFleet) as MetaFleet;
					if (metaFleetEntity != null)
					{
						metaFleetEntity.FollowObject();
					}
				}
			}
		}

		// ------------------------------------------------------------------------------
		public void UnRegisterMetaFleet()
		{
			// No-op without a meta fleet, so Dispose and RegisterMetaFleet can call it in any
			// state.
			if(mMetaFleet == null)
				return;

			mMetaFleet.OnDisposing -= OnMetaFleetDisposing;
			mMetaFleet.OnHealthChanged -= OnMetaHealthChanged;
			mMetaFleet.OnCargoCapacityChanged -= OnMetaCargoCapacityChanged;
			mMetaFleet.OnFleetStatusUpdate -= OnFleetStatusUpdate;
			mMetaFleet.OnActivityStateChanged -= OnFleetActivityChanged;
			mMetaFleet.OnGuardBase -= OnGuardBase;
			mMetaFleet.OnConstVarsLoaded -= OnMetaConstVarsLoaded;
			mMetaFleet.OnEscortStateChange -= OnEscortStateChange;
			mMetaFleet.OnBattleStateChange -= HandleOnBattleStateChange;
			// Reference keys are dropped and replaced with the same docked defaults Init uses, and
			// battle.state resets to "none".
			CurrentContext.ClearData("warpcooldown");
			CurrentContext.ClearData("activity");
			CurrentContext.ClearData("timer");
			CurrentContext["warpcooldown.rem"] = 0f;
			CurrentContext["activity.type"] = "idle";
			CurrentContext["activity.rem"] = 0f;
			CurrentContext["timer.rem"] = 0f;
			CurrentContext["battle.state"] = "none";
			if(BaseFleet != null)
			{
				// Cargo is zeroed only when the base fleet is docked; otherwise the last value
				// stays.
				if(BaseFleet.IsDocked())
				{
					CurrentContext["cargo"] = 0;
				}
			}

			mMetaFleet = null;
			if (OnRedirectBindsUpdated != null)
			{
				OnRedirectBindsUpdated();
			}
		}

		// ------------------------------------------------------------------------------
		private void OnBaseFleetProperty(string name, object value)
		{
			// Only shared keys are mirrored from the base fleet. A change of "state" also
			// refreshes the context menu.
			if (SHARED_PROPERTIES.ContainsKey(name))
			{
				CurrentContext[name] = value;

				if (name == "state")
				{
					TriggerContextMenuStateChange();
				}
			}
		}

		// ------------------------------------------------------------------------------
		private void OnBaseMetaId(int mapId)
		{
			// mapId 0 is handled as docked. A command stored while the fleet was away is launched
			// now through the base comms and stamps the throttle.
			if (mapId == 0 && !string.IsNullOrEmpty(mPendingPostLaunchCommand))
			{
				log.Info("Docked to base, launching pending launch: ", mPendingPostLaunchCommand);
				mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
				Singleton<RootView>.Inst.BaseComms.LaunchWithCommand(mBaseFleet.Id, mPendingPostLaunchCommand);
				mPendingPostLaunchCommand = null;
			}
			// Runs on every meta id change, docked or not.
			Singleton<FleetManager>.Inst.RequestMetaConnectionUpdate();
		}

		// ------------------------------------------------------------------------------
		private void OnShipAddedOrRemoved(EquipedComponent component)
		{
			if (OnFleetLayoutChange != null)
			{
				OnFleetLayoutChange();
			}
		}

		// ------------------------------------------------------------------------------
		private void OnMetaFleetDisposing(ObjectController obj)
		{
			// Events from a meta fleet other than the registered one are ignored.
			if(mMetaFleet == obj)
			{
				// meta fleet is being disposed	. let's deregister
				UnRegisterMetaFleet();
			}
		}

		// ------------------------------------------------------------------------------
		private void OnMetaCargoCapacityChanged(int cargo, int capacity)
		{
			CurrentContext["cargo"] = cargo;
			CurrentContext["cargo_capacity"] = capacity;
		}

		// ------------------------------------------------------------------------------
		private void HandleOnBattleStateChange(string state)
		{
			CurrentContext["battle.state"] = state;
		}

		// ------------------------------------------------------------------------------
		private void OnMetaHealthChanged(float health)
		{
			CurrentContext["health"] = health;
			TriggerContextMenuStateChange();
		}

		// ------------------------------------------------------------------------------
		private void OnFleetActivityChanged(string oldState, string newState)
		{
			// Any transition into, out of or during battle is logged.
			if (oldState == "battle" ||
			    newState == "battle" ||
			    mFleetInCombat)
			{
				log.Info("Fleet to combat context str: " + FullContextStr);
				log.Info("Fleet Battle Activity changed: " + oldState + " -> " + newState + " | fleetInCombat = " + mFleetInCombat);
			}

			// going into battle. Set the transition flag
			if (!mFleetInCombat && newState == "battle")
			{
				// The manager hears true only once per battle, because mFleetInCombat guards
				// against repeats. The false is sent on exit or in Dispose.
				Singleton<FleetManager>.Inst.OnFleetBattleStateChanged(true);
				mFleetInCombat = true;

				string name = string.Empty;
				mMetaFleet.CurrentContext.TryGetValue("name", out name);
				
				Singleton<RootView>.Inst.BattleInitiated(name, mMetaFleet.FleetId.ToString());
			}
			// going out of battle
			else if (mFleetInCombat && newState != "battle")
			{
				Singleton<RootView>.Inst.BattleEnd(mMetaFleet.FleetId.ToString());
				Singleton<FleetManager>.Inst.OnFleetBattleStateChanged(false);
				mFleetInCombat = false;
			}

			//update context
			CurrentContext["state"] = newState;
			TriggerContextMenuStateChange();
		}

		// ------------------------------------------------------------------------------
		private void OnGuardBase(string targetId)
		{
			CurrentContext["guardBase"] = targetId;

			TriggerContextMenuStateChange();
		}

		// ------------------------------------------------------------------------------
		private void OnMetaConstVarsLoaded(MetaObjectController obj)
		{
			// move warpcooldown if we are constant
			if (!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
			{
				CurrentContext.ClearData("warpcooldown");
				CurrentContext["warpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".warpcooldown").ToString();
			}

			// update shared shared properties
			foreach (KeyValuePair<string, object> p in SHARED_PROPERTIES)
			{
				// Only non-null meta values overwrite local ones. activity.type is also copied
				// into state.
				if (MetaFleet.CurrentContext[p.Key] != null)
				{
					CurrentContext[p.Key] = MetaFleet.CurrentContext[p.Key];

					if (p.Key == "activity.type")
					{
						CurrentContext["state"] = MetaFleet.CurrentContext[p.Key];
					}
				}
			}

			// activity and timer are repointed only after the copy loop has run.
			if (!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
			{
				CurrentContext.ClearData("activity");
				CurrentContext["activity"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".activity").ToString();

				CurrentContext.ClearData("timer");
				CurrentContext["timer"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".timer").ToString();
			}

			TriggerContextMenuStateChange();

			if (OnRedirectBindsUpdated != null)
			{
				OnRedirectBindsUpdated();
			}
		}

		// ------------------------------------------------------------------------------
		private void OnEscortStateChange(int escortIndex, int state, int isTarget, string escortContext)
		{
			CurrentContext["escort.index"] = escortIndex;
			CurrentContext["escort.state"] = state;
			CurrentContext["escort.isTarget"] = isTarget;
			CurrentContext.ClearData("escort.fleet");
			// A non-empty context "X" becomes ">/X". An empty one points at the empty-fleet
			// placeholder.
			if (!string.IsNullOrEmpty(escortContext))
			{
				CurrentContext["escort.fleet"] = StringUtil.EmptyStringBuilder.Append(">/").Append(escortContext).ToString();
			}
			else
			{
				CurrentContext["escort.fleet"] = ">/meta.emptyFleet";
			}
			TriggerContextMenuStateChange();
			if (OnRedirectBindsUpdated != null)
			{
				OnRedirectBindsUpdated();
			}
		}
		
		// ------------------------------------------------------------------------------
		public bool IsAvailableForInteraction()
		{
			// Available if the meta fleet says so or, when docked, if FleetManager allows a
			// launch.
			if(MetaFleet != null && MetaFleet.IsAvailableForInteraction())
				return true;
			if(Singleton<FleetManager>.Inst.CanLaunchFleet(Id))
				return true;
			return false;
		}
		
		// ------------------------------------------------------------------------------
		public override string GetContextMenuTag()
		{
			return "PlayerFleet";
		}

		// ------------------------------------------------------------------------------
		public string GetSimpleState()
		{
			float health;
			CurrentContext.TryGetValue("health", out health);

			// Docked checks run in order: base in combat, then empty, then repairing, then health.
			// Example: docked with health 0.5 and state "ready" returns "dockedanddestroyed".
			if (mMetaFleet == null)
			{
				if (Singleton<RootView>.Inst.BaseInCombat)
				{
					return "unavailable";
				}

				string state;
				if (CurrentContext.TryGetValue("state", out state))
				{
					if (state == "empty")
					{
						return "empty";
					}

					if (state == "repairing")
					{
						return "repairing";
					}
				}

				if (health < 1)
				{
					return "dockedanddestroyed";
				}
				return "docked";
			}
			else
			{
				// Battle outranks health, so a damaged fleet in battle still reports "battle".
				if (mMetaFleet.ActivityState == "battle")
				{
					return "battle";
				}
				if (health < 1)
				{
					return "destroyed";
				}
				return "normal";
			}
		}

		// ------------------------------------------------------------------------------
		public override string GetCurrentContextMenuState()
		{
			float health;
			CurrentContext.TryGetValue("health", out health);
			int escortState;
			CurrentContext.TryGetValue("escort.state", out escortState);

			if (mMetaFleet == null)
			{
				string state;
				if (CurrentContext.TryGetValue("state", out state))
				{
					if (state == "empty")
					{
						return "empty";
					}

					if (state == "repairing")
					{
						return "repairing";
					}
				}

				if(health < 1)
					return "dockedanddamaged";
				return "docked";
			}
			else
			{
				// Launched fleets count as destroyed only below 0, unlike the below-1 test in the
				// docked branch. Example: health 0.5 out in space falls through to battle, warping
				// or normal.
				if(health < 0)
					return "destroyed";
				if(MetaFleet.ActivityState == "battle")
					return "battle";
				if(MetaFleet.ActivityState == "warp")
					return "warping";
				// The sector variant depends on the base fleet's MetaId. A nonzero escort state
				// adds the _escort suffix.
				if (MetaUtils.IsSectorMap(BaseFleet.MetaId))
				{
					return escortState == 0 ? "normal_sector" : "normal_sector_escort";
				}
				return escortState == 0 ? "normal" : "normal_escort";
			}
		}

		// ------------------------------------------------------------------------------
		private void OnFleetStatusUpdate()
		{
			TriggerContextMenuStateChange();
		}
		
		// ------------------------------------------------------------------------------
		public void Launch()
		{
			// Returns if there is no base fleet, the fleet is already launched or there are no
			// base comms.
			if (mBaseFleet == null || mMetaFleet != null || Singleton<RootView>.Inst.BaseComms == null)
				return;


			int launch;
			// Launches only when the base context reports launch == 1.
			if (mMetaFleet == null && mBaseFleet.CurrentContext.TryGetValue("launch", out launch) && launch == 1)
			{
				// Example: last request at 10.0 means a call at 10.5 is dropped and one at 11.2 is
				// sent, since 10.0 + 1 < 11.2.
				if (mLastLaunchCommandTime < 0 || mLastLaunchCommandTime + MIN_TIME_BETWEEN_LAUNCH_COMMANDS < TimeManager.GetTimeSeconds())
				{
					mPendingPostLaunchCommand = null;
					mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
					Singleton<RootView>.Inst.BaseComms.Launch(mBaseFleet.Id);
				}
				else //Don't launch if we aren't allowed to
				{
					// A throttled plain launch also discards any queued command.
					mPendingPostLaunchCommand = null;
				}

			}
		}

		// ------------------------------------------------------------------------------
		public void LaunchWithCommand(string command)
		{
			if (mBaseFleet == null || mMetaFleet != null || Singleton<RootView>.Inst.BaseComms == null)
			{
				return;
			}

			// An empty command falls back to a plain Launch.
			if (string.IsNullOrEmpty(command))
			{
				log.Warn("LaunchWithCommand was called is a null or empty string");
				Launch();
				return;
			}

			if (mMetaFleet != null)
			{
				mMetaFleet.Comms.SendCommand(mMetaFleet.MapId, mMetaFleet.Id, command);
				mPendingPostLaunchCommand = null;
			}
			else if (mBaseFleet.MetaId != 0)
			{
				// The base fleet still reports a meta map, so the command waits. It goes out when
				// OnBaseMetaId sees 0 or a meta fleet registers.
				mPendingPostLaunchCommand = command;
			}
			else
			{
				// Uses the same one-second throttle as Launch.
				if (mLastLaunchCommandTime < 0 || mLastLaunchCommandTime + MIN_TIME_BETWEEN_LAUNCH_COMMANDS < TimeManager.GetTimeSeconds())
				{
					mPendingPostLaunchCommand = null;
					mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
					Singleton<RootView>.Inst.BaseComms.LaunchWithCommand(mBaseFleet.Id, command);
				}
				else //can't launch, so store command for later
				{
					// A throttled command is kept, not retried here. It goes out only through
					// OnBaseMetaId or RegisterMetaFleet, and a newer command replaces it.
					mPendingPostLaunchCommand = command;
				}
			}
		}

		// ------------------------------------------------------------------------------
		public int VoiceActor
		{
			get
			{
				return mVoiceActorIndex;
			}
		}

		// ------------------------------------------------------------------------------
		public override bool HasAudioProperty(string key, string value)
		{
			switch (key)
			{
				case "voiceactor":
			        // Compares the index as text, so index 3 matches "3".
			        return mVoiceActorIndex.ToString() == value;
			    case "sizeCategory":
					return GetSizeCategory() == value;
				default:
					return base.HasAudioProperty(key, value);
			}
		}

		// ------------------------------------------------------------------------------
		public string GetSizeCategory()
		{
			int level = BaseFleet.Level;

			// Levels below 15 are small, 15 to 24 medium, 25 to 34 large, and 35 or more huge.
			// Example: level 24 is medium.
			if (level < 15)
			{
				return "small";
			}
			if (level < 25)
			{
				return "medium";
			}
			if (level < 35)
			{
				return "large";
			}
			return "huge";
		}

		// ------------------------------------------------------------------------------
		private BaseFleetController mBaseFleet;
		private MetaFleetController mMetaFleet;
		private int mVoiceActorIndex;
		/// <summary>
		/// Shared by all instances, so the round-robin continues across fleets.
		/// </summary>
		private static int mVoiceActorCounter = 1;
		private static Logger log = Log.GetLoggerForClass(typeof(ProxyFleet));
		/// <summary>
		/// True between the battle-entry and battle-exit activity changes. It keeps the manager's
		/// true and false notifications paired.
		/// </summary>
		private bool mFleetInCombat;
		/// <summary>
		/// -1 means no launch has been requested since the last register, which bypasses the
		/// throttle.
		/// </summary>
		private float mLastLaunchCommandTime = -1.0f;
		/// <summary>
		/// Holds at most one command; a newer command replaces it, and sending or a rejected Launch
		/// clears it.
		/// </summary>
		private string mPendingPostLaunchCommand;
		private bool mFollowing;
	}
}
