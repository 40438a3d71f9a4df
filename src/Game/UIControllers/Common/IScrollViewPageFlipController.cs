namespace Game.UIControllers.Common
{
	/// <summary>
	/// A paged list behind a ScrollViewPageFlipComponent: told when the player drags past the top
	/// or bottom of the list, it loads the next or previous page and says how the view should settle.
	/// </summary>
	public interface IScrollViewPageFlipController
	{
		ScrollViewFlipPageResponse OnFlipPage(bool forward);
		void OnFlipComplete();
	}
}
