using Lib.Core.Utils;

namespace Lib.Engine.Params
{
	/// <summary>
	/// Parameters on a prefab from which EntityManager.LoadParams builds an entity of the registered class EntityClass.
	/// </summary>
	public class EntityParams : ParamsBase
	{
		public string EntityClass;

		public virtual Lib.Engine.Entity.Entity CreateEntity()
		{
			return Singleton<Lib.Engine.Entity.EntityManager>.Inst.CreateEntity(EntityClass, this);
		}
	}
}
