/*
 * Represents one pickable player row. It gives its drag handles a scroll view so that dragging the
 * row scrolls the list, and it exposes the data bound at its context path. When its pick button is
 * clicked it raises OnPick with itself, which lets the owner read the row's playerId.
 */
using System;
using UnityEngine;

using Lib.Engine.Components;
using Lib.Engine.GameData;

[RequireComponent(typeof(ContextPathComponent))]
public class PlayerItemRowController : MonoBehaviour
{
    [SerializeField]
    private UIDragScrollView[] DragScrollViewComponents;

    [SerializeField]
    private UIButton PickButton;

    public event Action<PlayerItemRowController> OnPick;

    private ContextPathComponent mPathComponent;

    private string mLastPath;
    private Context mLastContext;

    public Context CurrentContext
    {
        get
        {
            // The ContextPathComponent is fetched on first access; RequireComponent makes sure the
            // object has one.
            if (mPathComponent == null)
            {
                mPathComponent = GetComponent<ContextPathComponent>();
            }
            Lib.Core.Utils.DebugUtils.Assert(mPathComponent != null);
            string newPath = mPathComponent.FullContextPath;
            if (mLastPath != newPath)
            {
                mLastContext = Context.Root.Get(newPath);
            }

            return mLastContext;
        }
    }

    public void Init(UIScrollView scrollView)
    {
        if (DragScrollViewComponents != null)
        {
            // Null entries in the array are skipped rather than assigned.
            for (int i = 0, imax = DragScrollViewComponents.Length; i < imax; ++i)
            {
                UIDragScrollView dragScrollView = DragScrollViewComponents[i];
                if (dragScrollView != null)
                {
                    dragScrollView.scrollView = scrollView;
                }
            }
        }
    }

    public void OnPickButtonClick()
    {
        if (OnPick != null)
        {
            OnPick(this);
        }
    }
}
