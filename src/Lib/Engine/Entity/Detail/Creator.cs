namespace Lib.Engine.Entity.Detail
{
	/// <summary>
	/// Makes an entity of a class registered with EntityManager.
	/// </summary>
	public abstract class Creator
	{
		protected Creator()
		{
		}

		public abstract Entity New();
	}
}
