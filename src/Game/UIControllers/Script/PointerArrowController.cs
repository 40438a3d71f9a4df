/*
 * Keeps an animated pointer arrow on a UI target. SetTargetObj stores the target, offset and
 * direction, finds the camera for the target's layer and plays the matching animator state.
 * LateUpdate then places the arrow at the centre of the target's absolute widget bounds, plus the
 * offset passed through that camera's transform.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Game.Utils;

namespace Game.UIControllers.Script
{
    public class PointerArrowController : MonoBehaviour
    {
		public Animator Animator;
		public UISprite ArrowSprite;

		private GameObject mTargetObj;
		private Camera mCam;
		
		
		public enum ArrowDirection
		{
			Down = 1,
			Up = 2,
			Right = 3,
			Left = 4
		}

		ArrowDirection ArrowDir = ArrowDirection.Down;
		
		Vector3 mOffset = Vector3.zero;	

		void Start () {
		}
		
		public void SetTargetObj(GameObject target, Vector3 localOffset, ArrowDirection direction)
		{
			// A null target is ignored, and any previous target stays tracked.
			if (target == null)
			{
				return;
			}

			mTargetObj = target;
			ArrowDir = direction;
			mOffset = localOffset;
			
			// The camera must be found before UpdatePosition, which uses it on every call.
			mCam = NGUITools.FindCameraForLayer(mTargetObj.layer);

			switch (ArrowDir)
			{
				case ArrowDirection.Down:
					{
						Animator.Play("ArrowDown", 0);
						break;
					}
				case ArrowDirection.Left:
					{
						Animator.Play("ArrowLeft", 0);
						break;	
					}
				case ArrowDirection.Right:
					{
						Animator.Play("ArrowRight", 0);
						break;	
					}
				case ArrowDirection.Up:
					{
						Animator.Play("ArrowUp", 0);
						break;	
					}
			}		
			
			UpdatePosition();
		}
		
		void SetArrowRotation(float rotation)
		{
			Quaternion quat = Quaternion.Euler(0.0f, 0.0f, rotation);
			ArrowSprite.transform.localRotation = quat;
		}

		void LateUpdate()
		{
			UpdatePosition();
		}
		
		void UpdatePosition()
		{
			// Without a target, the arrow stays where it is.
			if (mTargetObj == null)
			{
				return;
			}
			
			Bounds bounds = NGUIMath.CalculateAbsoluteWidgetBounds(mTargetObj.transform);			
			gameObject.transform.position = bounds.center + mCam.transform.TransformPoint(mOffset);
		}
    }
}
