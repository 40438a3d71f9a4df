// Stand-in for Unity's Behaviour (UnityEngine): a component that can be enabled and disabled.
namespace UnityEngine
{
	public class Behaviour : Component
	{
		private bool mEnabled = true;

		public bool enabled
		{
			get { return mEnabled; }
			set
			{
				if (mEnabled == value)
				{
					return;
				}
				mEnabled = value;
				Lifecycle.EnabledChanged(this);
			}
		}

		internal bool EnabledRaw
		{
			get { return mEnabled; }
			set { mEnabled = value; }
		}

		public bool isActiveAndEnabled
		{
			get { return mEnabled && mGameObject != null && mGameObject.activeInHierarchy; }
		}
	}
}
