/*
 * Call<A> form that fixes the second argument b at construction and takes the first from
 * Process(A). The delegate receives (a, mB) when Call<A>.ShouldCall accepts its target.
 */
using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	internal class Call11<A, B> : Call<A>
	{
		private Delegate<A, B> mFunc;

		private B mB;

		public Call11(Delegate<A, B> fun, B b)
		{
			this.mFunc = fun;
			this.mB = b;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call<A>.ShouldCall(this.mFunc.Target);
		}

		public override void Process(A a)
		{
			if (Call<A>.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(a, this.mB);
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
			// ? marks the runtime argument and only mB is printed, e.g. "T:M(?,5)".
			return string.Format("{0}:{1}(?,{2})", text, text2, this.mB);
		}
	}
}
