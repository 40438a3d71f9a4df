using UnityEngine;

using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Core.Utils;

namespace Game.Entity.Combat.CombatUI
{
    //Defines a capped arc used to display the component range for large modules.
    class ModuleCappedArc : Disposable, ICappedArc
    {
        /// <summary>
        /// Init the ModuleCappedArc from URL.
        /// </summary>
        public void Init(GameView gameView, string url, string viewportName)
        {
            // Until OnArcLoaded runs, mDescr is null and no mesh is built. ArcUpdate retries
            // CreateMesh on every call while mMesh is null, so the mesh appears on the first
            // update after the descriptor arrives.
            Singleton<DescrManager>.Inst.Load(url, Call<Descr>.Make(OnArcLoaded, viewportName));
        }

        /// <summary>
        /// Recieves the module desctriptor and assigns it the viewport.
        /// </summary>
        private void OnArcLoaded(Descr descr, string viewportName)
        {
            mDescr = descr as Descriptor.Combat.ModuleFireArcDescr;
            mDescr.Viewport = viewportName;
        }

        /// <summary>
        /// Sets the visibity of the arc.
        /// </summary>
        public void SetVisible(bool visible)
        {
            // The flag is kept even without a mesh, so a mesh built later can be given the same
            // visibility.
            mVisible = visible;
            if (mMesh != null)
                mMesh.Visible = visible;
        }

        /// <summary>
        /// Updates the arc given the position of the arc and the min/max ranges.
        /// </summary>
        public void ArcUpdate(float x, float y, float minRange, float maxRange)
        {
            // Captured before rebuilding because DeleteMesh resets mVisible to false; SetVisible
            // below restores it.
            bool visibleState = mVisible;
            // The mesh is rebuilt only when it is missing or a range has changed; otherwise only
            // the position moves.
            if ((mMesh == null) || (minRange != mMinRange) || (maxRange != mMaxRange))
            {
                mMinRange = minRange;
                mMaxRange = maxRange;
                CreateMesh();
                SetVisible(visibleState);
            }
            SetPosition(x, y);
        }

        /// <summary>
        /// Sets the alpha value of the arc.
        /// </summary>
        public float Alpha
        {
            set
            {
                if (mMesh == null)
                    return;

                mMesh.Alpha = value;
            }
        }

        /// <summary>
        /// Delets the mesh if it exists and resets the visivlity to false.
        /// </summary>
        private void DeleteMesh()
        {
            if (mMesh != null)
            {
                // The mesh is taken out of its viewport's atlas before disposal, mirroring the
                // AddMeshAtlasInstance in CreateMesh.
                mMesh.mViewport.RemoveMeshAtlasInstance(mMesh);
                mMesh.Dispose();
                mMesh = null;
                mVisible = false;
            }
        }

        /// <summary>
        /// Create a mesh from the loaded descriptor.
        /// </summary>
        private void CreateMesh()
        {
            if (mMesh != null) //Should be rarely used. Precaution in case a mesh already exists.
                DeleteMesh();

            // A max range of 0 or less builds no mesh, which includes the -1 that the fields hold
            // initially and after Dispose.
            if ((mMaxRange > 0) && (mDescr != null))
            {
                mMesh = mDescr.CreateMeshInstance() as global::Game.Visual.ModuleFireArcMesh;
                if (mMesh != null)
                {
                    mMesh.Init(mMinRange, mMaxRange);
                    mMesh.mViewport.AddMeshAtlasInstance(mMesh);

                    // Reapplies the cached position so a rebuilt mesh takes the last known place
                    // rather than waiting for the next ArcUpdate.
                    if (mPosition != null)
                        SetPosition(mPosition.Value.x, mPosition.Value.y);
                }
            }
        }

        /// <summary>
        /// Changes the position of the loaded mesh, if it is valid.
        /// Also stores the position to be used later if the mesh gets recreated.
        /// </summary>
        private void SetPosition(float x, float y)
        {
            mPosition = new Vector2(x, y);
            if (mMesh != null)
            {
                mMesh.Primitive.GetGameObject.transform.position = new Vector3(mPosition.Value.x, mPosition.Value.y, 0);
            }
        }

        public override void Dispose()
        {
            DeleteMesh();
            // Returns the ranges to their initial -1.
            mMinRange = -1;
            mMaxRange = -1;
            base.Dispose();
        }

        private Descriptor.Combat.ModuleFireArcDescr mDescr = null;
        private global::Game.Visual.ModuleFireArcMesh mMesh = null;
        private float mMinRange = -1;
        private float mMaxRange = -1;

        private bool mVisible = false;
        private Vector2? mPosition = null; //The position is cached to be used later if the mesh is recreated.

    }
}
