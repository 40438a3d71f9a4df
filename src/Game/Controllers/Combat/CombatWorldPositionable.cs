using System;
using Game.Controllers.Interfaces;
using UnityEngine;

namespace Game.Controllers.Combat
{
	// A battle object that moves freely in server coordinates (a ship). Each battle state gives where the
	// object will be at the state's end time; between states the position and rotation are interpolated
	// by the battle's client time, which runs behind the server time by the client lag.
	public class CombatWorldPositionable : CombatObjectController, IWorldPositionableController
	{
		// position in server coordinates
		public event Action<Vector2> OnPositionUpdated;
		// facing in degrees, server space
		public event Action<float> OnDirectionUpdated;
		// facing as a unit vector, server space
		public event Action<Vector2> OnRotationUpdated;

		private Vector2 mPos;
		private Vector2 mStartPos;
		private Vector2 mTargetPos;
		private float mRot;
		private float mStartRot;
		private float mTargetRot;
		private uint mStartTime;
		private uint mTargetTime;
		private uint mCurrTime;
		private Vector2 mMovementVector;

		public Vector2 Position
		{
			get { return mPos; }
		}

		// current rotation in radians, server space
		public float CurrRot
		{
			get { return mRot; }
		}

		// current rotation in degrees, 0 <= x < 360
		public float Direction
		{
			get { return ToDegrees(mRot); }
		}

		public Vector2 Rotation
		{
			get { return new Vector2(Mathf.Cos(mRot), Mathf.Sin(mRot)); }
		}

		// the way the object is travelling between the last two states (server units); zero when it stands still
		public Vector2 MovementVector
		{
			get { return mMovementVector; }
		}

		protected void InitPosition(float x, float y, float rotation)
		{
			mPos = mStartPos = mTargetPos = new Vector2(x, y);
			mRot = mStartRot = mTargetRot = rotation;
			mMovementVector = Vector2.zero;
			mStartTime = mTargetTime = mCurrTime;
		}

		// the object will be at (x, y) facing rotation (radians) at targetTime (battle milliseconds)
		protected void SetInterpolationTarget(float x, float y, float rotation, uint targetTime)
		{
			mStartPos = mPos;
			mStartRot = mRot;
			mStartTime = mCurrTime;
			mTargetPos = new Vector2(x, y);
			// turn the short way round
			mTargetRot = mRot + (float)Math.IEEERemainder(rotation - mRot, 2.0 * Math.PI);
			mTargetTime = targetTime;
			mMovementVector = mTargetPos - mStartPos;
		}

		protected bool IsTurning
		{
			get { return Mathf.Abs(mTargetRot - mStartRot) > 0.01f; }
		}

		public virtual void Update(uint currTime, uint dt)
		{
			mCurrTime = currTime;

			float t = 1f;
			if (mTargetTime > currTime && mTargetTime > mStartTime)
			{
				t = Mathf.Clamp01((float)(currTime - Math.Min(currTime, mStartTime)) / (float)(mTargetTime - mStartTime));
			}
			SetCurrent(Vector2.Lerp(mStartPos, mTargetPos, t), Mathf.Lerp(mStartRot, mTargetRot, t));
		}

		// jumps to where the last state put the object (a replay restarting or skipping)
		public void SnapToInterpolationTarget()
		{
			mStartPos = mTargetPos;
			mStartRot = mTargetRot;
			mStartTime = mTargetTime;
			mMovementVector = Vector2.zero;
			SetCurrent(mTargetPos, mTargetRot);
		}

		private void SetCurrent(Vector2 pos, float rot)
		{
			if (pos != mPos)
			{
				mPos = pos;
				if (OnPositionUpdated != null)
				{
					OnPositionUpdated(mPos);
				}
			}
			if (rot != mRot)
			{
				mRot = rot;
				if (OnDirectionUpdated != null)
				{
					OnDirectionUpdated(Direction);
				}
				if (OnRotationUpdated != null)
				{
					OnRotationUpdated(Rotation);
				}
			}
		}

		private static float ToDegrees(float radians)
		{
			float degrees = (radians * Mathf.Rad2Deg) % 360f;
			return degrees < 0f ? degrees + 360f : degrees;
		}

		public override void Dispose()
		{
			OnPositionUpdated = null;
			OnDirectionUpdated = null;
			OnRotationUpdated = null;
			base.Dispose();
		}
	}
}
