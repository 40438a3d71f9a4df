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
	public class PlanetArtifactController : MetaObjectController
	{
		public PlanetArtifactController()
		{
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);

			// A generic context that maybe used by other objects for a timer on it.
			CurrentContext["timer.rem"] = -1.0f;
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			// What type of events are we looking at?
			if (tokens.Length > 2)
			{
				// Timer progress
				SetTimer(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture) * 0.001f, 0.0f, "timer", 0);
			}
		}
	}
}
