/*
 * Progress state for building a module's components: tag "concomp", "building" visuals, priority
 * 3. Gaining focus starts construction on the "edit" queue, and losing focus or cancelling stops
 * it. Unlike BuildingState, cancelling keeps the module. The context menu shows "unpowered"
 * without power and "accel" otherwise.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class ConstructingComponentsState : ProgressState
    {
        public const string TAG = "concomp";

        public ConstructingComponentsState(ModuleStateManager manager) : base(manager)
        {
        }

        public override string Tag
        {
            get { return TAG; }
        }

        public override string VisState
        {
            get { return "building"; }
        }

        public override int Priority
        {
            get { return 3; }
        }

        #region Overrides of ProgressState

        protected override void OnCancel()
        {
            OwnerModule.OnStopConstruction("edit");
            // The construction queue is stopped before the base cancel runs.
            base.OnCancel();
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            OwnerModule.OnStartConstruction(this, "edit");
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            OwnerModule.OnStopConstruction("edit");
        }

        public override string GetCurrentContextMenuState()
        {
            if (!OwnerModule.IsPowered)
            {
                return "unpowered";
            }

            return "accel";
        }

        #endregion
    }
}
