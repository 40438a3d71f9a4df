using System;

namespace Game.UIControllers.CustomerSupport.Data
{
	/// <summary>
	/// A category the player files a support request under, as set on the support dialogs in the
	/// inspector: the text shown (a localisation reference) and the code the support API expects.
	/// </summary>
	[Serializable]
	public class CSSupportCategory
	{
		public string DisplayName = string.Empty;
		public string SupportCode = string.Empty;
	}
}
