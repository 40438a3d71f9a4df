/*
 * Progress state for a module constructing a ship: tag "conship", "active" visuals, priority 3.
 * Gaining focus starts construction on the "shipconstruction" queue, and losing focus or
 * cancelling stops it. The module is kept after a cancel. The context menu shows "unpowered"
 * without power and "buildaccel" otherwise.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class ConstructingState : ProgressState
    {
        public const string TAG = "conship";

        public ConstructingState(ModuleStateManager manager) : base(manager)
        {
        }

        #region Overrides of ProgressState

        public override string Tag
        {
            get { return TAG; }
        }

        public override string VisState
        {
            get { return "active"; }
        }

        public override int Priority
        {
            get { return 3; }
        }

        protected override void OnCancel()
        {
            OwnerModule.OnStopConstruction("shipconstruction");
            base.OnCancel();
        }

        public override string GetCurrentContextMenuState()
        {
            if (!OwnerModule.IsPowered)
            {
                return "unpowered";
            }

            // A powered ship constructor offers "buildaccel" rather than the "accel" that the
            // building states offer.
            return "buildaccel";
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            OwnerModule.OnStartConstruction(this, "shipconstruction");
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            OwnerModule.OnStopConstruction("shipconstruction");
        }

        #endregion
    }
}
