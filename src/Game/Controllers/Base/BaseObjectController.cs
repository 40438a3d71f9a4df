using System;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	// An object of the player's base (module, component, hull, fleet, store, player info...), created by
	// the BaseController when the server announces an instance ("t", or "n" while it is being placed).
	// Its data lives in the context tree at instances.base.<id>; the server's property messages land
	// there first and are then handed to OnBasePropertySet, its events ("v <id> ...") to DispatchEvent.
	public class BaseObjectController : ObjectController
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BaseObjectController));

		private BaseController mController;
		private bool mIsPlacement;

		// a property of this instance was set: (name, value)
		public event Action<string, object> OnBaseProperty;

		public BaseController Controller
		{
			get { return mController; }
		}

		// true while the object is a placement (announced by "n") that the server has not confirmed yet
		public bool IsPlacement
		{
			get { return mIsPlacement; }
		}

		public virtual void Init(BaseController controller, string context, bool isPlacement)
		{
			mController = controller;
			mIsPlacement = isPlacement;
			SetContext(context);
		}

		// the server confirmed the placed instance ("t" for the same id and kind)
		public virtual void OnPlacementComplete()
		{
			mIsPlacement = false;
			TriggerContextMenuStateChange();
		}

		// a property of this instance has been written into its context
		public virtual void OnBasePropertySet(string name, object value)
		{
			if (OnBaseProperty != null)
			{
				OnBaseProperty(name, value);
			}
		}

		// an event addressed to this instance: tokens are "v", id, event name, arguments...
		public virtual bool DispatchEvent(string[] tokens)
		{
			log.Debug(ControllerTypeName, " ", Id, ": unhandled event ", string.Join(" ", tokens));
			return false;
		}

		// the base has sent all its data ("hs"); called on every object
		public virtual void OnInitialBaseDataLoaded()
		{
			TriggerContextMenuStateChange();
		}

		public override void Dispose()
		{
			OnBaseProperty = null;
			base.Dispose();
			mController = null;
		}
	}
}
