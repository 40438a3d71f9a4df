/*
 * Represents a base on a planet map. It extends the shared dispatch with health and alliance
 * messages, copies level, protection, owner, name and alliance into Context keys, and runs a
 * stepped repair timer from health updates. The shown name is rebuilt from the alliance tag and
 * the base name whenever either arrives, so their order doesn't matter. It also picks the context
 * menu tag and state from ownership, battle, protection and a global level-gap value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;

using Game.Comms.Sector;
using Game.Controllers.Base;
using Game.Entity;
using Game.Comms;
using Game.Visual;

using UnityEngine;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetBaseController : MetaObjectController
	{
		/// <summary>
		/// Protection counts only when the server value is exactly 1.
		/// </summary>
		public bool IsProtected { get { return mProtection == 1; } }
		public override string PlayerName { get { return mName; } }

		public static string CONTEXT_NAME_STR = "name";
		public static string CONTEXT_LEVEL_STR = "level";
		public static string CONTEXT_PROTECTION_STR = "protection";
		public static string CONTEXT_PLAYER_BASE_STR = "playerBase";
		public static string CONTEXT_HEALTH_CURRENT_STR = "health.cur";
		public static string CONTEXT_RESOURCES = "resources";
		public static string CONTEXT_ALLIANCE_ID_STR = "allianceId";
		public static string CONTEXT_ALLIANCE_TAG_STR = "allianceTag";

		private int mProtection;
		private string mName = string.Empty;

		public PlanetBaseController()
		{
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);

			// Generic Context for the planet base
			Context context = CurrentContext;
			context[CONTEXT_NAME_STR] = string.Empty;
			context[CONTEXT_LEVEL_STR] = 0;
			context[CONTEXT_PROTECTION_STR] = 0;
			context[CONTEXT_PLAYER_BASE_STR] = 0;
			context[CONTEXT_HEALTH_CURRENT_STR] = Health;
			context[CONTEXT_ALLIANCE_ID_STR] = BaseAllianceController.INVALID_ALLIANCE_ID;
			context[CONTEXT_ALLIANCE_TAG_STR] = BaseAllianceController.INVALID_ALLIANCE_TAG;
		}
		public override bool Dispatch(string[] tokens)
		{
			switch (tokens[0])
			{
				// Carries the health in tokens[2] and a repair time in milliseconds in tokens[3].
				case "hl": // health
					ResponseOnInstanceHealth(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
					break;
				case "aa": // alliance
					{
						// tokens[2] holds "id:tag", and both halves must be present.
						string[] alliance = tokens[2].Split(new char[] { ':' });
						ResponseOnAlliance(alliance[0], alliance[1]);
						break;
					}
				default:
					return base.Dispatch(tokens);
			}
			return true;
		}

		private void ResponseOnInstanceHealth(float health, float repairTime)
		{
			Health = health;
			CurrentContext[CONTEXT_HEALTH_CURRENT_STR] = health;

			// The base is repairing
			if (repairTime > 0.0f)
			{
				// A remaining repair time starts or resets a 20-step timer over the health
				// sub-context, starting from the current health. For example, 30000 ms becomes 30
				// seconds.
				SetTimer(repairTime * 0.001f, Health, "health", 20);
				
			}
			// Nope, reset it
			else
			{
				// A zero or negative repair time drops any running timer.
				SetTimer(0.0f, Health, "timer", 0);
			}
		}

		private void ResponseOnAlliance(string allianceId, string allianceTag)
		{
			AllianceId = allianceId;
			AllianceTag = allianceTag;

			// Update Alliance Context
			Context context = CurrentContext;
			context[CONTEXT_ALLIANCE_ID_STR] = allianceId;
			context[CONTEXT_ALLIANCE_TAG_STR] = allianceTag;

			WriteNameContext(context);
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			// tokens[2] and tokens[3] give the position and tokens[4] the owner id.
			Pos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
			PlayerId = tokens[4];

			// Set this base to the player's base
			if (IsOwnedByLocalPlayer)
			{
				// Only ever set to 1 here; Init sets it to 0.
				CurrentContext[CONTEXT_PLAYER_BASE_STR] = 1;
			}
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			// Carries level, protection flag and bare name. The name is then rewritten with any
			// alliance tag.
			Level = int.Parse(tokens[2]);
			mProtection = int.Parse(tokens[3]);
			mName = tokens[4];

			Context context = CurrentContext;
			WriteNameContext(context);
			context[CONTEXT_PROTECTION_STR] = mProtection;
		}

		// true while the base's battle has no battle server to join yet (announced, not created): its owner then goes to the base view
		public bool GetFirstBaseBattle()
		{
			return mBattleId != null && string.IsNullOrEmpty(mBattleServerId);
		}

		public void OnScanResourceResponse(object jsonData)
		{
			// Recieve the dictionary of object/base data from sever
			foreach (KeyValuePair<string, object> res in jsonData as Dictionary<string, object>)
			{
				// Each key lands at resources.<key> in string form, so key ore with value 5
				// becomes resources.ore = "5".
				string resKey = res.Key;

				// Do we have a planet object with a resource we're scanning?
				object val;
				if ((jsonData as Dictionary<string, object>).TryGetValue(resKey, out val))
				{
					string resValue = val.ToString();

					// append the resource info to the scanner as we get the server response						
					CurrentContext[StringUtil.EmptyStringBuilder.Append(CONTEXT_RESOURCES).Append('.').Append(resKey).ToString()] = resValue;
				}
			}
		}

		protected void WriteNameContext(Context context)
		{
			StringBuilder name = StringUtil.EmptyStringBuilder;
			if (AllianceTag.Length > 0 && AllianceTag != BaseAllianceController.INVALID_ALLIANCE_TAG)
			{
				// &#91; and &#93; are HTML character references for square brackets, so tag ABC
				// and name Foo give "&#91;ABC&#93; Foo". An empty or invalid tag leaves the bare
				// name.
				name.Append("&#91;").Append(AllianceTag).Append("&#93; ");
			}
			context[CONTEXT_NAME_STR] = name.Append(mName).ToString();
		}

		public override string GetContextMenuTag()
		{
			return IsOwnedByLocalPlayer ? "PlayerBase" : "EnemyBase";
		}

		public override string GetCurrentContextMenuState()
		{
			// Checked in priority order: battle, then protection, then the level gate for bases
			// the local player doesn't own, then the base class state.
			if (this.ActivityState == ACTIVITY_BATTLE)
			{
				return ACTIVITY_BATTLE;
			}
			if (this.IsProtected)
			{
				return "protected";
			}

			// Check to see if the level diff state is in safe mode, if so, 
			// return either the normal or outofrange state
			string state;
			if (!this.IsOwnedByLocalPlayer && Context.Root.TryGetValue("meta.contextMenu.levelDiffState", out state))
			{
				if (state == "toohigh" || state == "toolow")
				{
					return "levelgate";
				}
			}

			return base.GetCurrentContextMenuState();
		}
	}
}
