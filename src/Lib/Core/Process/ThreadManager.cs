/*
 * Lets any thread queue work that must run on the main thread. Init records the calling thread as
 * the main one, so it must be called on that thread first. RunInMainThread appends to a locked
 * list, and UpdateMainThread, called from the main thread, drains the list and runs each action.
 */
namespace Lib.Core.Process
{
    using Lib.Core.Logging;
    using Lib.Core.Utils;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class ThreadManager : Singleton<ThreadManager>
    {
        private int mMainThreadId;
        private object mLock = new object();
        private List<Action> mPendingMainThreadCalls = new List<Action>();

        public ThreadManager()
        {
        }

        private static Logger log = Log.GetLoggerForClass(typeof(ThreadManager));

        public void Init()
        {
            this.mMainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void UpdateMainThread()
        {
            DebugUtils.Assert(this.IsMainThread, "Must be called from Main Thread");
            Action[] actionArray = null;
            lock (this.mLock)
            {
                if (this.mPendingMainThreadCalls.Count == 0) {
                    return;
                }
                // Copies and clears the list under the lock, then runs the actions outside it. An
                // action can therefore queue more work without blocking, and that work waits for
                // the next update.
                actionArray = this.mPendingMainThreadCalls.ToArray();
                this.mPendingMainThreadCalls.Clear();
            }

            foreach (Action act in actionArray)
            {
                try
                {
                    act();
                }
                catch (Exception exception)
                {
                    // A failing action is logged, and the rest of the batch still runs.
                    log.Remote("Critical.ThreadManager.Update", "Exception calling callback in main thread: ", exception);
                }
            }
        }

        public void RunInMainThread(Action func)
        {
            lock (this.mLock)
            {
                this.mPendingMainThreadCalls.Add(func);
            }
        }

        public bool IsMainThread
        {
            get
            {
                return (Thread.CurrentThread.ManagedThreadId == this.mMainThreadId);
            }
        }
    }
}
