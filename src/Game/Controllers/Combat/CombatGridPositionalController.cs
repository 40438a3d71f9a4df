/*
 * Holds a combat object's grid position, size and rotation and raises an event from each setter so
 * views can follow them.
 */
using Game.Controllers.Interfaces;
using game.combat.comms;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatGridPositionalController : CombatObjectController, IGridPositionableController
	{
		public event Action<Vector2> OnPositionUpdated;
		public event Action<Vector2> OnGridSizeUpdated;
		public event Action<int> OnRotationUpdated;
		public int GridRot {
			get {
				return mGridRot;
			}
			// Rotation notifies only on a change, while GridSize and GridPos notify on every
			// assignment, even of an equal value.
			set {
				if (mGridRot == value) {
					return;
				}
				mGridRot = value;
				if(OnRotationUpdated != null) {
					OnRotationUpdated(mGridRot);
				}
			}
		}
		public Vector2 GridSize {
			get {
				return mGridSize;
			}
			set {
				mGridSize = value;
				if(OnGridSizeUpdated != null) {
					OnGridSizeUpdated(mGridSize);
				}
			}
		}
		public Vector2 GridPos {
			get {
				return mGridPos;
			}
			set {
				mGridPos = value;
				if (OnPositionUpdated != null) {
					OnPositionUpdated(mGridPos);
				}
			}
		}
		private int mGridRot = 0;
		private Vector2 mGridSize = Vector2.zero;
		private Vector2 mGridPos = Vector2.zero;
		public CombatGridPositionalController() : base() {

		}
	}
}
