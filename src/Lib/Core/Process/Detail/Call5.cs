using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Deferred five-argument call. The constructor captures the delegate and a through e, and
	/// Process invokes it with those values only while Call.ShouldCall accepts the delegate's
	/// target.
	/// </summary>
	internal class Call5<A, B, C, D, E> : Call
	{
		private Delegate<A, B, C, D, E> mFunc;

		private A mA;

		private B mB;

		private C mC;

		private D mD;

		private E mE;

		public Call5(Delegate<A, B, C, D, E> fun, A a, B b, C c, D d, E e)
		{
			this.mFunc = fun;
			this.mA = a;
			this.mB = b;
			this.mC = c;
			this.mD = d;
			this.mE = e;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call.ShouldCall(this.mFunc.Target);
		}

		public override void Process()
		{
			// ShouldCall is evaluated on each Process call rather than once.
			if (Call.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(this.mA, this.mB, this.mC, this.mD, this.mE);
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
			// Output has the form "Type:Method(a,b,c,d,e)", with null arguments printed as empty
			// fields.
			return string.Format("{0}:{1}({2},{3},{4},{5},{6})", new object[]
			{
				text,
				text2,
				this.mA,
				this.mB,
				this.mC,
				this.mD,
				this.mE
			});
		}
	}
}
