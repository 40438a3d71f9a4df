/*
 * Prepares a ship context for hull editing. After base setup it clears mapSpeed and type, zeroes
 * several counters, and resets a cost entry for every resource type. It then marks the ship as a
 * hull.
 */
#region

using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

#endregion

namespace Game.Controllers.Base
{
    public class EditHullController : BaseShipController
    {
        public EditHullController()
            : base()
        {
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            Context ctx = CurrentContext;
            ctx.ClearData("mapSpeed");
            ctx.ClearData("type");
            ctx["resCost"] = 1;
            ctx["cb"] = 0;
            ctx["ca"] = 0;
            ctx["cai"] = 0;
            ctx["cpr"] = 0;
            StringBuilder resNameBuilder = StringUtil.EmptyStringBuilder;
            Context costCtx = ctx.Get("cost");
            foreach (string resType in BaseController.RESOURCE_TYPES_ALL)
            {
                // The shared builder is emptied each pass; otherwise paths would run together. A
                // resource type "x" gives ">/instances.base.x".
                resNameBuilder.Length = 0;
                Context val = costCtx.Get(resType);
                val["cost"] = 0;
                val["resource"] = resNameBuilder.Append(">/instances.base.").Append(resType).ToString();
            }
            SetAsHull();
        }
    }
}
