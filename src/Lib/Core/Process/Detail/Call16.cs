using System;
using UnityEngine;

namespace Lib.Core.Process.Detail
{
	/// <summary>
	/// Call&lt;A&gt; form for seven-argument delegates. The constructor stores b through g, and
	/// Process(A) supplies the first argument at call time, invoking the delegate only when
	/// Call&lt;A&gt;.ShouldCall accepts its target.
	/// </summary>
	internal class Call16<A, B, C, D, E, F, G> : Call<A>
	{
		private Delegate<A, B, C, D, E, F, G> mFunc;

		private B mB;

		private C mC;

		private D mD;

		private E mE;

		private F mF;

		private G mG;

		public Call16(Delegate<A, B, C, D, E, F, G> fun, B b, C c, D d, E e, F f, G g)
		{
			this.mFunc = fun;
			this.mB = b;
			this.mC = c;
			this.mD = d;
			this.mE = e;
			this.mF = f;
			this.mG = g;
		}

		/// <summary>
		/// True exactly when Process would skip the call, since both use the same ShouldCall test
		/// on mFunc.Target.
		/// </summary>
		public override bool IsCallbackTargetDisposed()
		{
			return !Call<A>.ShouldCall(this.mFunc.Target);
		}

		public override void Process(A a)
		{
			if (Call<A>.ShouldCall(this.mFunc.Target))
			{
				this.mFunc(a, this.mB, this.mC, this.mD, this.mE, this.mF, this.mG);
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
			// Placeholders {2} to {7} take mB to mG, and the first argument shows as ?.
			return string.Format("{0}:{1}(?,{2},{3},{4},{5},{6},{7})", new object[]
			{
				text,
				text2,
				this.mB,
				this.mC,
				this.mD,
				this.mE,
				this.mF,
				this.mG
			});
		}
	}
}
