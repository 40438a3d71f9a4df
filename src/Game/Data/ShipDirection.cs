namespace Game.Data
{
	// The way a turret faces on its ship, as the game state's tower data gives it ("direction").
	public enum ShipDirection
	{
		Forward = 0
	}
}
