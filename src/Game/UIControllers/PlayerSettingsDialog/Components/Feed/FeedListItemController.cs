/*
 * Dialog controller exposing a read-only timestamp kept in a protected field that subclasses can
 * set.
 */
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed
{
	public class FeedListItemController : DialogController
	{
		protected float mTimeStamp;
	
		public float TimeStamp
		{
			get { return mTimeStamp; }
		}
	}
}
