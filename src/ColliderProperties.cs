/*
 * Holds an inspector-set flag, AllowsZoomThrough, that other code can read but not change at
 * runtime.
 */
#region Using Statements

using UnityEngine;

#endregion

public class ColliderProperties : MonoBehaviour
{
    [SerializeField]
    private bool mAllowsZoomThrough;


    public bool AllowsZoomThrough
    {
        get
        {
            return mAllowsZoomThrough;
        }
    }

}
