/*
 * Plain state for a destroyed module: tag "dead", "normal" visuals, priority 1, with no progress
 * or focus behaviour.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class DeadState : State
    {
        public const string TAG = "dead";

        public DeadState(ModuleStateManager manager) : base(manager)
        {
        }

        public override string Tag
        {
            get { return TAG; }
        }

        public override string VisState
        {
            get { return "normal"; }
        }

        public override int Priority
        {
            get { return 1; }
        }
    }
}
