namespace Lib.Engine.Event
{
	/// <summary>
	/// Something the Scheduler updates every frame: OnUpdate returns true when it has finished, after which the Scheduler calls OnDone.
	/// </summary>
	public interface ISchedule
	{
		bool OnUpdate(float deltaTime);

		void OnDone();
	}
}
