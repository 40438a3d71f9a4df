/*
 * Row component for one join request: it resolves its data context from the ContextPathComponent's
 * full path and raises OnAccept or OnDecline with itself when its buttons are clicked.
 */
using Game.UIControllers.AllianceDialog.Components;
using UnityEngine;
using Game.Entity;
using Game.Controllers.Alliance;
using Assets.Game.Src.Game.Comms.Messages;

[RequireComponent(typeof(Lib.Engine.Components.ContextPathComponent))]
public class InvitationRequestRowController : MonoBehaviour
{
    [SerializeField]
    private UIDragScrollView[] DragScrollViewComponents;
    private Lib.Engine.Components.ContextPathComponent mPathComponent;
    private string mLastPath;
    private Lib.Engine.GameData.Context mLastContext;

    /// <summary>
    /// The path component is looked up on first use; the context is fetched from the root for the
    /// current path whenever that path differs from mLastPath.
    /// </summary>
    public Lib.Engine.GameData.Context CurrentContext
    {
        get
        {
            if (mPathComponent == null)
            {
                mPathComponent = GetComponent<Lib.Engine.Components.ContextPathComponent>();
            }
            Lib.Core.Utils.DebugUtils.Assert(mPathComponent != null);
            string p = mPathComponent.FullContextPath;
            if (mLastPath != p)
            {
                mLastContext = Lib.Engine.GameData.Context.Root.Get(p);
            }
            return mLastContext;
        }
    }

    /// <summary>
    /// Points each drag-scroll component at the given scroll view so that dragging the row scrolls
    /// the list; a null array or null entries are skipped.
    /// </summary>
    public void Init(UIScrollView scrollView)
    {
        if (DragScrollViewComponents != null)
        {
            for (int i = 0, length = DragScrollViewComponents.Length; i < length; ++i)
            {
                UIDragScrollView dsv = DragScrollViewComponents[i];
                if (dsv != null)
                {
                    dsv.scrollView = scrollView;
                }
            }
        }
    }

    /// <summary>
    /// The tab content subscribes to these events; a click with no subscriber does nothing.
    /// </summary>
    public event System.Action<InvitationRequestRowController> OnAccept;
    public event System.Action<InvitationRequestRowController> OnDecline;

    public void OnAcceptButtonClick()
    {
        if (OnAccept != null)
        {
            OnAccept(this);
        }
    }

    public void OnDeclineButtonClick()
    {
        if (OnDecline != null)
        {
            OnDecline(this);
        }
    }
}
