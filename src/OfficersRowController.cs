/*
 * Row of the officers tab that reports Remove and Step Down clicks through events carrying the
 * row, and keeps a link to the alliance member it shows. OfficersTabContent uses that link to find
 * and replace a member's row when the rank changes.
 */
using System;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Utils;

using Game.Controllers;

using Game.AlliancePlayerPicker.AllianceDialog;
using Game.Controllers.Alliance;
using Game.Entity;
using Game.UIControllers.Common;

[RequireComponent(typeof(ContextPathComponent))]
public class OfficersRowController : MonoBehaviour {
	
	public event Action<OfficersRowController> OnRemove;
	public event Action<OfficersRowController> OnStepDown;
	
	[SerializeField]
	private UIDragScrollView[] DragScrollViewComponents;
	
	private ContextPathComponent mPathComponent;
	private string mLastPath;
	private Context mLastContext;

	private AllianceMemberController mMemberLink;

	public AllianceMemberController MemberLink {
		get { return mMemberLink; }
		set { mMemberLink = value; }
	}
	
	/// <summary>
	/// Resolves the row's data context from the ContextPathComponent's full path, fetching the
	/// component on first use.
	/// </summary>
	public Context CurrentContext {
		get {
			if (mPathComponent == null) {
				mPathComponent = GetComponent<ContextPathComponent>();
			}
			DebugUtils.Assert(mPathComponent != null);
			string path = mPathComponent.FullContextPath;
			if (mLastPath != path) {
				mLastContext = Context.Root.Get(path);
			}
			return mLastContext;
		}
	}

	/// <summary>
	/// Points every assigned drag-scroll child at the list's scroll view; null slots are skipped.
	/// </summary>
	public void Init(UIScrollView scrollView) {
		if (DragScrollViewComponents != null) {
			int x = 0;
			int y = DragScrollViewComponents.Length;
			while (y > x) {
				UIDragScrollView v = DragScrollViewComponents[x];
				if (v != null) {
					v.scrollView = scrollView;
				}
				x++;
			}
		}
	}
	
	public void OnRemoveButtonClick() {
		if (OnRemove != null) {
			OnRemove(this);
		}
	}
	
	public void OnStepDownButtonClick() {
		if (OnStepDown != null) {
			OnStepDown(this);
		}
	}
	
}
