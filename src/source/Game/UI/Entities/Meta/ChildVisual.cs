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
	public class ChildVisual : Visual
	{
		public ChildVisual()
		{
		}
	}
}
