/*
 * Acts as a page-flip controller for a scroll view that never flips: OnFlipPage always answers
 * ReturnToNormal, and Init and OnFlipComplete do nothing.
 */
using UnityEngine;

using Newtonsoft.Json;

using Lib.Core.Utils;
using Lib.Core.Process;


using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Entity;
using Assets.Game.Src.Game.Comms.Messages;
using Game.UIControllers.Common;

[RequireComponent(typeof(ContextPathComponent))]
public class RosterViewController : ContextComponent, IScrollViewPageFlipController
{
    [SerializeField]
    private GameObject RowPrefab;

    [SerializeField]
    private UITable Table;

    public void Init()
    {
    }

    /// <summary>
    /// The forward flag is ignored, so both directions get the same answer.
    /// </summary>
    public ScrollViewFlipPageResponse OnFlipPage(bool forward)
    {
        return ScrollViewFlipPageResponse.ReturnToNormal;
    }

    public void OnFlipComplete()
    {
    
    }
}
