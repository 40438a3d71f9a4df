using Game.Logic;
using Game.Logic.Events;
using Lib;
using Lib.Core;
using Lib.Core.Event;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Gameplay.Enums;

namespace Game.Controllers.Base
{
	public class OutpostController : ModuleController
	{
		protected override void ResponseOnUpgradeComplete(string currentType)
		{
		    base.ResponseOnUpgradeComplete(currentType);
		}
	}
}
