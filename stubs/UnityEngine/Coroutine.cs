// Stand-in for Unity's Coroutine and yield instructions (UnityEngine): a stack of enumerators that FrameLoop steps.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float mSeconds;

		public WaitForSeconds(float seconds)
		{
			mSeconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public void Reset()
		{
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }

		public AsyncOperation()
		{
			// Starts done, so a coroutine that yields one goes on at its next step; Unity's
			// operations stay not done until their work finishes.
			isDone = true;
		}
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour mOwner;
		internal string mMethodName;
		internal bool mDone;
		internal int mLastStepFrame = -1;
		private Stack<IEnumerator> mStack = new Stack<IEnumerator>();
		private object mWait;
		private float mResumeTime;

		internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
		{
			mOwner = owner;
			mMethodName = methodName;
			mStack.Push(root);
		}

		internal bool WaitsFor(Coroutine other)
		{
			return ReferenceEquals(mWait, other);
		}

		internal bool WaitsForEndOfFrame
		{
			get { return mWait is WaitForEndOfFrame; }
		}

		// True when the thing the coroutine yielded is over, so the next step may run.
		internal bool IsReady()
		{
			if (mWait == null)
			{
				return true;
			}
			WaitForSeconds wfs = mWait as WaitForSeconds;
			if (wfs != null)
			{
				return Time.time >= mResumeTime;
			}
			Coroutine co = mWait as Coroutine;
			if (co != null)
			{
				return co.mDone;
			}
			CustomYieldInstruction cy = mWait as CustomYieldInstruction;
			if (cy != null)
			{
				return !cy.keepWaiting;
			}
			AsyncOperation op = mWait as AsyncOperation;
			if (op != null)
			{
				return op.isDone;
			}
			return true;
		}

		// Runs the coroutine until its next yield (nested enumerators run inside it).
		internal void Step()
		{
			mLastStepFrame = Time.frameCount;
			mWait = null;
			while (!mDone)
			{
				if (mStack.Count == 0)
				{
					mDone = true;
					FrameLoop.ResumeWaiters(this);
					break;
				}
				IEnumerator top = mStack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					mDone = true;
					FrameLoop.ReportException(e);
					break;
				}
				if (!moved)
				{
					mStack.Pop();
					continue;
				}
				object cur = top.Current;
				if (cur is CustomYieldInstruction)
				{
					if (!((CustomYieldInstruction)cur).keepWaiting)
					{
						continue;
					}
					mWait = cur;
					return;
				}
				IEnumerator nested = cur as IEnumerator;
				if (nested != null)
				{
					mStack.Push(nested);
					continue;
				}
				Coroutine co = cur as Coroutine;
				if (co != null && co.mDone)
				{
					continue;
				}
				WaitForSeconds wfs = cur as WaitForSeconds;
				if (wfs != null)
				{
					mResumeTime = Time.time + wfs.mSeconds;
				}
				mWait = cur;
				return;
			}
		}
	}
}
