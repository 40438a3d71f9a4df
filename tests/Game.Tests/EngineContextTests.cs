using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Engine")]
	public class EngineContextTests : System.IDisposable
	{
		/// <summary>
		/// The collection's tests share the frame loop and the context, so each test starts from a
		/// reset loop and a fresh root.
		/// </summary>
		public EngineContextTests()
		{
			FrameLoop.Reset();
			Context.Init();
		}

		/// <summary>
		/// Cleared again so the values written here do not reach the next test in the collection.
		/// </summary>
		public void Dispose()
		{
			FrameLoop.Reset();
			Context.Init();
		}

		// As the base's "s"/"i" property messages fill instances.base.* and a HUD label under a context path shows them:
		// nested keys are created on write and read back from the root, a sub-context or with "/"; the bound label
		// follows each change.
		[Fact]
		public void NestedValuesReadBackAndABoundLabelFollowsThem()
		{
			Context.Root["instances.base.credits"] = 100;
			Context.Root["instances.base.name"] = "Home";

			Assert.Equal(100, Context.Root["instances.base.credits"]);
			Context baseContext = Context.Root.Exists("instances.base") as Context;
			Assert.NotNull(baseContext);
			Assert.Equal("Home", baseContext["name"]);
			// A leading "/" reads from the root even through a sub-context.
			Assert.Equal(100, baseContext["/instances.base.credits"]);
			float credits;
			Assert.True(Context.Root.TryGetValue("instances.base.credits", out credits));
			Assert.Equal(100f, credits);
			Assert.Null(Context.Root.Exists("instances.other"));

			GameObject panel = new GameObject("panel");
			panel.AddComponent<ContextPathComponent>().Path = "instances.base";
			GameObject labelObject = new GameObject("label");
			labelObject.transform.parent = panel.transform;
			ContextLabelComponent label = labelObject.AddComponent<ContextLabelComponent>();
			label.SetText("[name]: [credits]");
			label.SetDynamicBind(true);
			// The first text is checked only after a frame has run with the label under its
			// context path.
			FrameLoop.RunFrame(0.1f);
			UILabel text = labelObject.GetComponent<UILabel>();
			Assert.Equal("Home: 100", text.text);

			Context.Root["instances.base.credits"] = 150;
			// No frame runs between the write and the check: the bound label follows the write at
			// once.
			Assert.Equal("Home: 150", text.text);
			baseContext["name"] = "Outpost";
			Assert.Equal("Outpost: 150", text.text);

			Object.Destroy(labelObject);
			// The destroyed label's object goes only once this frame has run; after that, a write
			// no longer reaches its text.
			FrameLoop.RunFrame(0.1f);
			Context.Root["instances.base.credits"] = 175;
			Assert.Equal("Outpost: 150", text.text);
		}

		// A value written as ">/path" redirects: reads and writes through it reach the target, and a missing value takes the
		// default given as ":E=value" in the text.
		[Fact]
		public void RedirectedPathsReachTheirTargetAndMissingValuesTakeTheirDefault()
		{
			Context.Root["instances.base.power"] = 40;
			Context.Root["objects.selected"] = ">/instances.base";

			Assert.Equal(40, Context.Root["objects.selected.power"]);
			Context.Root["objects.selected.power"] = 55;
			Assert.Equal(55, Context.Root["instances.base.power"]);
			// The raw value is the redirect text itself, not the target's value.
			Assert.Equal(">/instances.base", Context.Root.GetRawValue("objects.selected"));

			// "shield" is missing under the target, so its ":E=0" default fills in 0.
			Assert.Equal("power 55, shield 0", Context.Root.Process("power [objects.selected.power], shield [objects.selected.shield:E=0]"));
		}
	}
}
