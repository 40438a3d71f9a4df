/*
 * Watches pan input for a trace through the points (0, height), (width, height), (width, 0) and
 * (0, 0), in that order. A point counts once the pointer comes within mRange of it, and a release
 * resets progress. After the last point it unregisters, invokes the callback and destroys itself.
 * Init must run before any input arrives, since mPoints is null until then.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.Event;
using static Game.Game;

/// <summary>
/// Checks for a user doing gestures with the touch input so that the dialog can be closed when the maintenance page is displayed
/// </summary>
public class MaintenancePageBypass : MonoBehaviour, IKeyboardEvent, IEvent
{
    private SimpleDelayedCallback mCallback;

    private Vector2[] mPoints;

    private float mRange = 1f;
    /// <summary>
    /// -1 means no point has been reached yet; the next target is mPoints[mProgressIndex + 1].
    /// </summary>
    private int mProgressIndex = -1;

    bool IEvent.OnInputChanged(int action)
    {
        if (action == (int)GameInputMap.ACTION_TYPE.Pan)
        {
            if (Vector2.Distance(InputManager.Inst.AbsoluteCurrentPosition, mPoints[mProgressIndex + 1]) < mRange)
            {
                ++mProgressIndex;

                // Finishes when the index reaches 3, the last of the four points.
                if (mProgressIndex >= mPoints.Length - 1)
                {
                    Dispose();                       
                }
            }

            // Pan events are consumed even when the pointer is not near the target.
            return true;
        }
        else if (InputManager.Inst.IsReleaseAction())
        {
            mProgressIndex = -1;
            return true;
        }

        return false;
    }

    void IEvent.OnNGUIPress(Collider collider)
    {
       
    }

    void IEvent.OnNGUIEnd()
    {

    }

    bool IEvent.OnResize()
    {
        return false;
    }

    bool IEvent.OnDelay()
    {
        return false;
    }

    bool IEvent.OnEnter()
    {
        return false;
    }

    bool IEvent.OnLeave()
    {
        return false;
    }

    void IEvent.OnLockedUpdate()
    {
    }

    bool IEvent.OnLockRemoved()
    {
        return false;
    }

    void IEvent.OnDown()
    {

    }

    void IEvent.OnMove()
    {

    }

    void IEvent.OnUp()
    {

    }

    public void Init(SimpleDelayedCallback callback)
    {
        mCallback = callback;
        InputManager.Inst.Register(this);

        // At least 50 pixels, or one inch when the dpi is higher; 326 dpi gives 326, and an
        // unknown dpi of 0 gives 50.
        mRange = Mathf.Max(50, Screen.dpi);

        mPoints = new Vector2[]
        {
            new Vector2(0, Screen.height),
            new Vector2(Screen.width, Screen.height),
            new Vector2(Screen.width, 0),
            new Vector2(0, 0)
        };
    }

    private void Dispose()
    {
        InputManager.Inst.Unregister(this);
        mCallback.Invoke();
        Destroy(this);
    }

    public bool OnKeyDown(KeyboardEvent k)
    {
        return false;
    }

    public bool OnKeyUp(KeyboardEvent k)
    {
        return false;
    }
}
