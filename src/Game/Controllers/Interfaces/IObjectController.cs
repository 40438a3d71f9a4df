using Lib.Engine.GameData;

namespace Game.Controllers.Interfaces
{
	// What every controlled object offers, whichever controller (base, combat, meta, alliance) made it.
	public interface IObjectController
	{
		string Id { get; }
		string Kind { get; }
		string ControllerTypeName { get; }
		Context CurrentContext { get; }
		string FullContextStr { get; }
		bool IsDisposed { get; }
	}
}
