namespace Game.Comms.Combat
{
	/// <summary>The sending side of a live battle connection.</summary>
	public interface IClientBattleComms : IBattleComms
	{
	}
}
