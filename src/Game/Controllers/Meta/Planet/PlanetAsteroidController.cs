/*
 * Tracks an asteroid on a planet map. Init seeds Context defaults, which attribute messages then
 * fill: constants carry level and boost, and variables carry owner, spawn level, an optional timer
 * and an optional range pair.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;

using Game.Comms.Sector;
using Game.Entity;
using Game.Comms;
using Game.Visual;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetAsteroidController : MetaObjectController
	{
		public PlanetAsteroidController()
		{
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);
			Context context = CurrentContext;
			context["timer.rem"] = -1.0f;
			context["level"] = 0;
			context["spawnlevel"] = "0";
			context["playerId"] = "1";
			context["lowRange"] = 0;
			context["highRange"] = 0;
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			Level = int.Parse(tokens[2]);
			CurrentContext["boost"] = tokens[3];
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			// Variable messages need tokens[2] and tokens[3]. A timer in tokens[4] is in
			// milliseconds and is scaled to seconds, so 2500 becomes 2.5.
			PlayerId = tokens[2];
			CurrentContext["spawnlevel"] = tokens[3];

			// What type of events are we looking at?
			if (tokens.Length > 4)
			{
				// Timer progress
				SetTimer(float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture) * 0.001f, 0.0f, "timer", 0);
			}

			// poi range
			if (tokens.Length > 6)
			{
				int lowRange = 0;
				int highRange = 0;
				// The ranges are written only when both parse as integers; otherwise the previous
				// values stay.
				if (int.TryParse(tokens[5], out lowRange) && int.TryParse(tokens[6], out highRange))
				{
					CurrentContext["lowRange"] = lowRange;
					CurrentContext["highRange"] = highRange;
				}
			}
		}

		public void SetMaxElapsedTimer(float max)
		{
			// Has no effect when no timer is running.
			if (mTimerProcess != null)
			{
				mTimerProcess.MaxElapsed = max;
			}
		}
	}
}
