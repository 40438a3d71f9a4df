/*
 * Holds the parts of one activity row that CurrentActivitiesFeed sets: label, context paths,
 * stretch, slide-out tween and a button.
 */
using Game.UIControllers.Common;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	public class CurrentActivityItem : MonoBehaviour
	{
		// -- Attributes --
		public SimpleButton mButton;

		public ContextLabelComponent mProcessNameLabel;
		public ContextPathComponent mContextPath;

		public UIStretch mStretch;

		public ContextPathComponent mIconContext;

		public TweenPosition mTween;
	}
}
