
namespace Game.Controllers.Combat
{
	// An object of a battle (ship, module, component, beam, strikers...), created by the CombatController
	// from the battle states; its data lives in the context tree at instances.combat.<id>, its type at
	// objects.<typeId>. ServerIndex is the battle server's index of the object (entity.serverInd, or the
	// component's index inside its owner).
	public class CombatObjectController : ObjectController
	{

		private CombatController mController;
		private uint mServerIndex;

		public CombatController Controller
		{
			get { return mController; }
		}

		public uint ServerIndex
		{
			get { return mServerIndex; }
			set { mServerIndex = value; }
		}

		public virtual void Init(CombatController controller, string context)
		{
			mController = controller;
			SetContext(context);
		}

		public override void Dispose()
		{
			base.Dispose();
			mController = null;
		}
	}
}
