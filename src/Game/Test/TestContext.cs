/*
 * Editor-only self-test for the Context data tree. It builds an outpost definition and an instance
 * that inherits from it, then checks lookups, inherited values, template processing, '>' reference
 * following, overrides and binding updates. It finishes by resetting the globals.
 */
using Lib.Core.Test;
using Lib.Engine.GameData;
using System.Diagnostics;

namespace Game.Test
{
	internal class TestContext : Testing
	{
		/// <summary>
		/// Calls to Test only take effect in builds that define UNITY_EDITOR.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		public static void Test ()
		{
			// init globals
			Context.Init ();
			
			// setup data
			Context c1 = Context.Root.Get ("objects.OUTPOST1");
			
			Context.Root ["s.STR1"] = "Building health is [health].";
			Context.Root ["s.STR2"] = "Outpost";
			
			c1 ["name"] = "[/s.STR2]";
			c1 ["level"] = 1;
			c1 ["upgradesTo"] = ">/object.OUTPOST2";
			
			Context.Root ["object.OUTPOST2.name"] = "[/s.STR2]";
			Context.Root ["object.OUTPOST2.level"] = 2;
			
			// instance.1 inherits from OUTPOST1, so its name and upgradesTo resolve there.
			Context.Root ["instance.1._inherits"] = ">/objects.OUTPOST1";
			Context.Root ["instance.1.health"] = 0.5f;
			
			Context c2 = Context.Root.Get ("instance.1");
			
			// assert
			Assert<float> (0.5f, () => {
				return Context.Root ["instance.1.health"];
			});
			
			Assert<string> ("[/s.STR2]", () => {
				return Context.Root ["instance.1.name"];
			});
			
			Assert<string> ("Outpost", () => {
				return Context.Root.Process ("[instance.1.name]");
			});
			
			// Follows the '>' reference in upgradesTo to object.OUTPOST2 and reads its level, 2.
			Assert<int> (2, () => {
				return Context.Root ["instance.1.upgradesTo.level"];
			});
			
			string[] keys = new string[] { "instance", "1", "upgradesTo", "level" };
			Assert<int> (2, () => {
				return Context.Root.GetData (keys);
			});
			
			// assert an override
			c1 ["/instance.1.health"] = 1.0f;
			Assert<float> (1.0f, () => {
				return Context.Root ["instance.1.health"];
			});
			
			// assert bind
			Binding bind = new Binding ("instance.1.health");
			
			Context c3 = Context.Root.Get ("instance.1");

			IBind[] iBinds = null;
			Context.SetContextBinds (ref iBinds, bind, c3, "[health]");
			
			// The bind keeps 0 after being set up; the following assert expects UpdateBind to have
			// run once the bound key changed.
			Assert<float> (0.0f, () => {
				return bind.Value;
			});
			
			c1 ["/instance.1.health"] = 0.2f;
			Assert<float> (0.2f, () => {
				return bind.Value;
			});
			
			// [health] resolves in c2, the instance context, giving the overridden 0.2.
			Assert<string> ("Building health is 0.2.", () => {
				return c2.Process ("[/s.STR1]");
			});
			
			// cleanup
			Context.Init ();
		}

		private class Binding : IBindable
		{
			public string Key;
			public float Value;
						
			public Binding (string k)
			{
				Key = k;
				Value = 0f;
			}
			
			public void UpdateBind ()
			{
				Value = (float)Context.Root [Key];
			}
		}
	}
}
