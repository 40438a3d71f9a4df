/*
 * Sets up a module being edited and signals once when its type data has arrived. Init resets the
 * type and zeroes counters. It gives each tracked stat _var, _neg and _delta fields at 0 with
 * _default at 1, and resets every resource cost entry. Setting the _inherits base property makes
 * IsTypeReady true, which fires OnTypeReady only the first time. Cancel asks base comms to cancel
 * by this object's Id.
 */
#region

using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;


#endregion

namespace Game.Controllers.Base
{
    public class EditModuleController : ModuleController
    {
        /// <summary>
        /// Starts false and, once true, is never set back.
        /// </summary>
        private bool mIsTypeReady;

        public EditModuleController()
            : base()
        {
        }

        /// <summary>
        /// Raised at most once. Handlers added after IsTypeReady is true get no call, so
        /// subscribers should check IsTypeReady first.
        /// </summary>
        public event System.Action OnTypeReady;

        public bool IsTypeReady
        {
            get
            {
                return mIsTypeReady;
            }
            set
            {
                // We can only set this once to ensure inherits model has arrived
                // Inherits model isn't always set when this controller is created
                bool valAsBool = true;
                DebugUtils.Assert(value == valAsBool);
                // Repeated sets return here, so handlers run only for the first one.
                if (mIsTypeReady)
                {
                    return;
                }
                mIsTypeReady = value;

                if (OnTypeReady != null)
                {
                    OnTypeReady();
                }
            }
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            Context ctx = CurrentContext;
            ctx.ClearData("type");
            ctx["resCost"] = 1;
            ctx["cb"] = 0;
            ctx["ca"] = 0;
            ctx["cai"] = 0;
            ctx["cpr"] = 0;
            ctx["changed"] = 0;

            // Each stat gets the same four fields, with only _default starting at 1.
            CurrentContext["dps_var"] = 0;
            CurrentContext["dps_neg"] = 0;
            CurrentContext["dps_delta"] = 0;
            CurrentContext["dps_default"] = 1;

            CurrentContext["shield_health_var"] = 0;
            CurrentContext["shield_health_neg"] = 0;
            CurrentContext["shield_health_delta"] = 0;
            CurrentContext["shield_health_default"] = 1;

            CurrentContext["totalHealth_var"] = 0;
            CurrentContext["totalHealth_neg"] = 0;
            CurrentContext["totalHealth_delta"] = 0;
            CurrentContext["totalHealth_default"] = 1;
            
            CurrentContext["maxFleetMass_var"] = 0;
            CurrentContext["maxFleetMass_neg"] = 0;
            CurrentContext["maxFleetMass_delta"] = 0;
            CurrentContext["maxFleetMass_default"] = 1;

            CurrentContext["shieldslots"] = 0;
            CurrentContext["weapslots"] = 0;

            StringBuilder resNameBuilder = StringUtil.EmptyStringBuilder;
            Context costCtx = ctx.Get("cost");
            // Same reset as hull editing: each resource gets cost 0 and a path under
            // >/instances.base.
            foreach (string resType in BaseController.RESOURCE_TYPES_ALL)
            {
                resNameBuilder.Length = 0;
                Context val = costCtx.Get(resType);
                val["cost"] = 0;
                val["resource"] = resNameBuilder.Append(">/instances.base.").Append(resType).ToString();
            }
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            // Arrival of _inherits is the signal that type data is present.
            if (name == "_inherits")
            {
                IsTypeReady = true;
            }
        }

        public void Cancel()
        {
            // Needs RootView and its BaseComms to exist; unlike the coin cancel, nothing is
            // checked first.
            Singleton<global::Game.Entity.RootView>.Inst.BaseComms.Cancel(Id);
        }
    }
}
