using System;
using Game.Controllers;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Xunit;

namespace Game.Tests
{
	// The data context is global: one at a time.
	[Collection("Engine")]
	public class MetaModelTests : IDisposable
	{
		private const string ROOT = "test.meta";

		private class Listener : Disposable
		{
			public int Done;

			public void OnDone()
			{
				Done++;
			}
		}

		public void Dispose()
		{
			Context.Root.ClearData(ROOT);
		}

		// A bar of 4 segments over 10 s: the context shows whole segments only, and the end fills it.
		[Fact]
		public void DiscreteProgressWritesWholeSteps()
		{
			Context context = Context.Root.Get(ROOT + ".timer");
			Listener listener = new Listener();
			DiscreteProgressProcess process = new DiscreteProgressProcess();
			process.Init(Call.Make(listener.OnDone), 10f, 0f, context, 4);

			Assert.Equal(4, (int)context["steps"]);
			Assert.Equal(0, (int)context["step"]);
			Assert.Equal(0f, (float)context["cur"]);

			Assert.False(process.OnUpdate(3f));
			Assert.Equal(1, (int)context["step"]);
			Assert.Equal(0.25f, (float)context["cur"]);

			Assert.False(process.OnUpdate(3f));
			Assert.Equal(2, (int)context["step"]);
			Assert.Equal(0.5f, (float)context["cur"]);

			Assert.True(process.OnUpdate(10f));
			process.OnDone();
			Assert.Equal(4, (int)context["step"]);
			Assert.Equal(1f, (float)context["cur"]);
			Assert.Equal(1, listener.Done);
		}

		// The alliance manager's "full" answer = the basic facts + the description, as the info popup binds them.
		[Fact]
		public void AllianceInfoFullWritesBasicAndExtra()
		{
			Context context = Context.Root.Get(ROOT + ".info");
			AllianceInfoFull.WriteDefaultsToContext(context);
			Assert.Equal(string.Empty, (string)context["name"]);
			Assert.Equal(string.Empty, (string)context["description"]);

			AllianceInfoFull info = new AllianceInfoFull("Wolves", "WLF", true, 1400000000, 12, 3, "We hunt|at night");
			info.WriteToContext(context);

			Assert.True(info.mBasic.mPublic);
			Assert.Equal(3, info.mBasic.mRank);
			Assert.Equal("Wolves", (string)context["name"]);
			Assert.Equal("WLF", (string)context["tag"]);
			Assert.Equal(1, (int)context["public"]);
			Assert.Equal(12, (int)context["members"]);
			Assert.Equal(3, (int)context["rank"]);
			Assert.Equal("We hunt|at night", (string)context["description"]);
		}
	}
}
