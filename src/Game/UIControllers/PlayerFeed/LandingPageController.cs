/*
 * A dialog controller that adds nothing to DialogController.
 */
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.PlayerFeed
{
    public sealed class LandingPageController : DialogController
		{
		}
}
