using Lib.Core.Process;

namespace Game.UIControllers.PlayerFeed
{
	/// <summary>
	/// One entry of a player or alliance feed: what happened, when (UTC milliseconds), its kind
	/// (which picks its icon and is what the feed filters on) and what a click on it opens.
	/// </summary>
	public class FeedItemPackage
	{
		private readonly string mId;
		private readonly string mFeedType;
		private readonly string mMessage;
		private readonly long mTimeStamp;
		private readonly Call mOnClick;
		private readonly string mContextString;

		public FeedItemPackage(string id, string feedType, string message, long timeStamp, Call onClick, string contextString)
		{
			mId = id;
			mFeedType = feedType;
			mMessage = message;
			mTimeStamp = timeStamp;
			mOnClick = onClick;
			mContextString = contextString;
		}

		public string Id { get { return mId; } }
		public string FeedType { get { return mFeedType; } }
		public string Message { get { return mMessage; } }
		public long TimeStamp { get { return mTimeStamp; } }

		/// <summary>Extra data for the item's display, e.g. the other player's id for a battle report's avatar.</summary>
		public string ContextString { get { return mContextString; } }

		public void OnItemClick()
		{
			if (mOnClick != null)
			{
				mOnClick.Process();
			}
		}
	}
}
