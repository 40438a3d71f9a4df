/*
 * Represents one connection to a meta map, which its owner must dispose. It holds the controller
 * weakly, so the handle does not keep the controller alive. It counts as disposed after Dispose,
 * after the controller is collected, or once the root view's meta reset count differs from the one
 * captured at creation. Disposing calls the supplied callback once with the reset id, map id and
 * connection type. A handle finalized without disposal during the same reset logs an error both
 * locally and remotely.
 */
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.Controllers
{
    public delegate void MetaConnectionHandleDisposedDelegate(int resetId, int mapId, MetaConnectionType type);

    public sealed class MetaConnectionHandle : Disposable
    {
        private int mResetId;
        private int mMapId;
        private MetaConnectionType mType;
        private System.WeakReference mController;
        private MetaConnectionHandleDisposedDelegate mOnDispose;
        private static Logger log = Log.GetLoggerForClass(typeof(MetaConnectionHandle));

        public MetaConnectionHandle(int resetId, int mapId, MetaConnectionType type, MetaController controller, MetaConnectionHandleDisposedDelegate onDispose)
        {
            mResetId = resetId;
            mMapId = mapId;
            mType = type;
            mController = new System.WeakReference(controller);
            mOnDispose = onDispose;
        }

        public override bool IsDisposed
        {
            get
            {
                // A meta reset makes every handle from an earlier reset count as disposed without
                // any call.
                return base.IsDisposed || Controller == null || Singleton<RootView>.Inst.MetaResetCount != mResetId;
            }
        }

        public MetaController Controller
        {
            get
            {
                if(mController != null)
                {
                    if(mController.IsAlive)
                    {
                        return (MetaController)mController.Target;
                    }

                    // Once the target has been collected the weak reference is dropped, so later
                    // reads return null directly.
                    mController = null;
                }
                return null;
            }
        }

        ~MetaConnectionHandle()
        {
            // After Dispose, mOnDispose is null, so only handles that were never disposed reach
            // this log.
            if (mOnDispose != null && !Game.GameHasQuit && Singleton<RootView>.Inst != null && Singleton<RootView>.Inst.MetaResetCount == mResetId)
            {
                log.Info("Meta connection handle not disposed: Map: ", mMapId, ", Type: ", mType);
                log.Remote("ERROR.MetaConnectionHandle.Destruct", "Meta connection handle not disposed");
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            if (mOnDispose != null)
            {
                // The callback is cleared before it runs, so a nested Dispose call inside it
                // cannot invoke it a second time.
                var onDispose = mOnDispose;
                mOnDispose = null;
                onDispose(mResetId, mMapId, mType);
            }

            mOnDispose = null;
            mController = null;
        }
    }
}
