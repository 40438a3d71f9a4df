using Lib.Core.Logging;

namespace Game.Controllers.Alliance
{
	// An object of the player's alliance (its info, a member, a rank, an invite request), created by the
	// AllianceController when the alliance service announces an instance. Its data lives in the context
	// tree at instances.alliance.<id>; property messages land there first and are then handed to
	// OnAlliancePropertySet. Kinds without a type of their own are created as this class.
	public class AllianceObjectController : ObjectController
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AllianceObjectController));

		private AllianceController mController;

		public AllianceController Controller
		{
			get { return mController; }
		}

		// the alliance the object belongs to; the controller disposes the objects of an alliance it leaves
		public string AllianceId { get; set; }

		public virtual void Init(AllianceController controller, string context)
		{
			mController = controller;
			SetContext(context);
		}

		// a property of this instance has been written into its context. The plain objects hold nothing
		// besides their context; the typed ones follow the properties they depend on.
		public virtual void OnAlliancePropertySet(string name, object value)
		{
			log.Debug(ControllerTypeName, " ", Id, ": ", name, " = ", value);
		}

		public override void Dispose()
		{
			base.Dispose();
			mController = null;
		}

		// property values arrive as int ("i", "b") or string ("s", "s64")
		protected static int ToInt(object value)
		{
			if (value is int)
			{
				return (int)value;
			}
			int result;
			if (value != null && int.TryParse(value.ToString(), out result))
			{
				return result;
			}
			return 0;
		}

		protected static long ToLong(object value)
		{
			if (value is int)
			{
				return (int)value;
			}
			long result;
			if (value != null && long.TryParse(value.ToString(), out result))
			{
				return result;
			}
			return 0L;
		}
	}
}
