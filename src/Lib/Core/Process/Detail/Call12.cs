using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Binds b and c at construction while a arrives through Process(A). The delegate is invoked as
	/// (a, mB, mC) only if Call&lt;A&gt;.ShouldCall accepts its target, which
	/// IsCallbackTargetDisposed also checks, negated.
	/// </summary>
	internal class Call12<A, B, C> : Call<A>
	{
		private Delegate<A, B, C> mFunc;

		private B mB;

		private C mC;

		public Call12(Delegate<A, B, C> fun, B b, C c)
		{
			this.mFunc = fun;
			this.mB = b;
			this.mC = c;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call<A>.ShouldCall(this.mFunc.Target);
		}

		public override void Process(A a)
		{
			if (Call<A>.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(a, this.mB, this.mC);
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
			// Four values need the object array overload; the leading ? stands for the unstored a.
			return string.Format("{0}:{1}(?,{2},{3})", new object[]
			{
				text,
				text2,
				this.mB,
				this.mC
			});
		}
	}
}
