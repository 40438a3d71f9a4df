using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Deferred six-argument call that captures every argument at construction. Process takes none
	/// and forwards mA through mF in order, provided Call.ShouldCall accepts the delegate's target.
	/// </summary>
	internal class Call6<A, B, C, D, E, F> : Call
	{
		private Delegate<A, B, C, D, E, F> mFunc;

		private A mA;

		private B mB;

		private C mC;

		private D mD;

		private E mE;

		private F mF;

		public Call6(Delegate<A, B, C, D, E, F> fun, A a, B b, C c, D d, E e, F f)
		{
			this.mFunc = fun;
			this.mA = a;
			this.mB = b;
			this.mC = c;
			this.mD = d;
			this.mE = e;
			this.mF = f;
		}

		/// <summary>
		/// Returns true exactly when Process would skip the invocation.
		/// </summary>
		public override bool IsCallbackTargetDisposed()
		{
			return !Call.ShouldCall(this.mFunc.Target);
		}

		public override void Process()
		{
			if (Call.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(this.mA, this.mB, this.mC, this.mD, this.mE, this.mF);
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
			// Placeholders {2} to {7} take mA to mF. A missing target, as for a static method,
			// prints "null" before the colon.
			return string.Format("{0}:{1}({2},{3},{4},{5},{6},{7})", new object[]
			{
				text,
				text2,
				this.mA,
				this.mB,
				this.mC,
				this.mD,
				this.mE,
				this.mF
			});
		}
	}
}
