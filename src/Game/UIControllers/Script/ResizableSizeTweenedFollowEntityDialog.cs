/*
 * Whenever the base class resizes its positioned widget, sets the width and height tweens' from
 * and to values to the new size plus fixed offsets, never below each widget's minimum. Example:
 * width 100, offsets -10 and 20, and minWidth 50 give from 90 and to 120.
 */
using UnityEngine;
using Lib.Core.Math;
using Lib.Engine.Entity;
using Game.Utils;

namespace Game.UIControllers.Script{
    public class ResizableSizeTweenedFollowEntityDialog : FollowEntityDialog
    {
		[SerializeField]
		TweenWidth WidthTweener;

		[SerializeField]
		int FromWidthOffset;

		[SerializeField]
		int ToWidthOffset;

		[SerializeField]
		TweenHeight HeightTweener;

		[SerializeField]
		int FromHeightOffset;

		[SerializeField]
		int ToHeightOffset;

		protected override void OnSizeChanged(int height, int width)
		{
			base.OnSizeChanged(height, width);

			if (WidthTweener != null)
			{
				UIWidget widget = WidthTweener.cachedWidget;
				WidthTweener.from = Mathf.Max(width + FromWidthOffset, widget.minWidth);
				WidthTweener.to = Mathf.Max(width + ToWidthOffset, widget.minWidth);
			}

			if (HeightTweener != null)
			{
				UIWidget widget = HeightTweener.cachedWidget;
				HeightTweener.from = Mathf.Max(height + FromHeightOffset, widget.minHeight);
				HeightTweener.to = Mathf.Max(height + ToHeightOffset, widget.minHeight);
			}
		}
    }
}
