/*
 * Shows a dialog message picked from four localized strings, chosen by a stage name passed to
 * Init.
 */
using System;
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;

public class CanRelocateBlockController : DialogController
{
    public UILabel mRelocateMessage;

    void Start()
    {

    }

    void Update()
    {
        this.gameObject.SetActive(true);
    }

    public void Init(string stage)
    {
        // Each message key is expanded through the root context's Process before it is shown. A
        // stage string other than the four listed, including null, leaves the label text as it
        // was.
        switch(stage)
        {
            case "stage1":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_blocker_text]");
                break;
            case "stage2":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage2]");
                break;
            case "stage3":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage3]");
                break;
            case "stage4":
                mRelocateMessage.text = Context.Root.Process("[/s.relocation_stage4]");
                break;
        }
    }
}
