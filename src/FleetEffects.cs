/*
 * Keeps a selection rectangle over one fleet while it is selected. Select turns selection on, runs
 * one Update so the rectangle is sized and placed, and only then shows the dialog. Each frame
 * after that, Update shrinks the rectangle as the scroll camera zooms and pins it to the fleet's
 * world position.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Utils;
using Lib.Engine.Event;

public class FleetEffectsController : DialogController
{
    public const int DEFAULT_SIZE = 128;
	public UISprite SelectionRectangle;
    private bool mSelected;
    private Game.Entity.Meta.MetaFleet mTargetFleet;
	
    
    public Game.Entity.Meta.MetaFleet Target
    {
        set { mTargetFleet = value; }
    }

	// Use this for initialization
    protected override void Awake()
	{
        // The dialog starts hidden, but the rectangle child is made active now, so showing the
        // dialog is enough to reveal it.
        NGUITools.SetActive(gameObject, false);
		NGUITools.SetActive(SelectionRectangle.gameObject, true);
	}

    public void Select()
	{
        mSelected = true;
        // Update runs first so the rectangle is not drawn for a frame at a stale size or position.
        Update();
        Show();
	}

    public void Deselect()
	{
	    mSelected = false;
        Hide();
	}

    public override void Show()
	{
        // Show does nothing unless Select has set mSelected, so a plain Show call cannot reveal
        // the rectangle.
        if (mSelected)
        {
            base.Show();
        }
	}

    public override void Hide()
	{
        base.Hide();
	}

	void Update()
	{
		if (mSelected && mTargetFleet != null && Singleton<RootView>.Inst.CurrentView.ScrollCamera != null)
		{
			// The size is DEFAULT_SIZE divided by one plus the zoom, cut down to an int: zoom 0
			// gives 128, zoom 1 gives 64 and zoom 3 gives 32.
			SelectionRectangle.height = (int) (DEFAULT_SIZE/(1f + Singleton<RootView>.Inst.CurrentView.ScrollCamera.GetZoom()));
			SelectionRectangle.width  = (int) (DEFAULT_SIZE/(1f + Singleton<RootView>.Inst.CurrentView.ScrollCamera.GetZoom()));
			NGUIHelper.AttachToWorldPosition(SelectionRectangle.gameObject, mTargetFleet.Pos);
		}
	}
}
