/*
 * One shared instance per entity type. New returns a fresh T.
 */
namespace Lib.Engine.Entity.Detail
{
	public class Creator<T> : Creator where T : Entity, new()
	{
		public static readonly Creator<T> Inst = new Creator<T>();

		private Creator()
		{
		}

		public override Entity New()
		{
			return new T();
		}
	}
}
