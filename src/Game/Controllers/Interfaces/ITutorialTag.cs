namespace Game.Controllers.Interfaces
{
	// An object that the tutorial scripts address by tag (its entity takes the tag as id).
	public interface ITutorialTag
	{
		string TutorialTag { get; }
	}
}
