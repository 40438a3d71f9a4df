/*
 * A Visual subclass with only an empty constructor; it adds no behaviour of its own.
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
	public class ChildVisual : Lib.Engine.Entity.Visual
	{
		public ChildVisual()
		{
		}
	}
}
