using System;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Event
{
	// A progress process for bars made of a number of segments (a meta object's timer with "steps"):
	// it writes its context only when another segment fills, with the progress ("cur") rounded down to
	// whole segments and the number of full segments ("step") out of "steps".
	public class DiscreteProgressProcess : ProgressProcess
	{
		public static readonly String STR_STEP = "step";
		public static readonly String STR_STEPS = "steps";

		private int mSteps = 1;

		public void Init(Lib.Core.Process.Call onComplete, float duration, float completed, Context context, int steps)
		{
			mSteps = Mathf.Max(1, steps);
			context[STR_STEPS] = mSteps;
			SetStepInterval(duration);
			Init(onComplete, duration, completed, context);
		}

		public override void Reset(float duration, float completed, bool update)
		{
			SetStepInterval(duration);
			base.Reset(duration, completed, update);
		}

		// the remaining time is checked in units of one segment, so the context changes once per segment
		private void SetStepInterval(float duration)
		{
			InvInterval = duration > 0f ? mSteps / duration : 0f;
		}

		public override void UpdateProgress()
		{
			int step = Mathf.Clamp(Mathf.FloorToInt(Progress * mSteps), 0, mSteps);
			mContext[STR_CURRENT] = (float)step / mSteps;
			mContext[STR_STEP] = step;
			mContext[STR_REMAINING] = Remaining;
			mContext[STR_ELAPSED] = Elapsed;
		}
	}
}
