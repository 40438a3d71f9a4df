/*
 * Places a pointing arrow dialog beside a followed target. SetArrowDir rotates the arrow and
 * stores the direction. The overridden GetAttachPositionFromWidget uses that stored direction to
 * choose which edge midpoint of the target widget to sit on. SetArrowMode swaps the arrow sprite
 * by mode name, using the inspector table. Setting the direction before following a widget keeps
 * the rotation and the attach edge consistent.
 */
using Game.UIControllers.Script;
using System;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;
using Game.Utils;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.Script
{
	public class ArrowDialogController : FollowEntityDialog
    {
		public enum ArrowDir
		{
			Left,
			Right,
			Up,
			Down,
		}

		private static Logger log = Log.GetLoggerForClass(typeof(ArrowDialogController));

		[SerializeField]
		string DefaultSprite = string.Empty;
		[SerializeField]
		UISprite ArrowSprite;
		[SerializeField]
		ArrowSpriteModes[] Modes;

		[Serializable]
		class ArrowSpriteModes : TaldevexObject
		{
			public string Mode;
			public string Sprite;
		}
		
		/// <summary>
		/// Starts as Left, so an arrow whose direction is never set attaches to the target's right
		/// edge.
		/// </summary>
		ArrowDir mArrowDir = ArrowDir.Left;

		public void SetDefaultMode()
		{
			if (ArrowSprite != null && !String.IsNullOrEmpty(DefaultSprite))
			{
				ArrowSprite.spriteName = DefaultSprite;
			}
		}

		public void SetArrowMode(string mode)
		{
			if (string.IsNullOrEmpty(mode))
			{
				SetDefaultMode();
				return;
			}

			// With no sprite or no table, the current sprite is left unchanged. An unmatched mode
			// does the same, and the first matching entry wins.
			if (ArrowSprite == null || Modes == null || Modes.Length <= 0 || String.IsNullOrEmpty(mode))
			{
				return;
			}

			foreach (ArrowSpriteModes arrowModeSprite in Modes)
			{
				if (arrowModeSprite.Mode == mode)
				{
					ArrowSprite.spriteName = arrowModeSprite.Sprite;
					break;
				}
			}
		}
		
		public void SetArrowDir(ArrowDir dir)
		{
			mArrowDir = dir;
			// Down uses no rotation, and the other directions turn from that: Left by -90 degrees,
			// Right by 90, Up by 180.
			switch(dir)
			{
			case ArrowDir.Left:
				transform.localRotation = Quaternion.Euler(0, 0, -90);
				break;

			case ArrowDir.Right:
				transform.localRotation = Quaternion.Euler(0, 0, 90);
				break;

			case ArrowDir.Up:
				transform.localRotation = Quaternion.Euler(0, 0, 180);
				break;

			case ArrowDir.Down:
				transform.localRotation = Quaternion.identity;
				break;

			default:
				log.Error("SetArrowDir: Unknown arrow direction: ", dir);
				break;
			}
		}
		
		protected override Vector3 GetAttachPositionFromWidget(UIWidget target)
		{
			Vector3[] corners = target.worldCorners;
			//worldCorners Apparently works in the order bottom left, topleft, topright, bottom right

			switch(mArrowDir)
			{
			// An arrow pointing left sits at the midpoint of the target's right edge. Each case
			// uses the edge the arrow points into, halfway along it.
			case ArrowDir.Left:
				return new Vector3(corners[2].x, corners[0].y + (corners[1].y - corners[0].y) * 0.5f, 0.0f);

			case ArrowDir.Right:
				return new Vector3(corners[0].x, corners[0].y + (corners[1].y - corners[0].y) * 0.5f, 0.0f);

			case ArrowDir.Up:
				return new Vector3(corners[0].x + (corners[3].x - corners[0].x) * 0.5f, corners[0].y, 0.0f);

			case ArrowDir.Down:
				return new Vector3(corners[0].x + (corners[3].x - corners[0].x) * 0.5f, corners[1].y, 0.0f);

			default:
				log.Error("GetAttachPositionFromWidget: Unknown arrow direction: ", mArrowDir);
				return base.GetAttachPositionFromWidget(target);
			}
		}

	}
}
