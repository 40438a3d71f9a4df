using System;
using Game.Controllers.Interfaces;
using UnityEngine;

namespace Game.Controllers.Base
{
	// A base object that sits on the base grid (modules, bonus nodes). Its cell comes from the server's
	// move message "p <id> <x> <y> [rot]" and from the player's moves; its size in cells from the type's
	// gridSize for its rotation. The two flags record a pick-up in progress (see Module): whether the
	// object still has the rotation it had when picked up, and whether it is being put back.
	public class BaseGridPositionableController : BaseObjectController, IGridPositionableController
	{
		private Vector2 mGridPos = Vector2.zero;
		private Vector2 mGridSize = Vector2.zero;
		private int mGridRot;

		public event Action<Vector2> OnPositionUpdated;

		public bool IsInOriginalOrientation { get; set; }
		public bool IsRevertingLocation { get; set; }

		public BaseGridPositionableController()
		{
			IsInOriginalOrientation = true;
		}

		public Vector2 GridPos
		{
			get { return mGridPos; }
			set
			{
				mGridPos = value;
				if (OnPositionUpdated != null)
				{
					OnPositionUpdated(mGridPos);
				}
			}
		}

		public Vector2 GridSize
		{
			get { return mGridSize; }
			set { mGridSize = value; }
		}

		public int GridRot
		{
			get { return mGridRot; }
			set { mGridRot = value; }
		}

		public override bool Dispatch(string[] tokens)
		{
			// A "p" message needs id, x and y; shorter messages fall through to the base
			// dispatcher.
			if (tokens[0] == "p" && tokens.Length > 3)
			{
				int rot;
				// The rotation token is optional. If it is missing or not a number, the current
				// rotation is kept. Rotation is set before GridPos so OnPositionUpdated handlers
				// see the new rotation.
				if (tokens.Length > 4 && int.TryParse(tokens[4], out rot))
				{
					GridRot = rot;
				}
				// Invariant culture makes "1.5" parse the same under comma-decimal locales.
				GridPos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
				return true;
			}
			return base.Dispatch(tokens);
		}

		public override void Dispose()
		{
			// Drops the subscribers so they are not called or kept alive after disposal.
			OnPositionUpdated = null;
			base.Dispose();
		}
	}
}
