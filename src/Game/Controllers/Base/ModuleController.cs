/*
 * Models a placed base module on the client: the components equipped in its slots, a state manager
 * that tracks timed activities, an optional refund timer, and the events the UI listens to.
 * Dispatch routes per-instance messages by the first token and DispatchEvent routes event messages
 * by the third token; both hand unknown codes to the base class. Init must run before most
 * members, because it seeds the context fields, fetches the slot context and creates the state
 * manager, which ActivityName, CurrentProcess and the state methods use without a null check.
 * Equipping updates the slot list and the slot context, recomputes weapon boosters on every
 * weapon, and raises the equip events.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Controllers.Base.ModuleStates;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Event;
using Lib.Engine.GameData;

#endregion

namespace Game.Controllers.Base
{
    public class ModuleController : BaseGridPositionableController, IModuleController, IComponentController
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof (ModuleController));

        /// <summary>
        /// Equiped Components
        /// </summary>
        protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();

        /// <summary>
        /// Slot is container for all equipment
        /// </summary>
        protected Context mSlotContext;

        /// <summary>
        /// Context of the instance activity
        /// NOTE: Executed after construction of unit, repairing or upgrading
        /// </summary>
        protected ModuleStateManager mStateManager;

        /// <summary>
        /// Module type is mine field node
        /// </summary>
        protected bool mIsMineFieldNode = false;

        /// <summary>
        /// Keep track of refund process
        /// </summary>
        protected Process mRefundProcess = null;

        /// <summary>
        /// Keep track of the previous state to check for change.
        /// </summary>
        protected string mPreviousStateTag;

        /// <summary>
        /// Keep track if the repairs were interrupted (by an attack)
        /// </summary>
        public bool RepairWasCanceled;

        /// <summary>
        /// Starts true, matching the "powered" = 1 that Init seeds. It changes only when a
        /// "powered" property arrives.
        /// </summary>
        protected bool mIsPowered = true;

        #region Events

        public event Action<EquipedComponent> OnEquip;
        /// <summary>
        /// Raised with the old and new entries when a slot that is already filled gets a different
        /// component, before the list entry is replaced.
        /// </summary>
        public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange;
        public event Action OnUpgraded;
        public event Action<bool> OnIsPoweredChanged;
        /// <summary>
        /// Raised by OnRefundProcessExpired, once the refund timer has run out.
        /// </summary>
        public event Action<ModuleController> OnRefundExpired;
        public event Action OnEdit;
        public event Action<string> OnResearchComplete;
        public event Action<string> OnConstructionComplete;
        public event Action<bool> OnProgressState;
        public event Action<string> OnActivityStart;
        public event Action<string> OnActivityStateChange;
        public event Action<string> OnEquipDenied;
        /// <summary>
        /// Raised by StateChanged, and only when the state tag differs from the last one it saw.
        /// </summary>
        public event Action<string> OnStateChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the live list, so callers see later equips without asking again.
        /// </summary>
        public List<EquipedComponent> EquipedComponents
        {
            get { return mEquipedComponents; }
        }

        /// <summary>
        /// A module is at max level when its type has no upgradesTo entry. With no context at all
        /// it reports false.
        /// </summary>
        public bool IsMaxLevel
        {
            get { return CurrentContext != null && CurrentContext.Exists("type.upgradesTo") == null; }
        }

        public bool IsPowered
        {
            get { return mIsPowered; }
        }

        public bool IsMineFieldNode
        {
            get { return mIsMineFieldNode; }
        }

        /// <summary>
        /// Reads the state manager's current state directly, so it needs Init to have run.
        /// </summary>
        public string ActivityName
        {
            get { return mStateManager.CurrentState.Tag; }
        }

        /// <summary>
        /// Returns the same value as ActivityName.
        /// </summary>
        public string ActivityType
        {
            get { return ActivityName; }
        }

        public string ProgressFullContextStr
        {
            get { return mStateManager.ProgressFullContextStr; }
        }

        public Process CurrentProcess
        {
            get { return mStateManager.CurrentProcess; }
        }

        /// <summary>
        /// Constant for modules. This property and DoIdleAnimation always return false here.
        /// </summary>
        public bool IsShield
        {
            get { return false; }
        }

        public bool DoIdleAnimation
        {
            get { return false; }
        }

        /// <summary>
        /// Falls back to 1, meaning full health, when there is no context or no health value. Init
        /// also seeds health as 1f.
        /// </summary>
        public float Health
        {
            get
            {
                float health;
                if (CurrentContext != null && CurrentContext.TryGetValue("health", out health))
                {
                    return health;
                }

                return 1;
            }
        }

        #endregion

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // The cast expects type.category to be a string. Only the exact category "minefield"
            // marks the module as a mine field node.
            mIsMineFieldNode = (string) CurrentContext["type.category"] == "minefield";

            // The slot context is fetched once here, and EquipComponent writes slot references
            // into it later.
            mSlotContext = CurrentContext.Get("slots");
            // Seeds default values for derived fields: charging is -1, health values are 1,
            // powered and hasBonusNode are 1, and the numeric totals are 0.
            CurrentContext["charging"] = -1;
            CurrentContext["health"] = 1f;
            CurrentContext["shieldHealth"] = 1f;
            CurrentContext["visstate"] = "idle";
            CurrentContext["powered"] = 1;
            CurrentContext["hasBonusNode"] = 1;
            CurrentContext["minestate"] = 0;
            CurrentContext["dps"] = 0;
            CurrentContext["armor_health"] = 0;
            CurrentContext["shield_health"] = 0;
            CurrentContext["cargo_capacity"] = 0;
            CurrentContext["mass"] = 0;
            CurrentContext["totalHealth"] = 0;
            CurrentContext["maxFleetMass"] = 0;
            CurrentContext["labAvailable"] = 0;
            CurrentContext["activeProcess.instCost"] = 0;

            // The manager starts with a single Idle state at zero duration and progress, unpaused.
            // ResetStateManager rebuilds exactly this setup.
            mStateManager = new ModuleStateManager(this);
            mStateManager.AddActivityState(new IdleState(mStateManager), 0, 0, false);
        }

        /// <summary>
        /// The owned state manager and refund process are disposed before the base class is torn
        /// down.
        /// </summary>
        public override void Dispose()
        {
            Disposable.SafeDispose(ref mStateManager);
            Disposable.SafeDispose(ref mRefundProcess);

            base.Dispose();
        }

        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "a":
                {
                    // Token layout for "a": tokens[2] is the activity name, tokens[3] the
                    // completed amount, tokens[4] the duration and tokens[5] is "1" when paused.
                    // Duration is passed before completed. Numbers are parsed with the invariant
                    // culture, so "0.5" reads the same on any locale, and a malformed number
                    // throws FormatException.
                    ResponseOnInstanceActivity(
                        tokens[2],
                        float.Parse(tokens[4], CultureInfo.InvariantCulture),
                        float.Parse(tokens[3], CultureInfo.InvariantCulture),
                        tokens[5] == "1");
                }
                    break;

                case "ac":
                {
                    ResponseOnInstanceActivityCancelled(tokens[2]);
                }
                    break;

                case "aa":
                {
                    ResponseOnInstanceActivityAccelerated(tokens[2]);
                }
                    break;

                case "e":
                {
                    ResponseOnInstancePropertyEquip(tokens[2], tokens[3]);
                }
                    break;

                case "rf":
                {
                    // For "rf", tokens[2] is the duration and tokens[3] the completed amount,
                    // matching CreateRefundProcess's parameter order.
                    ResponseOnInstanceRefund(
                        float.Parse(tokens[2], CultureInfo.InvariantCulture),
                        float.Parse(tokens[3], CultureInfo.InvariantCulture));
                }
                    break;

                case "v":
                {
                    ResponseOnEvent(tokens);
                }
                    break;

                default:
                    return base.Dispatch(tokens);
            }

            return true;
        }

        /// <summary>
        /// Only "ad" events whose tokens[3] contains "stk" are acted on; they raise OnEquipDenied
        /// with tokens[4]. All other "v" events are ignored.
        /// </summary>
        private void ResponseOnEvent(string[] tokens)
        {
            if (tokens[2] == "ad" && tokens[3].Contains("stk"))
            {
                if (OnEquipDenied != null)
                {
                    OnEquipDenied(tokens[4]);
                }
            }
        }

        /**
         * Response On Edit
         */

        private void ResponseOnEdit()
        {
            if (OnEdit != null)
            {
                OnEdit();
            }
        }

        /// <summary>
        /// Response on research complete
        /// NOTE: Only to be dispatched on the research lab
        /// </summary>
        /// <param name="id"></param>
        private void ResponseOnResearchComplete(string id)
        {
            // Both events fire. The activity-change event always reports "research" rather than
            // the id.
            if (OnResearchComplete != null)
            {
                OnResearchComplete(id);
            }

            if (OnActivityStateChange != null)
            {
                OnActivityStateChange("research");
            }
        }

        private void ResponseOnConstructionComplete(string id)
        {
            // The hull id is recorded in client settings before subscribers are told that
            // construction finished.
            Singleton<ClientSettingsManager>.Inst.AddHull(id);

            if (OnConstructionComplete != null)
            {
                OnConstructionComplete(id);
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            // Event codes: "uc" means upgrade complete with the old type in tokens[3], "e" means
            // edit, "rc" means research complete and "cc" means construction complete.
            switch (tokens[2])
            {
                case "uc":
                {
                    ResponseOnUpgradeComplete(tokens[3]);
                }
                    break;

                case "e":
                {
                    ResponseOnEdit();
                }
                    break;

                case "rc":
                {
                    ResponseOnResearchComplete(tokens[3]);
                }
                    break;

                case "cc":
                {
                    ResponseOnConstructionComplete(tokens[3]);
                }
                    break;

                default:
                    return base.DispatchEvent(tokens);
            }

            return true;
        }

        public override void OnBasePropertySet(string name, object value)
        {
            // Unlike the other handlers in this file, this one does its own work before calling
            // the base. Only exactly 1 counts as powered, so a value of 2 reads as unpowered.
            // StateChanged runs before OnIsPoweredChanged, so the context menu, whose build states
            // check IsPowered, is refreshed first.
            if (name == "powered")
            {
                var powered = ((int) value == 1);

                if (mIsPowered != powered)
                {
                    mIsPowered = powered;
                    StateChanged();

                    if (OnIsPoweredChanged != null)
                    {
                        OnIsPoweredChanged(mIsPowered);
                    }
                }
            }
            else if (Kind == "ShipFactory" && name.StartsWith("hull."))
            {
                // For ShipFactory modules, each "hull.*" value is an object id. If that ship
                // exists, it is marked as a hull, and a missing ship is skipped.
                var ship = Controller.FindObj<BaseShipController>(value.ToString());

                if (ship != null)
                {
                    ship.SetAsHull();
                }
            }
            else if (name == "repairing" && !string.IsNullOrEmpty((string) value))
            {
                // A non-empty repairing value means repairs are running again, so the cancelled
                // flag is cleared. The cast expects a string value.
                RepairWasCanceled = false;
            }

            base.OnBasePropertySet(name, value);
        }

        /// <summary>
        /// currentType is the type the server upgraded from. It is compared against the type
        /// context's own "type" field, so a message about another type is ignored.
        /// </summary>
        protected virtual void ResponseOnUpgradeComplete(string currentType)
        {
            Context currentContext = CurrentContext.Get("type");
            string type;
            if (!currentContext.TryGetValue("type", out type))
            {
                log.Error("Unable to compare current type");
                return;
            }

            // Make sure the current module type is the same as the upgraded one
            if (type != currentType)
            {
                return;
            }

            // The upgradesTo value of the current type becomes the module's new type.
            string upgradesTo = (string) currentContext.GetRawValue("upgradesTo");

            if (!string.IsNullOrEmpty(upgradesTo))
            {
                // The old type data is cleared before the new type reference is written, so none
                // of its fields linger.
                CurrentContext.ClearData("type");
                CurrentContext["type"] = upgradesTo;

                if (OnUpgraded != null)
                {
                    OnUpgraded();
                }

                // The context menu is refreshed only when it is showing this module.
                if (Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(this))
                {
                    Singleton<RootView>.Inst.ContextMenu.Refresh();
                }
            }
            else
            {
                log.Error("Received upgrade complete but nothing to upgrade to: ", currentType);
            }
        }

        private void ResponseOnInstancePropertyEquip(string slot, string inst)
        {
            ComponentController component = Controller.FindObj<ComponentController>(inst);
            // The component is looked up by instance id. DebugUtils.Assert only reports a missing
            // component; it does not stop the call below.
            DebugUtils.Assert(component != null, Id, ": Unable to find component '", inst, "', for equipping to slot: ", slot);

            EquipComponent(slot, component);
        }

        private void ResponseOnInstanceActivity(string name, float duration, float completed, bool paused)
        {
            // The start sound plays only for a fresh, unpaused activity (completed == 0), so
            // activities that resume or load in progress stay silent.
            if (completed == 0 && !paused && Singleton<RootView>.Inst.CurrentView != null)
            {
                Singleton<RootView>.Inst.CurrentView.PlayProcessStartSound(name);
            }

            mStateManager.AddActivity(name, duration, completed, paused);

            if (OnActivityStart != null)
            {
                OnActivityStart(name);
            }

            if (OnActivityStateChange != null)
            {
                OnActivityStateChange(name);
            }
        }

        private void ResponseOnInstanceActivityCancelled(string name)
        {
            // The false argument is passed through to RemoveActivity unchanged, and listeners then
            // get the name of the cancelled activity.
            mStateManager.RemoveActivity(name, false);

            if (OnActivityStateChange != null)
            {
                OnActivityStateChange(name);
            }
        }

        private void ResponseOnInstanceActivityAccelerated(string name)
        {
            mStateManager.AccelerateActivity(name);

            if (OnActivityStateChange != null)
            {
                OnActivityStateChange(name);
            }
        }

        private void ResponseOnInstanceRefund(float duration, float completed)
        {
            CreateRefundProcess(duration, completed);
        }

        /// <summary>
        /// Get slot types
        /// </summary>
        /// <returns></returns>
        public List<TBarHelper.SLOT_TYPE> GetSlotTypes()
        {
            // The list order is fixed as turrets, armor, shields, special, and types with no slots
            // are left out. For example, 2 turret, 0 armor and 1 shield slots give [DC, HI].
            var slotTypes = new List<TBarHelper.SLOT_TYPE>();

            int turrets = GetNumSlotType("turretslots");
            int armor = GetNumSlotType("armorslots");
            int shields = GetNumSlotType("shieldslots");
            int special = GetNumSlotType("specialslots");

            // NOTE: this order is how it will be displayed on the tbar
            if (turrets > 0)
            {
                slotTypes.Add(TBarHelper.SLOT_TYPE.DC);
            }
            if (armor > 0)
            {
                slotTypes.Add(TBarHelper.SLOT_TYPE.AM);
            }
            if (shields > 0)
            {
                slotTypes.Add(TBarHelper.SLOT_TYPE.HI);
            }
            if (special > 0)
            {
                slotTypes.Add(TBarHelper.SLOT_TYPE.SP);
            }

            return slotTypes;
        }

        /// <summary>
        /// Reads type.&lt;name&gt;, such as type.turretslots. The count is the out value from
        /// TryGetValue.
        /// </summary>
        private int GetNumSlotType(string type)
        {
            int count;
            CurrentContext.TryGetValue(StringUtil.EmptyStringBuilder.Append("type.").Append(type).ToString(), out count);
            return count;
        }

        /// <summary>
        /// Get equipped modules
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, IComponentController> GetModuleEquipment()
        {
            // Dictionary.Add throws on a duplicate key. EquipComponent keeps one entry per slot
            // id, so entries added through it do not clash.
            var modules = new Dictionary<string, IComponentController>(); // key=slotid, value=component

            foreach (EquipedComponent equipped in mEquipedComponents)
            {
                modules.Add(equipped.SlotId, equipped.Component);
            }

            return modules;
        }

        /// <summary>
        /// Empty hooks for subclasses. The unequip hook runs for a replaced component before its
        /// list entry is overwritten, and the equip hook runs after the boosters are recomputed.
        /// </summary>
        protected virtual void OnComponentEquipped(IComponentController component)
        {
        }

        protected virtual void OnComponentUnEquipped(IComponentController component)
        {
        }

        public void EquipComponent(string slotId, IComponentController component)
        {
            // The slot is found by a linear scan. index stays -1 when the slot is empty, and in
            // that case the new entry is appended.
            var equipAction = new EquipedComponent(slotId, component);

            int equippedComponentsCount = mEquipedComponents.Count;

            int index = -1;

            for (int i = 0; i < equippedComponentsCount; i++)
            {
                if (mEquipedComponents[i].SlotId == slotId)
                {
                    index = i;
                    break;
                }
            }

            IModuleController owner = this;

            // The new component is told about its module before the list changes. The component
            // being replaced gets only the OnComponentUnEquipped hook.
            equipAction.Component.OnEquippedTo(owner, slotId);

            if (index != -1)
            {
                EquipedComponent oldAction = mEquipedComponents[index];

                if (OnEquipmentChange != null)
                {
                    OnEquipmentChange(oldAction, equipAction);
                }

                OnComponentUnEquipped(oldAction.Component);

                // The entry is replaced in place, so the slot keeps its position in the list and
                // in GetModuleEquipment.
                mEquipedComponents[index] = equipAction;
            }
            else
            {
                mEquipedComponents.Add(equipAction);
            }

            // The slot context stores a reference string, ">/" followed by the component's full
            // context path, rather than the component itself.
            mSlotContext[slotId] = ">/" + component.FullContextStr;

            // Boosters are recomputed for every equipped weapon after each equip, because a
            // booster in one slot can change weapons in other slots.
            UpdateWeaponBoosters();
            OnComponentEquipped(equipAction.Component);

            if (OnEquip != null)
            {
                OnEquip(equipAction);
            }
        }

        /// <summary>
        /// Updates the weapon boosters.
        /// </summary>
        private void UpdateWeaponBoosters()
        {
            // Only weapon components are updated; they read the booster data from this module.
            foreach (EquipedComponent component in mEquipedComponents)
            {
                if (component.Component is IWeaponComponentController)
                {
                    (component.Component as IWeaponComponentController).UpdateWeaponBoosters(this);
                }
            }
        }

        /// <summary>
        /// Calculates the range.
        /// </summary>
        /// <param name="boostCategory">Boost category.</param>
        /// <param name="rangeMin">Range minimum.</param>
        /// <param name="rangeMax">Range max.</param>
        public void CalculateRange(string boostCategory, ref float rangeMin, ref float rangeMax)
        {
            // Flat boosts are added together. Percent boosts are combined as the product of (1 −
            // p), and the range is multiplied by 2 minus that product. For example, a max range of
            // 100 with two 10% boosters and +5 flat gives a product of 0.81 and a multiplier of
            // 1.19, so the result is 124.
            float rangeBoostMin = 0f;
            float rangeBoostMax = 0f;
            float rangePercentMin = 1f;
            float rangePercentMax = 1f;

            foreach (EquipedComponent component in mEquipedComponents)
            {
                // Components with no type context or no category are skipped. Only "weaponbooster"
                // components whose boostCategory matches the argument contribute.
                var type = component.Component.CurrentContext.Exists("type") as Context;

                if (type == null)
                {
                    continue;
                }

                string category;
                if (!type.TryGetValue("category", out category))
                {
                    continue;
                }

                if (category != "weaponbooster")
                {
                    continue;
                }

                string boostCat;

                if (type.TryGetValue("boostCategory", out boostCat) && boostCat == boostCategory)
                {
                    float amount;
                    type.TryGetValue("weaponBoost_rangeMin", out amount);
                    rangeBoostMin += amount;

                    type.TryGetValue("weaponBoost_rangeMax", out amount);
                    rangeBoostMax += amount;

                    type.TryGetValue("weaponBoost_rangeMinPercent", out amount);
                    rangePercentMin *= (1f - amount);

                    type.TryGetValue("weaponBoost_rangeMaxPercent", out amount);
                    rangePercentMax *= (1f - amount);
                }
            }

            // rangeMin and rangeMax are both inputs and outputs. With no matching booster, both
            // products stay at 1 and the ranges come back unchanged.
            rangeMin = rangeMin * (2f - rangePercentMin) + rangeBoostMin;
            rangeMax = rangeMax * (2f - rangePercentMax) + rangeBoostMax;
        }

        /// <summary>
        /// Gets the component in slot.
        /// </summary>
        /// <returns>The component in slot.</returns>
        /// <param name="slotId">Slot identifier.</param>
        public IComponentController GetComponentInSlot(string slotId)
        {
            // Returns the first component whose slot id matches, or null when the slot is empty.
            for (int i = 0, n = mEquipedComponents.Count; i < n; i++)
            {
                if (mEquipedComponents[i].SlotId == slotId)
                {
                    return mEquipedComponents[i].Component;
                }
            }

            return null;
        }

        /// <summary>
        /// Handles equipping to a module
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="slotId"></param>
        public void OnEquippedTo(IComponentController obj, string slotId)
        {
            // Called on the component being equipped; it writes into its own context. The first
            // two characters of slotId become the short slot id, for example "AM1" gives "AM". Any
            // slotId shorter than two characters makes Substring throw.
            CurrentContext["module"] = ">/" + obj.FullContextStr;

            string objSlotId = slotId.Substring(0, 2);

            CurrentContext["slotId"] = objSlotId;
            CurrentContext["fullSlotId"] = slotId;

            // slotType is written only when it is absent, so a value that already exists is kept.
            if (CurrentContext.Exists("slotType") == null)
            {
                CurrentContext["slotType"] = ">/objects." + objSlotId;
            }
        }

        public void CreateRefundProcess(float duration, float completed)
        {
            // An existing timer is reset to the new values whatever completed is. A new timer is
            // created only when completed < 1, so completed = 1 creates none.
            if (mRefundProcess != null)
            {
                mRefundProcess.Reset(duration, completed, true);
            }
            else if (completed < 1)
            {
                Context refundTimer = CurrentContext.Get("refundTimer");
                var process = new ProgressProcess();
                // The process reports its progress into the refundTimer context and calls
                // OnRefundProcessExpired when it finishes. It is registered with the scheduler
                // once, when it is created.
                process.Init(Call.Make(OnRefundProcessExpired), duration, completed, refundTimer);
                mRefundProcess = process;

                Singleton<Scheduler>.Inst.Register(mRefundProcess);
            }
        }

        private void OnRefundProcessExpired()
        {
            // The field is cleared before subscribers run, so GetRefundRemainingTime already
            // returns 0 inside their handlers.
            mRefundProcess = null;

            if (OnRefundExpired != null)
            {
                OnRefundExpired(this);
            }
        }

        public float GetRefundRemainingTime()
        {
            // Returns 0 when no refund timer is running.
            if (mRefundProcess != null)
            {
                return mRefundProcess.Remaining;
            }

            return 0f;
        }

        public void ResetStateManager()
        {
            // The old manager is disposed before the replacement gets the same initial Idle state
            // that Init gives.
            Disposable.SafeDispose(ref mStateManager);
            mStateManager = new ModuleStateManager(this);
            mStateManager.AddActivityState(new IdleState(mStateManager), 0, 0, false);
        }

        /// <summary>
        /// Used to trigger the state change event and call GetCurrentStateTag.
        /// </summary>
        public void StateChanged()
        {
            // The context menu state is refreshed on every call. OnStateChanged fires only when
            // the tag differs from the last seen one, and because mPreviousStateTag starts null
            // the first call always fires.
            TriggerContextMenuStateChange();

            string stateTag = GetCurrentStateTag();
            if (mPreviousStateTag != stateTag)
            {
                mPreviousStateTag = stateTag;

                if (OnStateChanged != null)
                {
                    OnStateChanged(stateTag);
                }
            }
        }

        public override string GetCurrentContextMenuState()
        {
            // The current state decides the context menu state, for example "unpowered" or "accel"
            // in the build states.
            return mStateManager.CurrentState.GetCurrentContextMenuState();
        }

        public string GetCurrentStateTag()
        {
            return mStateManager.CurrentState.Tag;
        }

        public void DisableProgressCompleteAndReset(bool disabled = true)
        {
            mStateManager.DisableProgressCompleteAndReset(disabled);
        }

        #region To be a interfaces.modulecontroller

        public void OnStartConstruction(ProgressState state, string queue)
        {
            // The queue names come from the states, such as "build", "edit" and
            // "shipconstruction". The owning controller does the actual construction tracking.
            Controller.OnStartConstruction(this, state, queue);
        }

        public void OnStopConstruction(string queue)
        {
            Controller.OnStopConstruction(this, queue);
        }

        public void EditModule()
        {
            // This command and the two below go through RootView's comms, not through
            // Controller.BaseComms.
            Singleton<RootView>.Inst.BaseComms.Edit(this.Id);
        }

        public void EquipToModule(string moduleId, string slotId, string equipmentId)
        {
            Singleton<RootView>.Inst.BaseComms.Equip(moduleId, slotId, equipmentId);
        }

        public void RefitModule(bool instant)
        {
            // A refit is sent as an Accept call for this module, with the instant flag passed
            // through.
            Singleton<RootView>.Inst.BaseComms.Accept(Id, instant);
        }

        #endregion

        public void ProgressFocus(bool focusSet)
        {
            if (OnProgressState != null)
            {
                OnProgressState(focusSet);
            }
        }

        #region Interface IModuleController

        bool IModuleController.IsPlacement
        {
            // The explicit implementation exposes the base class's IsPlacement through the
            // IModuleController interface.
            get { return IsPlacement; }
        }

        #endregion
    }
}
