using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Stores a four-argument delegate together with its four arguments so the call can run later
	/// through Process. Process checks Call.ShouldCall on the delegate's target before each
	/// invocation.
	/// </summary>
	internal class Call4<A, B, C, D> : Call
	{
		private Delegate<A, B, C, D> mFunc;

		private A mA;

		private B mB;

		private C mC;

		private D mD;

		public Call4(Delegate<A, B, C, D> fun, A a, B b, C c, D d)
		{
			this.mFunc = fun;
			this.mA = a;
			this.mB = b;
			this.mC = c;
			this.mD = d;
		}

		public override bool IsCallbackTargetDisposed()
		{
			// Negates the same test that Process applies before invoking.
			return !Call.ShouldCall(this.mFunc.Target);
		}

		public override void Process()
		{
			if (Call.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(this.mA, this.mB, this.mC, this.mD);
			}
		}

		public override string ToString()
		{
			string text = "null";
			string text2 = "null";
			if (this.mFunc != null)
			{
				if (this.mFunc.Target != null)
				{
					text = this.mFunc.Target.GetType().FullName;
				}
				if (this.mFunc.Method != null)
				{
					text2 = this.mFunc.Method.Name;
				}
			}
			// Prints all four stored arguments after the type and method names.
			return string.Format("{0}:{1}({2},{3},{4},{5})", new object[]
			{
				text,
				text2,
				this.mA,
				this.mB,
				this.mC,
				this.mD
			});
		}
	}
}
