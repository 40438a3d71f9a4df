/*
 * Deferred parameterless call. Process runs the delegate only when Call.ShouldCall accepts its
 * target, and IsCallbackTargetDisposed returns the negation of that same check.
 */
using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	internal class Call0 : Call
	{
		private Delegate mFunc;

		public Call0(Delegate del)
		{
			this.mFunc = del;
		}

		public override bool IsCallbackTargetDisposed()
		{
			return !Call.ShouldCall(this.mFunc.Target);
		}

		public override void Process()
		{
			if (Call.ShouldCall(this.mFunc.Target))
			{
				this.mFunc();
			}
		}

		public override string ToString()
		{
			// A missing delegate, target or method prints as "null", so a static method shows as
			// "null:Name()".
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
			return string.Format("{0}:{1}()", text, text2);
		}
	}
}
