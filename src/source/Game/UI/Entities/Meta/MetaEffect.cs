using Lib.Core.Config;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Transform;
using UnityEngine;
using Game.States;
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Client;
using Lib.Core.Math;
using Lib.Core.Lifetime;
using Lib.Engine.Animation.Frame;
using Lib.Engine.State.Commands;
using Lib.Engine.Connections;
using Lib.Engine.Control.Commands;
using Lib.Engine.State;
using Lib.Engine.Event;
using Lib.Engine.View;
using Game.UI.Widgets.Meta;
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
