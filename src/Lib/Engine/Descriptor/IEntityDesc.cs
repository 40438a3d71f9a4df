using Lib.Core.Data;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// A descriptor (or a reference to one) that can build an entity: the children of an InterfaceDescr.
	/// </summary>
	public interface IEntityDesc : ISerializable
	{
		Entity.Entity CreateEntity();
	}
}
