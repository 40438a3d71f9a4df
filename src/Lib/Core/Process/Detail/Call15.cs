using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Call&lt;A&gt; form that binds five trailing arguments, b through f, when constructed and
	/// takes a from each Process(A) call. The six-argument delegate runs only if
	/// Call&lt;A&gt;.ShouldCall accepts its target.
	/// </summary>
	internal class Call15<A, B, C, D, E, F> : Call<A>
	{
		private Delegate<A, B, C, D, E, F> mFunc;

		private B mB;

		private C mC;

		private D mD;

		private E mE;

		private F mF;

		public Call15(Delegate<A, B, C, D, E, F> fun, B b, C c, D d, E e, F f)
		{
			this.mFunc = fun;
			this.mB = b;
			this.mC = c;
			this.mD = d;
			this.mE = e;
			this.mF = f;
		}

		/// <summary>
		/// Reports the negation of the same Call&lt;A&gt;.ShouldCall check that Process applies.
		/// </summary>
		public override bool IsCallbackTargetDisposed()
		{
			return !Call<A>.ShouldCall(this.mFunc.Target);
		}

		public override void Process(A a)
		{
			if (Call<A>.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(a, this.mB, this.mC, this.mD, this.mE, this.mF);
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
			// Prints ? for a and then the five bound values in field order, e.g.
			// "T:M(?,1,2,3,4,5)".
			return string.Format("{0}:{1}(?,{2},{3},{4},{5},{6})", new object[]
			{
				text,
				text2,
				this.mB,
				this.mC,
				this.mD,
				this.mE,
				this.mF
			});
		}
	}
}
