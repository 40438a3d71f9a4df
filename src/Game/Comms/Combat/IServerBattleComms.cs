namespace Game.Comms.Combat
{
	/// <summary>The receiving side of a live battle connection: the states the combat server streams.</summary>
	public interface IServerBattleComms : IBattleStateListener
	{
	}
}
