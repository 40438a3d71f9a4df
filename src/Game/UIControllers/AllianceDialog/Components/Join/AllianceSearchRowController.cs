/*
 * Row of the alliance search list that reports Info and Join clicks through events carrying the
 * row itself, and exposes the data context its ContextPathComponent points at.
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
using Game.Entity;
using Game.UIControllers.Common;

namespace Game.UIControllers.AllianceDialog.Components.Join {
	[RequireComponent(typeof(ContextPathComponent))]
	public class AllianceSearchRowController : MonoBehaviour {

		public event Action<AllianceSearchRowController> OnInfo;
		public event Action<AllianceSearchRowController> OnJoin;
		
		[SerializeField]
		private UIDragScrollView[] DragScrollViewComponents;
		
		private ContextPathComponent mPathComponent;
		private string mLastPath;
		private Context mLastContext;
		
		/// <summary>
		/// Fetches the ContextPathComponent on first use, then looks up the context at its full
		/// path under the root context.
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
		/// Gives every assigned drag-scroll child the list's scroll view so dragging on the row
		/// scrolls the list; null slots are skipped.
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
		
		/// <summary>
		/// Raised only when something has subscribed; the join button works the same way.
		/// </summary>
		public void OnInfoButtonClick() {
			if (OnInfo != null) {
				OnInfo(this);
			}
		}
		
		public void OnJoinButtonClick() {
			if (OnJoin != null) {
				OnJoin(this);
			}
		}
		
	}
	
}
