/*
 * Spins the object continuously about Axis at Speed full turns per second.
 */
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("NGUI/Tween/Tween Full Rotation")]
    public class TweenFullRotation : MonoBehaviour
    {
        public Vector3 Axis = new Vector3(0f, 0f, 1f);
        public float Speed = 1f;
        private Transform mTrans;
        float mRot = 0;

        void Start()
        {
            mTrans = transform;
            mRot = 0f;
        }

        void Update()
        {
            // E.g. Speed 0.5 at 0.1 s per frame adds 18 degrees. The angle is then wrapped into
            // 0–360 in the direction of travel, and a zero Speed disables the component after this
            // frame's rotation is set.
            mRot += 360f * Time.deltaTime * Speed;

            if (Speed > 0)
            {
                while (mRot > 360f) mRot -= 360f;
            }
            else if (Speed < 0)
            {
                while (mRot < 0f) mRot += 360f;
            }
            else
            {
                enabled = false;
            }

            mTrans.rotation = Quaternion.Euler(Axis * mRot);
        }
    }
}
