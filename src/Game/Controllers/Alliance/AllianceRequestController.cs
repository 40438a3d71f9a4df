/*
 * Alliance object controller that adds no behaviour of its own: both overrides only forward to the
 * base class.
 */
using UnityEngine;
using Lib.Engine.GameData;

namespace Game.Controllers.Alliance
{
    public class AllianceRequestController : AllianceObjectController
    {

        public override void Init(AllianceController controller, string context)
        {
            base.Init(controller, context);
        }

        public override void OnAlliancePropertySet(string name, object value)
        {
            base.OnAlliancePropertySet(name, value);
        }
    }
}
