using System;
using UnityEngine;

namespace Game.Controllers.Interfaces
{
	// An object that sits on the base grid: cell position, size in cells and rotation (0 or 1,
	// which also picks the rotated descriptor).
	public interface IGridPositionableController : IObjectController
	{
		event Action<Vector2> OnPositionUpdated;

		Vector2 GridPos { get; set; }
		Vector2 GridSize { get; set; }
		int GridRot { get; set; }
	}
}
