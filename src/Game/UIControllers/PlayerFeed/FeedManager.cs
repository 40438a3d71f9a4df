using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.UIControllers.PlayerFeed
{
	/// <summary>
	/// Holds a feed (the player's, or an alliance's): its entries newest first, and the kinds the
	/// player filtered it to. The PlayerFeedController that shows it listens to the events.
	/// </summary>
	public class FeedManager
	{
		private List<FeedItemPackage> mPackages = new List<FeedItemPackage>();
		private List<string> mFilters = new List<string>();
		private int mNextId;

		/// <summary>The entries to show changed: here they are, filtered and newest first.</summary>
		public event Action<List<FeedItemPackage>> OnListChanged;

		/// <summary>An entry arrived: the shown list should be rebuilt.</summary>
		public event Action OnUpdateRequired;

		/// <summary>The view of the feed goes away.</summary>
		public event Action OnDestroyed;

		public void AddFeedData(string feedType, string message, long timeStamp, Call onClick, string contextString = "")
		{
			mNextId++;
			string id = StringUtil.EmptyStringBuilder.Append(feedType).Append('.').Append(mNextId).ToString();
			FeedItemPackage package = new FeedItemPackage(id, feedType, message, timeStamp, onClick, contextString ?? string.Empty);

			int index = 0;
			while (index < mPackages.Count && mPackages[index].TimeStamp >= timeStamp)
			{
				index++;
			}
			mPackages.Insert(index, package);

			if (OnUpdateRequired != null && PassesFilters(package))
			{
				OnUpdateRequired();
			}
		}

		public void AddFilter(string feedType)
		{
			if (!mFilters.Contains(feedType))
			{
				mFilters.Add(feedType);
			}
			DisplayFilteredPackages();
		}

		public void ClearFilters()
		{
			mFilters.Clear();
			DisplayFilteredPackages();
		}

		public bool FilterIsSet()
		{
			return mFilters.Count > 0;
		}

		public void DisplayFilteredPackages()
		{
			if (OnListChanged == null)
			{
				return;
			}

			List<FeedItemPackage> filtered = new List<FeedItemPackage>();
			for (int i = 0; i < mPackages.Count; i++)
			{
				if (PassesFilters(mPackages[i]))
				{
					filtered.Add(mPackages[i]);
				}
			}
			OnListChanged(filtered);
		}

		public void ClearFeed()
		{
			mPackages.Clear();
			mFilters.Clear();
			DisplayFilteredPackages();
		}

		/// <summary>The view closes: tell it, then forget its listeners.</summary>
		public void DetachController()
		{
			if (OnDestroyed != null)
			{
				OnDestroyed();
			}
			OnListChanged = null;
			OnUpdateRequired = null;
			OnDestroyed = null;
			mFilters.Clear();
		}

		private bool PassesFilters(FeedItemPackage package)
		{
			return mFilters.Count == 0 || mFilters.Contains(package.FeedType);
		}
	}
}
