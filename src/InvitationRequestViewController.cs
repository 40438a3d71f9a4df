/*
 * Page-flip controller that builds no rows and always answers a flip by returning the scroll view
 * to normal; Init and OnFlipComplete are empty.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Game.UIControllers.Common;
using Game.Controllers.Alliance;

[RequireComponent(typeof(Lib.Engine.Components.ContextPathComponent))]
public class InvitationRequestViewController : Lib.Engine.Components.ContextComponent, IScrollViewPageFlipController
{
    [SerializeField]
    private GameObject RowPrefab;
    [SerializeField]
    private UITable Table;

    public void Init()
    {

    }

    public ScrollViewFlipPageResponse OnFlipPage(bool forward)
    {
        return ScrollViewFlipPageResponse.ReturnToNormal;
    }

    public void OnFlipComplete()
    {

    }
}
