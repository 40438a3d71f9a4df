/*
 * Call<A> form that holds only a delegate. The A value comes from each Process(A) call instead of
 * from construction, and the call is skipped when Call<A>.ShouldCall rejects the target.
 */
using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	internal class Call10<A> : Call<A>
	{
		private Delegate<A> mFunc;

		public Call10(Delegate<A> fun)
		{
			this.mFunc = fun;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call<A>.ShouldCall(this.mFunc.Target);
		}

		public override void Process(A a)
		{
			if (Call<A>.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(a);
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
			// Prints ? because the argument is never stored.
			return string.Format("{0}:{1}(?)", text, text2);
		}
	}
}
