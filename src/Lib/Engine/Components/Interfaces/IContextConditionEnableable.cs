namespace Lib.Engine.Components.Interfaces
{
	/// <summary>
	/// A component that a context condition (ContextConditionalComponents) switches on and off itself, instead of being enabled/disabled.
	/// </summary>
	public interface IContextConditionEnableable
	{
		void OnContextConditionEnabled(bool enabled);
	}
}
