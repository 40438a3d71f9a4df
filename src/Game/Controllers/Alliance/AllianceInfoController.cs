using System;

namespace Game.Controllers.Alliance
{
	// The player's own alliance: name, tag, description, announcement and notices live in its context
	// (instances.alliance.info links to it). Its privacy decides which permission set of the ranks applies.
	public class AllianceInfoController : AllianceObjectController
	{
		public enum Privacy
		{
			PRIVATE = 0,
			PUBLIC = 1,
		}

		private const string PROPERTY_PUBLIC = "public";

		private Privacy mPrivacy = Privacy.PRIVATE;

		// the alliance turned public (true) or private (false)
		public event Action<bool> OnPublicChanged;

		public Privacy AlliancePrivacy
		{
			get { return mPrivacy; }
		}

		public override void OnAlliancePropertySet(string name, object value)
		{
			base.OnAlliancePropertySet(name, value);
			if (name == PROPERTY_PUBLIC)
			{
				Privacy privacy = ToInt(value) != 0 ? Privacy.PUBLIC : Privacy.PRIVATE;
				if (privacy != mPrivacy)
				{
					mPrivacy = privacy;
					if (OnPublicChanged != null)
					{
						OnPublicChanged(mPrivacy == Privacy.PUBLIC);
					}
				}
			}
		}

		public override void Dispose()
		{
			OnPublicChanged = null;
			base.Dispose();
		}
	}
}
