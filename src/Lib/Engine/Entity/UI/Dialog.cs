using Lib.Core.Process;

namespace Lib.Engine.Entity.UI
{
    /// <summary>
    /// A typical dialog
    /// - Has a close command, wired to a "close" child if present
    /// </summary>
	public class Dialog : Background
	{
		public Dialog() : base() {
			// Nothing
		}
		
		public Call OnClose;
		
		public override void Init() {
			base.Init();
			Entity e = FindChild("close");
			if (e != null) {
				// Routes the "close" child's click to DoClose. Dialogs without such a child have
				// no wired close.
				e.AddAction("OnClick", Call.Make(DoClose));
			}
		}
		
		public override void AddAction(string action, Call doThis) {
			if (action == "OnClose") {
				OnClose = doThis;
			} else {
				base.AddAction(action, doThis);
			}
		}

		/// <summary>
		/// Does nothing if no OnClose was registered.
		/// </summary>
		public virtual void DoClose() {
			if (OnClose != null) {
				OnClose.Process();
			}
		}
	}
}
