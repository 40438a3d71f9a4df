/*
 * A meta-view object for a one-shot effect that ignores input and asks its view to remove it once
 * it is in the view frustum and has no effects left.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Math;
using Lib.Engine.Event;
using Game.Entity.Meta;

namespace Game.Entity.Meta
{
	public class MetaEffect : MetaObject
	{
		private bool mRemoving;

		public MetaEffect()
		{
		}

        public override bool OnInputChanged(int action)
        {
            return false;
        }

		public override void Dispose()
		{
			base.Dispose();
		}

		public void RemoveFromView()
		{
			if (mView != null)
			{
				// The flag stops Render from requesting removal again on later frames.
				mRemoving = true;

				mView.OnMetaEffectDone(this);
			}
		}

		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);

			if (mInViewFrustum &&
				mEffects.Count == 0 &&
				!mRemoving)
			{
				RemoveFromView();
			}
		}

       protected override bool RequiresDepthLine()
       {
          return false;
       }

	}
}
