/*
 * Drives a timed production job whose output grows with progress, publishing the produced amount
 * and mirroring it into a refund record. Init must run before updates: it stores the capacity, the
 * produced resource key and that resource's base refund value, and picks the refund context. Each
 * UpdateProgress then scales progress by capacity and pushes the integer total into that context
 * only when the total changes.
 */
namespace Game.Event
{
    using System;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;

    public class ProductionProcess : ProgressProcess
    {
        private float mCapacity;
        private string mProduces;
        /// <summary>
        /// Starts at -1 so the first update normally writes the refund value; later updates skip
        /// the write while the integer total stays the same.
        /// </summary>
        private int mCurrentValue = -1;
        private int mOriginalValue;
        private Context mTargetRefundContext;
        
        public ProductionProcess()
        {
        }

        public override void Dispose()
        {
            this.mTargetRefundContext = null;
            base.Dispose();
        }

        private Context GenerateCalculatedRefundContext(Context context, Context
         moduleContext, string produces, string moduleContextPath)
        {
            // Fetches the prodRefund record, zeroes the produced resource in it, and sets
            // _inherits to ">/" plus the module path plus ".type.refund".
            Context local1 = moduleContext.Get("prodRefund");
            local1[produces] = 0;
            local1["_inherits"] = StringUtil.EmptyStringBuilder.Append(">/").Append
             (moduleContextPath).Append(".type.refund").ToString();
            return local1;
        }

        public void Init(Lib.Core.Process.Call onComplete, float duration, float
         completed, Context context, float capacity, Context moduleContext, string
         moduleContextPath)
        {
            this.mCapacity = capacity;
            // Without a module context or a type.produces entry, no refund target is set and
            // updates only publish the amount.
            if ((moduleContext != null) && moduleContext.TryGetValue
             ("type.produces", out this.mProduces))
            {
                Context local2 = moduleContext.Exists("prodRefund") as Context;
                if (local2 == null)
                {
                    local2 = this.GenerateCalculatedRefundContext(context, moduleContext,
                     this.mProduces, moduleContextPath);
                }
                // The module's own type.refund value for the resource becomes the base that the
                // produced amount is added to.
                moduleContext.Get("type.refund").TryGetValue(this.mProduces, out
                 this.mOriginalValue);
                this.mTargetRefundContext = local2;
            }
            base.Init(onComplete, duration, completed, context);
        }
        
        public override void UpdateProgress()
        {
            base.UpdateProgress();
            float local1 = this.Progress * this.mCapacity;
            this.mContext["amount"] = local1;
            // Example: capacity 50 at progress 0.5 gives amount 25.0, and with a base refund of 10
            // the target becomes 35. The cast truncates, so the refund moves in whole units.
            int local2 = ((int) local1) + this.mOriginalValue;
            if (((this.mTargetRefundContext != null) && (this.mCurrentValue != local2)))
            {
                this.mCurrentValue = local2;
                this.mTargetRefundContext[this.mProduces] = local2;
            }
        }
    }
}
