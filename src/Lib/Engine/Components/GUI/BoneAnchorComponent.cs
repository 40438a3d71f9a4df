/*
 * Keeps a UI object on a bone of a HUD view, plus pixel and tween offsets. Awake subscribes to the
 * root view's HUD-ready event and to screen resizes. The HUD handler looks up the bone by mHudName
 * and mBoneName, and LateUpdate moves the object onto it every frame. A zero vector means "unset"
 * throughout: a bone at the origin is ignored, and a zero mAbsoluteTweenPosition means the offsets
 * apply instead of a fixed local position.
 */
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;

namespace Lib.Engine.Components.GUI
{
    public class BoneAnchorComponent : UnityEngine.MonoBehaviour
    {
        [SerializeField]
        private string mHudName;

        [SerializeField]
        private string mBoneName;

        [SerializeField]
        private Vector3 mPixelOffset = new Vector3();

        // This is here specifically so we can update the tween end values from the editor!
        [HideInInspector]
        public Vector3 mTweenOffset = new Vector3();

        [HideInInspector]
        public Vector3 mAbsoluteTweenPosition = new Vector3();

        private Transform mAnchorBone;

        private bool mCachedPositionSet;
        private Vector3 mCachedPosition = Vector3.zero;

        /// <summary>
        /// Setting the offset repositions the object immediately by calling LateUpdate.
        /// </summary>
        public Vector3 PixelOffset
        {
            get { return mPixelOffset; }
            set { mPixelOffset = value; LateUpdate(); }
        }

        /// <summary>
        /// Screen position of the bone, or of this transform when no bone is found, projected
        /// through UICamera.currentCamera and then shifted by the pixel offset.
        /// </summary>
        public Vector3 CurrentAnchorPosition
        {
            get
            {
                if(mAnchorBone != null)
                {
                    Vector3 outPoint = UICamera.currentCamera.WorldToScreenPoint(mAnchorBone.position);
                    outPoint += mPixelOffset;
                    return outPoint;
                
                }
                else
                {
                    Vector3 outPoint = UICamera.currentCamera.WorldToScreenPoint(transform.position);
                    outPoint += mPixelOffset;
                    return outPoint;
                }
            }
        }

        private bool mConnectAnchor = true;
        public bool ConnectAnchor
        {
            get
            {
                return mConnectAnchor;
            }

            set
            {
                mConnectAnchor = value;    
            }
        }

        private void Awake()
        {
            Singleton<RootView>.Inst.OnHudReady += HandleOnHudReady;
            UICamera.onScreenResize += HandleOnScreenResize;
        }

        private void OnDestroy()
        {
            Singleton<RootView>.Inst.OnHudReady -= HandleOnHudReady;
            UICamera.onScreenResize -= HandleOnScreenResize;
        }
        
        /// <summary>
        /// Drops the cached bone position so it is re-read after the resize, then repositions at
        /// once.
        /// </summary>
        private void HandleOnScreenResize()
        {
            mCachedPositionSet = false;
            LateUpdate();
        }
        
        /// <summary>
        /// Resolves the bone only when a current view exists, and clears the cache so the next
        /// LateUpdate stores the new bone's position.
        /// </summary>
        private void HandleOnHudReady()
        {
            if (Singleton<RootView>.Inst.CurrentView != null)
            {
                mAnchorBone = Singleton<RootView>.Inst.CurrentView.GetBoneFromHud(mHudName, mBoneName);
                mCachedPositionSet = false;
            }
        }

        /// <summary>
        /// The first non-zero bone position is cached. It is used when the anchor is disconnected
        /// or the bone sits at the origin, and stays Vector3.zero if nothing was ever cached.
        /// </summary>
        private void LateUpdate()
        {
            if (mAnchorBone != null && !mCachedPositionSet && mAnchorBone.position != Vector3.zero)
            {
               mCachedPosition = mAnchorBone.position;
               mCachedPositionSet = true;
            }

            if (mAnchorBone != null && mConnectAnchor && mAnchorBone.position != Vector3.zero)
            {
                gameObject.transform.position = mAnchorBone.position;
            }
            else if(mAbsoluteTweenPosition == Vector3.zero)
            {
                gameObject.transform.position = mCachedPosition;
            }

            // The world position is set first, and the offsets are then added to localPosition;
            // e.g. mPixelOffset (10,0,0) with mTweenOffset (0,5,0) puts the object 10 right and 5
            // up of the bone in local space. A non-zero mAbsoluteTweenPosition replaces the local
            // position outright.
            if(mAbsoluteTweenPosition == Vector3.zero)
            {
                gameObject.transform.localPosition += mPixelOffset + mTweenOffset;
            }
            else
            {
                gameObject.transform.localPosition = mAbsoluteTweenPosition;
            }
        }
    }
}
