using Xunit;

namespace Game.Tests
{
	// Tests that touch process-wide state (the frame loop, singletons, the data context) run in this collection, one at a time.
	[CollectionDefinition("Engine", DisableParallelization = true)]
	public class EngineCollection
	{
	}
}
