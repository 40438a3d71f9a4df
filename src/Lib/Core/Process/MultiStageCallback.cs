/*
 * Runs one completion Call after several independent stages have all finished. A RootCallback
 * counts its outstanding stages. Every MultiStageCallback registers with its root when constructed
 * and reports back once when disposed. When the count reaches zero, the root leaves the static
 * pending list and processes its Call. The static debug methods read that pending list to show
 * which stages each root is still waiting on.
 */
namespace Lib.Core.Process
{
    using Lib.Core.Logging;
    using System;
    using System.Collections.Generic;

    public sealed class MultiStageCallback : Disposable
    {
        private RootCallback mOwner;
        private string mDebugName;

        private MultiStageCallback(RootCallback owner, string debugName)
        {
            mDebugName = debugName;
            this.mOwner = owner;
            // Registration happens in the constructor, so a stage is counted from the moment it
            // exists.
            this.mOwner.AddCall(this);
        }

        private static Logger log = Log.GetLoggerForClass(typeof(MultiStageCallback));

        /// <summary>
        /// Reports completion at most once, because mOwner is cleared after the first report and
        /// disposing again only repeats base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (this.mOwner != null)
            {
                this.mOwner.OnStageCompleted(this);
                this.mOwner = null;
            }
        }

        public static MultiStageDebugInfo[] GetDebugInfo() {
            MultiStageDebugInfo[] result = new MultiStageDebugInfo[RootCallback.mAllRootCalls.Count];
            for (int i = 0; i < RootCallback.mAllRootCalls.Count; i++) {
                result[i] = new MultiStageDebugInfo() {
                    RootCallName = RootCallback.mAllRootCalls[i].DebugName,
                    Children = RootCallback.mAllRootCalls[i].ChildNames,
                };
            }
            return result;
        }

        public static void LogDebugInfo() {
            log.Info("Root calls pending: ", RootCallback.mAllRootCalls.Count);
            foreach (RootCallback root in RootCallback.mAllRootCalls) {
                log.Info("Root call [", root.DebugName, "] Children(", root.NumChildren, "):");
                foreach (string child in root.ChildNames) {
                    log.Info("\t", child);
                }
            }
        }

        /// <summary>
        /// Must be called before this stage is disposed, since Dispose clears mOwner and the
        /// constructor dereferences it. Creating children first also keeps the count above zero.
        /// For example, Create gives a count of 1, two children raise it to 3, and the completion
        /// runs only after the third Dispose.
        /// </summary>
        public MultiStageCallback CreateChildCall(string debugName)
        {
            return new MultiStageCallback(this.mOwner, debugName);
        }

        /// <summary>
        /// The returned stage, named "root", is itself counted, so the caller must dispose it too
        /// or the callback never runs.
        /// </summary>
        public static MultiStageCallback Create(string debugName, Call callback)
        {
            return new MultiStageCallback(new RootCallback(callback, debugName), "root");
        }

        public static MultiStageCallback Create(string debugName, Delegate onLoad)
        {
            return Create(debugName, Call.Make(onLoad));
        }

        public static MultiStageCallback Create<B>(string debugName, Delegate<B> onLoad, B b)
        {
            return Create(debugName, Call.Make(onLoad, b));
        }

        public static MultiStageCallback Create<B, C>(string debugName, Delegate<B, C> onLoad, B b, C c)
        {
            return Create(debugName, Call.Make(onLoad, b, c));
        }

        public static MultiStageCallback Create<B, C, D>(string debugName, Delegate<B, C, D> onLoad, B b, C c, D d)
        {
            return Create(debugName, Call.Make(onLoad, b, c, d));
        }

        private sealed class RootCallback : TaldevexObject
        {
            private List<MultiStageCallback> mChildren = new List<MultiStageCallback>();
            private Call mCallOnComplete;
            private int mWaitCount = 0;
            private string mDebugName;

            internal RootCallback(Call callBack, string debugName)
            {
                mAllRootCalls.Add(this);
                this.mCallOnComplete = callBack;
                mDebugName = debugName;
            }

            /// <summary>
            /// Each root is added here on construction and removed when its count reaches zero, so
            /// the list holds only roots that are still waiting.
            /// </summary>
            internal static List<RootCallback> mAllRootCalls = new List<RootCallback>();

            internal string DebugName
            {
                get
                {
                    return mDebugName;
                }
            }

            internal int WaitingCalls
            {
                get
                {
                    return mWaitCount;
                }
            }

            internal string[] ChildNames
            {
                get
                {
                    var result = new string[mChildren.Count];
                    for (int i = 0; i < mChildren.Count; i++) {
                        result[i] = mChildren[i].mDebugName;
                    }
                    return result;
                }
            }

            internal int NumChildren
            {
                get
                {
                    return mChildren.Count;
                }
            }

            ~RootCallback()
            {
                if (RootCallback.mAllRootCalls != null) {
                    RootCallback.mAllRootCalls.Remove(this);
                }
            }
            
            /// <summary>
            /// Removes the child from the name list as well as lowering the count, so debug output
            /// shows only stages still pending. The Call is cleared after Process, so it cannot run
            /// a second time.
            /// </summary>
            internal void OnStageCompleted(MultiStageCallback child)
            {
                this.mWaitCount--;
                mChildren.Remove(child);
                if (this.mWaitCount <= 0)
                {
                    RootCallback.mAllRootCalls.Remove(this);

                    if (this.mCallOnComplete != null)
                    {
                        this.mCallOnComplete.Process();
                        this.mCallOnComplete = null;
                    }
                }
            }

            internal void AddCall(MultiStageCallback child)
            {
                this.mWaitCount++;
                mChildren.Add(child);
            }
        }

        /// <summary>
        /// Snapshot of one pending root, holding its name and the names of stages not yet disposed.
        /// </summary>
        public struct MultiStageDebugInfo {
            public string RootCallName;
            public string[] Children;
        }
    }
}
