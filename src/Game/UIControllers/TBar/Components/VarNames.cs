namespace Game.UIControllers.TBar.Components
{
	/// <summary>
	/// Names of the context values of items (weapon/component object contexts) that the T-bar reads.
	/// </summary>
	public static class VarNames
	{
		// The slot types an item may be equipped in ("AM", "HI", "SP", ...).
		public const string X_EQUIP_SLOT_RESTRICTION = "equipSlotRestriction";
	}
}
