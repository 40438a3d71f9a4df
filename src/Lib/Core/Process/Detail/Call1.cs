/*
 * Deferred call that captures one argument at construction and passes it to the delegate in
 * Process. The call is skipped when Call.ShouldCall rejects the delegate's target.
 */
using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	internal class Call1<A> : Call
	{
		private Delegate<A> mFunc;

		private A mA;

		public Call1(Delegate<A> fun, A a)
		{
			this.mFunc = fun;
			this.mA = a;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call.ShouldCall(this.mFunc.Target);
		}

		public override void Process()
		{
			if (Call.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(this.mA);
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
			// The stored argument goes through string.Format, so a null argument leaves the
			// parentheses empty.
			return string.Format("{0}:{1}({2})", text, text2, this.mA);
		}
	}
}
