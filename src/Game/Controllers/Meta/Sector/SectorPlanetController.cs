/*
 * Places a planet on a circular orbit in a sector and animates it locally. An orbit message stores
 * the centre, radius and speed. An angle message then sets the position, marks the constant data
 * loaded and registers for per-frame updates. After that, OnUpdate advances the angle in steps of
 * about a sixtieth, and each step recomputes Pos and the planet mesh. Name messages fill owner
 * details in Context, and ownership comes from an integer owner id, not PlayerId.
 */
using System;
using System.Globalization;
using System.Linq;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;

using Game.Entity;
using Game.Comms;
using Game.Comms.Sector;
using Game.Controllers.Base;
using Game.Visual;

using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
	public class SectorPlanetController : MetaObjectController
	{
		public event Action<float> OnPlanetOrbitAngleUpdated;
		public event Action OnOrbitSet;

		private const float UPDATE_TIME_LIMIT = 0.016666668f; // 60fps

		public int PlanetId { get { return mPlanetId; } }
		public bool OrbitSet { get { return mOrbitSet; } }
		public float OrbitAngle
		{
			get { return mOrbitAngle; }
			protected set
			{
				if (mOrbitAngle == value)
					return;

				mOrbitAngle = value;
				if (OnPlanetOrbitAngleUpdated != null)
					OnPlanetOrbitAngleUpdated(mOrbitAngle);
			}
		}
		public float OrbitRadius { get { return mOrbitRadius; } }
		public Vector2 OrbitPoint { get { return mOrbitPoint; } }
		public string PlanetVisual { get { return mPlanetVisual; } }
		public bool IsPlayerPlanet { get { return mIsPlayerPlanet; } }
		/// <summary>
		/// Compares the integer owner id from the name message. It stays 0 until one arrives, or
		/// when it fails to parse.
		/// </summary>
		public override bool IsOwnedByLocalPlayer { get { return mOwnerId == Singleton<Config>.Inst.USER_ID_INT; } }

		private float mUpdateTimer = UPDATE_TIME_LIMIT;
		private bool mIsPlayerPlanet;

		// Orbit Vairbles
		private bool mOrbitSet;
		private Vector2 mOrbitPoint;
		private float mOrbitRadius;
		private float mAngularVelocity;
		private float mOrbitAngle;
		private int mPlanetId;
		private string mPlanetVisual;
		private int mOwnerId;

		public SectorPlanetController()
		{
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);

			Context context = CurrentContext;
			context["timer.rem"] = -1.0f;
			context["mapId"] = 0;
			context["playerPlanet"] = 0;
			context["name"] = string.Empty;
			context["ownerName"] = string.Empty;
			context["ownerLevel"] = 0;
			context["ownerScore"] = 0;
			context["ownerAlliance"] = string.Empty;
			context["ownerId"] = 0;
		}

		public override bool Dispatch(string[] tokens)
		{
			switch (tokens[0])
			{
				case "o": // orbit
					// tokens[2] to tokens[7] give x, y, radius, velocity, planet id and visual.
					ResponseOnInstanceOrbit(int.Parse(tokens[2]), int.Parse(tokens[3]), int.Parse(tokens[4]), float.Parse(tokens[5], CultureInfo.InvariantCulture), int.Parse(tokens[6]), tokens[7]);
					break;
				case "a": // angle
					ResponseOnInstanceAngle(float.Parse(tokens[2], CultureInfo.InvariantCulture));
					break;
				case "n": // name
					{
						// tokens[7] holds "allianceId:allianceTag", and both halves must be
						// present.
						string[] owner = tokens[7].Split(new char[] { ':' });
						ResponseOnInstanceName(tokens[2], tokens[3], tokens[4], int.Parse(tokens[5]), int.Parse(tokens[6]), owner[0], owner[1]);
						break;
					}
				case "vs": // VEGAspawn
					ResponseOnVEGASpawnTime(int.Parse(tokens[2]));
					break;
				default:
					return base.Dispatch(tokens);
			}
			return true;
		}

		private void ResponseOnInstanceOrbit(int x, int y, int radius, float velocity, int planetId, string planetVisual)
		{
			mPlanetId = planetId;
			// Compares ids to mark the local player's home planet.
			mIsPlayerPlanet = mPlanetId == Singleton<RootView>.Inst.HomePlanet;
			CurrentContext["playerPlanet"] = mIsPlayerPlanet ? 1 : 0;

			// Velocity of animation
			float angleVelocity = velocity / 3600.0f;
			// The velocity is divided by 3600 and later multiplied by elapsed time, so 360 becomes
			// 0.1 degrees per unit of dt. With dt in seconds, a full turn takes an hour.
			SetOrbit(new Vector2(x, y), radius, angleVelocity);

			// Texture of this planet
			mPlanetVisual = planetVisual;

			CurrentContext["mapId"] = mPlanetId;
		}

		private void ResponseOnInstanceAngle(float angle)
		{
			SetAngularPosition(angle);
			// Uses the orbit from an earlier orbit message; until one arrives, point and radius
			// are zero and the planet sits at (0,0). RegisterForUpdate is guarded, so repeated
			// angle messages don't register twice.
			ConstVarsLoaded = true;

			// Register for per frame updates so we can update smoothly on our own
			RegisterForUpdate();
		}

		private void ResponseOnInstanceName(string planetName, string ownerId, string ownerName, int ownerLevel, int ownerScore, string ownerAllianceId, string ownerAllianceTag)
		{
			// A failed parse leaves mOwnerId at 0.
			int.TryParse(ownerId, out mOwnerId);
			AllianceId = ownerAllianceId;

			if (string.IsNullOrEmpty(ownerName))
				ownerName = string.Empty;

			// Render owner's name with no alliance, or render name with alliancetag
			string fullName = (ownerAllianceTag.Length > 0 && ownerAllianceTag != BaseAllianceController.INVALID_ALLIANCE_TAG) ? StringUtil.EmptyStringBuilder.Append("&#91;").Append(ownerAllianceTag).Append("&#93; ").Append(ownerName).ToString() : ownerName;
			// Both name and ownerName get the tagged owner name.
			CurrentContext["name"] = fullName;
			CurrentContext["ownerName"] = fullName;
			CurrentContext["ownerLevel"] = ownerLevel;
			CurrentContext["ownerScore"] = ownerScore;
			CurrentContext["ownerAlliance"] = ownerAllianceTag;
			CurrentContext["ownerId"] = mOwnerId;
		}

		private void ResponseOnVEGASpawnTime(int time)
		{
			// Set the progress bar of the spawn timer ui
			SetTimer(time * 0.001f, 0.0f, "timer", 0);
		}

		private void SetOrbit(Vector2 orbitPoint, float orbitRadius, float angularVelocity)
		{
			mOrbitPoint = orbitPoint;
			mOrbitRadius = orbitRadius;
			mAngularVelocity = angularVelocity;
			mOrbitSet = true;
			if (OnOrbitSet != null)
				OnOrbitSet();
		}

		private void SetAngularPosition(float angle)
		{
			OrbitAngle = angle;
			// Angles are in degrees: centre (100, 50), radius 20 and 90 degrees give Pos (100,
			// 70).
			float theta = angle * Mathf.Deg2Rad;
			float x = mOrbitPoint.x + (mOrbitRadius * Mathf.Cos(theta));
			float y = mOrbitPoint.y + (mOrbitRadius * Mathf.Sin(theta));
			Pos = new Vector2(x, y);

			UpdateMeshParameters();
		}

		protected override void UpdateMeshParameters()
		{
			UpdatePlanetMeshParameters();
		}


		public override string GetCurrentContextMenuState()
		{
			string ownerName;
			// An empty owner name, which is the Init default, selects the no-owner menu state.
			if (CurrentContext.TryGetValue("ownerName", out ownerName))
			{
				if (string.IsNullOrEmpty(ownerName))
					return "normal_noowner";
			}

			return base.GetCurrentContextMenuState();
		}

		public override bool OnUpdate(float dt)
		{
			mUpdateTimer -= dt;
			if (mUpdateTimer <= 0.0f)
			{
				// UPDATE_TIME_LIMIT - mUpdateTimer is the time since the last step, overshoot
				// included. With dt 0.02 the timer reaches about -0.0033, the step covers 0.02,
				// and a speed of 0.1 adds 0.002 degrees. The % 360 keeps a growing angle below
				// 360.
				float angle = (mOrbitAngle + (mAngularVelocity * (UPDATE_TIME_LIMIT - mUpdateTimer))) % 360;

				// Update angular position
				this.SetAngularPosition(angle);
				mUpdateTimer = UPDATE_TIME_LIMIT;
			}
			return false;
		}
	}
}
