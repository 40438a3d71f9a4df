/*
 * Progress state for a module being built: tag "build", "building" visuals, priority 3. Gaining
 * focus starts construction on the "build" queue and losing focus stops it. Cancelling stops
 * construction, runs the base cancel and then disposes the whole module. The context menu shows
 * "unpowered" when the module has no power and "accel" otherwise.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class BuildingState : ProgressState
    {
        public const string TAG = "build";

        public BuildingState(ModuleStateManager manager) : base(manager)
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

        protected override void OnCancel()
        {
            OwnerModule.OnStopConstruction(TAG);
            base.OnCancel();
            // Disposal comes last, so the stop call and the base cancel both run while the module
            // is still intact.
            OwnerModule.Dispose();
        }

        public override string GetCurrentContextMenuState()
        {
            if (!OwnerModule.IsPowered)
            {
                return "unpowered";
            }

            return "accel";
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            OwnerModule.OnStartConstruction(this, TAG);
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            OwnerModule.OnStopConstruction(TAG);
        }
    }
}
