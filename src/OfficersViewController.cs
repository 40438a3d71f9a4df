/*
 * Page-flip controller for a scroll view that refuses every flip: OnFlipPage answers
 * ReturnToNormal whatever the direction, while Init and OnFlipComplete do nothing.
 */
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;

using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.Entity;

[RequireComponent(typeof(ContextPathComponent))]
public class OfficersViewController : ContextComponent, IScrollViewPageFlipController {
	
	[SerializeField]
	private GameObject RowPrefab;
	
	[SerializeField]
	private UITable Table;
	
	public void Init() {
	}

	public ScrollViewFlipPageResponse OnFlipPage(bool forward) {
		return ScrollViewFlipPageResponse.ReturnToNormal;
	}
	
	public void OnFlipComplete() {
	}
	
}
