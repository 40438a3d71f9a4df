using UnityEngine;
using Lib.AccessorTypes;
using Game.Logic;
using Lib.Services;
using Lib.AccessorContainers;
using Lib.Engine.GameData;
using Game.Logic.Events;
using Game.Logic.Forms;
using Game.Logic.Procedures;
using Proto;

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
