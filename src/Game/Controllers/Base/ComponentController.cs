/*
 * Records whether a part object is a shield and where it is equipped. Init sets the shield flag
 * when the type context is tagged Component and its type id starts with SHI_. OnEquippedTo writes
 * context references, prefixed with >/, to the owning module or ship and to the slot.
 */
using Game.Comms;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;

namespace Game.Controllers.Base
{
    public class ComponentController : BaseObjectController, Interfaces.IComponentController
    {
        private bool mIsShield = false;
        private bool mIsComponent = false;
        private bool mIsEquipment = false;

        public ComponentController()
            : base()
        {
        }

        public virtual bool DoIdleAnimation { get { return true; } }

        public virtual bool IsShield { get { return mIsShield; } }

        public virtual bool IsComponent { get { return mIsComponent; } }

        public virtual bool IsEquipment { get { return mIsEquipment; } }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // Deal with Shields
            Context type = CurrentContext.Get("type");
            string tag;
            // Both values must be present and match; a missing tag or type leaves mIsShield false.
            if (type.TryGetValue("tag", out tag) && tag == "Component")
            {
                string typeVal;
                if (type.TryGetValue("type", out typeVal) && typeVal.StartsWith("SHI_"))
                {
                    mIsShield = true;
                }
            }
        }

        public virtual void OnEquippedTo(Interfaces.IComponentController obj, string slotId)
        {
            // Any owner that isn't a ModuleController is recorded as a ship.
            if (obj is ModuleController)
            {
                CurrentContext["module"] = ">/" + obj.FullContextStr;
            }
            else
            {
                CurrentContext["ship"] = ">/" + obj.FullContextStr;
            }

            // The first two characters of the slot id give its slot type, so a slot id "WE03"
            // yields "WE". Substring throws if the id is shorter than two characters.
            string slotType = slotId.Substring(0, 2);
            CurrentContext["slotId"] = slotType;
            CurrentContext["fullSlotId"] = slotId;

            // slotType is only defaulted when absent, so a value set earlier is kept.
            if (CurrentContext.Exists("slotType") == null)
            {
                CurrentContext["slotType"] = ">/objects." + slotType;
            }
        }
    }
}
