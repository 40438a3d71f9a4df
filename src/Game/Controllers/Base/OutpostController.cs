/*
 * Module controller whose upgrade-complete response defers entirely to ModuleController and adds
 * nothing.
 */
using Lib;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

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
