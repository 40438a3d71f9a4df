/*
 * Extends progress tracking with the price of finishing at once. Each update asks RootView's
 * CalculateInstantCost for the cost of the remaining time and writes it under instCost only when
 * it differs from the last value.
 */
namespace Game.Event
{
    using global::Game.Entity;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;

    public class ProgressWithCostProcess : ProgressProcess
    {
        /// <summary>
        /// Starting at int.MinValue makes the first update write the cost.
        /// </summary>
        private int mPrevCost = int.MinValue;
        public static readonly string STR_INST_COST = "instCost";


        public ProgressWithCostProcess()
            : base()
        {
        }

        public override void UpdateProgress()
        {
            base.UpdateProgress();
            int cost = Lib.Core.Utils.Singleton<RootView>.Inst.CalculateInstantCost(base.Remaining);
            if (cost != this.mPrevCost)
            {
                this.mContext[STR_INST_COST] = cost;
                this.mPrevCost = cost;
            }
        }
    }
}
