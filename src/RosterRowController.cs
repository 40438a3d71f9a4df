/*
 * Controls one roster row: it binds to an alliance member, switches between its normal action
 * buttons and the new-leader pick button, and turns each button click into an event carrying the
 * row itself. Setting Member gives the member a callback that forces this row's context to update,
 * and Destroy takes it back, so Destroy must run before the row is dropped. Drag handles get the
 * owning scroll view from Init. CurrentContext reads the data at the row's context path, which is
 * how handlers find the playerId.
 */
using System;
using UnityEngine;

using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers.Alliance;

[RequireComponent(typeof(ContextPathComponent))]
public class RosterRowController : MonoBehaviour
{
    [SerializeField]
    private UIDragScrollView[] DragScrollViewComponents;

    [SerializeField]
    private UIButton KickButton;

    [SerializeField]
    private UIWidget ButtonWidget;

    [SerializeField]
    private UIWidget ButtonNewLeader;

    [SerializeField]
    private Game.UIControllers.Common.MultiStateButton.MultiStateButton ButtonStepDown;

    public event Action<RosterRowController> OnKick;
    public event Action<RosterRowController> OnPromote;
    public event Action<RosterRowController> OnDemote;
    public event Action<RosterRowController> OnStepDown;
    public event Action<RosterRowController> OnChoose;
    public event Action<RosterRowController> OnVoteYes;
    public event Action<RosterRowController> OnVoteNo;
    public event Action<RosterRowController> OnLeave;
    public event Action<RosterRowController> OnLocate;
    public event Action<RosterRowController> OnCancel;

    /// <summary>
    /// Only the step-down button's enabled state changes here; the other widgets are untouched.
    /// </summary>
    public void SetButtonWidget(bool state)
    {
        ButtonStepDown.ButtonEnabled = state;
    }

    private ContextPathComponent mPathComponent;

    private string mLastPath;
    private Context mLastContext;

    private AllianceMemberController mMember;
    public AllianceMemberController Member
    {
        get
        {
            return mMember;
        }
        // The value must not be null, because the refresh delegate is assigned on it right away.
        // After that, the member can call back into RefreshControl to redraw this row.
        set
        {
            mMember = value;
            mMember.RefreshGameObject = new AllianceMemberController.RefreshContext(RefreshControl);
        }
    }

    public void Destroy()
    {
        if (mMember != null)
        {
            // Clearing the callback stops the member from refreshing a row that is being torn
            // down.
            mMember.RefreshGameObject = null;
        }

        mMember = null;
    }

    public void SetRowMode(AllianceRankController.DefaultLevels rank)
    {
        // Only non-leader rows move: both button groups get a left anchor of (0, 0), while a
        // leader row keeps its prefab anchors.
        if (rank != AllianceRankController.DefaultLevels.LEADER)
        {
            ButtonWidget.leftAnchor.Set(0.0f, 0.0f);
            ButtonNewLeader.leftAnchor.Set(0.0f, 0.0f);
        }
    }


    public Context CurrentContext
    {
        get
        {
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


    public void RefreshControl()
    {
        this.gameObject.ForceUpdateContext();
    }

    public void Init(UIScrollView scrollView)
    {
        if (DragScrollViewComponents != null)
        {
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

    public void ShowPickButtons(bool show)
    {
        // The two groups are exclusive. With show true the normal buttons are hidden and the
        // new-leader button appears; false reverses this.
        NGUITools.SetActive(ButtonWidget.gameObject, !show);
        NGUITools.SetActive(ButtonNewLeader.gameObject, show);
    }

    /// <summary>
    /// Each click handler raises its event with this row only when a handler is attached; with none
    /// attached, the click is ignored.
    /// </summary>
    public void OnKickButtonClick()
    {
        if (OnKick != null)
        {
            OnKick(this);
        }
    }

    public void OnPromoteButtonClick()
    {
        if (OnPromote != null)
        {
            OnPromote(this);
        }
    }

    public void OnDemoteButtonClick()
    {
        if (OnDemote != null)
        {
            OnDemote(this);
        }
    }

    public void OnStepDownButtonClick()
    {
        if (OnStepDown != null)
        {
            OnStepDown(this);
        }
    }

    public void OnChooseButtonClick()
    {
        if (OnChoose != null)
        {
            OnChoose(this);
        }
    }

    public void OnVoteYesClick()
    {
        if (OnVoteYes != null)
        {
            OnVoteYes(this);
        }
    }

    public void OnVoteNoClick()
    {
        if (OnVoteNo != null)
        {
            OnVoteNo(this);
        }
    }

    public void OnLeaveClick()
    {
        if (OnLeave != null)
        {
            OnLeave(this);
        }
    }

    public void OnLocateClick()
    {
        if (OnLocate != null)
        {
            OnLocate(this);
        }
    }

    public void OnCancelClick()
    {
        if (OnCancel != null)
        {
            OnCancel(this);
        }
    }
}
