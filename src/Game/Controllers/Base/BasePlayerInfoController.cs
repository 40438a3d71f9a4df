/*
 * Reads the player's name, level and experience from its base context and, after each property
 * write, raises a typed event for the property that changed. Each event value comes from the
 * getters reading the context, not from the value passed in, so listeners and getters agree. A
 * change to either xp or nextLevelXp reports the recomputed experience still needed.
 */
using System;

namespace Game.Controllers.Base
{
	// The player's own data in the base (instances.base.PlayerInfo): name, level and experience.
	// Names travel with '_' for spaces; PlayerNameForDisplay gives them back with spaces.
	public class BasePlayerInfoController : BaseObjectController
	{
		public const string PROP_NAME = "name";
		public const string PROP_LEVEL = "level";
		public const string PROP_XP = "xp";
		public const string PROP_NEXT_LEVEL_XP = "nextLevelXp";

		public event Action<string> OnNameChanged;
		public event Action<int> OnLevelChanged;
		public event Action<float> OnXPtoNextLevelUpdated;

		public string PlayerName
		{
			get
			{
				string name;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROP_NAME, out name))
				{
					return name;
				}
				return string.Empty;
			}
		}

		public string PlayerNameForDisplay
		{
			get { return PlayerName.Replace('_', ' '); }
		}

		public int PlayerLevel
		{
			get
			{
				int level;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROP_LEVEL, out level))
				{
					return level;
				}
				return 0;
			}
		}

		// experience still needed to reach the next level
		public float XPtoNextLevel
		{
			get
			{
				float xp, next;
				if (CurrentContext == null || !CurrentContext.TryGetValue(PROP_NEXT_LEVEL_XP, out next))
				{
					return 0f;
				}
				CurrentContext.TryGetValue(PROP_XP, out xp);
				// With nextLevelXp 500 and xp 320 this gives 180; xp past the threshold gives 0
				// rather than a negative number.
				return Math.Max(0f, next - xp);
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			// The generic OnBaseProperty listeners run before the typed events below.
			base.OnBasePropertySet(name, value);

			switch (name)
			{
				case PROP_NAME:
					if (OnNameChanged != null)
					{
						// Listeners get the display form, with '_' turned back into spaces.
						OnNameChanged(PlayerNameForDisplay);
					}
					break;

				case PROP_LEVEL:
					if (OnLevelChanged != null)
					{
						OnLevelChanged(PlayerLevel);
					}
					break;

				case PROP_XP:
				case PROP_NEXT_LEVEL_XP:
					if (OnXPtoNextLevelUpdated != null)
					{
						OnXPtoNextLevelUpdated(XPtoNextLevel);
					}
					break;
			}
		}

		public override void Dispose()
		{
			// Only this class's events are dropped here; the base clears OnBaseProperty itself.
			OnNameChanged = null;
			OnLevelChanged = null;
			OnXPtoNextLevelUpdated = null;
			base.Dispose();
		}
	}
}
