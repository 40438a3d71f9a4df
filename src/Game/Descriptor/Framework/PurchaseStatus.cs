namespace Game.Descriptor.Framework
{
	// The state of a coin purchase as a BuyCoinsPlatformController reports it to the buy-coins dialog:
	// RESET (nothing under way, or it failed and may start again), PENDING (started, waiting for the
	// store and the framework), COMPLETED (paid and consumed), CANCELLED (the user or the store gave up).
	public enum PurchaseStatus
	{
		RESET,
		PENDING,
		COMPLETED,
		CANCELLED,
	}
}
