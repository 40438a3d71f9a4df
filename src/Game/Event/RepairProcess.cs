/*
 * Raises a building's health from its value at Init up to full as the process progresses. Init
 * reads the health field and asserts that it exists. Each update writes the interpolated value
 * back into the building context, so the building shows partial repair while the timer runs.
 */
namespace Game.Event
{
    using global::Game.Entity;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using System;

    public class RepairProcess : ProgressWithCostProcess
    {
        private Context mBuildingContext;
        private float mInitialHealth;

        public RepairProcess()
            : base()
        {
        }

        public void Init(Lib.Core.Process.Call onComplete, float duration, float completed, Context context, Context buildingContext)
        {
            this.mBuildingContext = buildingContext;
            bool flag = this.mBuildingContext.TryGetValue("health", out this.mInitialHealth);
            DebugUtils.Assert(flag);
            base.Init(onComplete, duration, completed, context);
        }

        public override void UpdateProgress()
        {
            base.UpdateProgress();
            if (this.mBuildingContext != null)
            {
                // Example: initial health 0.2 at progress 0.5 gives 0.2 + 0.5 × 0.8 = 0.6, and
                // health reaches 1 at progress 1.
                float num = this.mInitialHealth + (base.Progress * (1f - this.mInitialHealth));
                this.mBuildingContext["health"] = num;
            }
        }
    }
}
