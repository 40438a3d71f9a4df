/*
 * Pairs a target fleet with an escort fleet, holding a state code and an index drawn from
 * FleetManager at construction. UpdateFleetEscortStates writes the index, the state, a role flag
 * (1 for the target, 0 for the escort) and the other fleet's context path into each side's meta
 * fleet. Sides with no meta fleet are skipped. RemoveEscort zeroes both sides.
 */
using Game.Entity.Meta;

using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Game.Controllers.Fleet
{
	public class EscortGroup
	{
		/// <summary>
		/// Codes that are stored in State and forwarded unchanged to the meta fleets' escort
		/// context.
		/// </summary>
		public static int ESCORT_NONE = 0;
		public static int ESCORT_PENDING = 1;
		public static int ESCORT_INVALID = 2;
		public static int ESCORT_LOCKED = 3;
		
		public ProxyFleet TargetFleet
		{
			get
			{
				return mTargetFleet;
			}
		}

		public ProxyFleet EscortFleet
		{
			get
			{
				return mEscortFleet;
			}
		}

		public int EscortIndex
		{
			get
			{
				return mEscortIndex;
			}
		}

		public int State
		{
			get
			{
				return mState;
			}
			set
			{
				mState = value;
			}
		}

		public EscortGroup(ProxyFleet target, ProxyFleet escort ,int state)
		{
			mTargetFleet = target;
			mEscortFleet = escort;
			State = state;
			// Each group gets a fresh index, and the same index is written to both fleets.
			mEscortIndex = Singleton<Managers.FleetManager>.Inst.CalculateNewEscortIndex();
		}
		
		public void UpdateFleetEscortStates()
		{
			if(mTargetFleet.MetaFleet != null)
			{
				mTargetFleet.MetaFleet.SetFleetEscortContext(mEscortIndex, mState, 1, mEscortFleet.FullContextStr);
			}
			if(mEscortFleet.MetaFleet != null)
			{
				mEscortFleet.MetaFleet.SetFleetEscortContext(mEscortIndex, mState, 0, mTargetFleet.FullContextStr);
			}
		}
		
		public void RemoveEscort()
		{
			if(mTargetFleet.MetaFleet != null)
			{
				// Zero index, state and role plus an empty path reset the escort context on both
				// sides.
				mTargetFleet.MetaFleet.SetFleetEscortContext(0, 0, 0, string.Empty);
			}
			if(mEscortFleet.MetaFleet != null)
			{
				mEscortFleet.MetaFleet.SetFleetEscortContext(0, 0, 0, string.Empty);
			}
		}
		
		private ProxyFleet mTargetFleet;
		private ProxyFleet mEscortFleet;
		private int mEscortIndex;
		private int mState;
	}
}
