/*
 * Shows a hint animation tied to one Item, and swaps it for a marker on the drop target while that
 * item is dragged. Init collects the child tweens, subscribes to the static drag events and queues
 * the marker prefab on the tutorial layer. The load callback then binds the marker to the target
 * object. When the watched item starts a drag, this dialog hides and the marker shows. On drag
 * stop this is reversed and the tweens replay from the beginning.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.Script;
using Game.Data;
using Game.Utils;
using Game.UIControllers.TBar.Components;
using UnityEngine;

namespace Game.UIControllers.Script
{	
    public class EditEquipmentAnimationController : DialogController
    {
        [SerializeField]
        string PrefabToLoadAtTargetWhenDragging;
        
        FollowEntityDialog mTargetPrefab;
        
        UITweener[] mTweens;
        
        Item mItemController = null;
        
        bool mDragging = false;
        
		
		public void Init(GameObject from, GameObject to)
		{
			mTweens = GetComponentsInChildren<UITweener>();

			// Clearing before subscribing keeps repeated Init calls from adding the handlers
			// twice.
			ClearControllerEvents();
			
			mItemController = from.GetComponent<Item>();
			
			RegisterForControllerEvents();
			
			if (!string.IsNullOrEmpty(PrefabToLoadAtTargetWhenDragging))
			{
				UIManager.Inst.QueueDialog(
					"EditEquipmentAnimationControllerTarget", 
					PrefabToLoadAtTargetWhenDragging, 
					Call<GameObject>.Make<GameObject>(OnTargetPrefabLoad, to), 
					global::Game.Entity.RootView.LAYER_TUTORIAL,
					0);
			}
		}		
				
		protected override void OnDestroy()
		{
			base.OnDestroy();
			
			ClearControllerEvents();
			
			if (mTargetPrefab != null)
			{
				mTargetPrefab.Close();
				mTargetPrefab = null;
			}
			
			mItemController = null;
			mTweens = null;
		}
		
		private void OnTargetPrefabLoad(GameObject targetObj, GameObject to)
		{
			mTargetPrefab = targetObj.GetComponent<FollowEntityDialog>();
			DebugUtils.Assert(mTargetPrefab != null, "Target Prefab is not a FollowEntityDialog: ", PrefabToLoadAtTargetWhenDragging);
			
			mTargetPrefab.Init(null);
			mTargetPrefab.SetGameObjectTarget(to);
			// The marker may load after a drag has begun, so its visibility follows the current
			// drag state.
			mTargetPrefab.gameObject.SetActive(mDragging);			
		}
		
		private void RegisterForControllerEvents() 
		{ 
			ClearControllerEvents();
			
			Item.OnItemStartDrag += OnItemStartDrag;
			Item.OnItemStopDrag += OnItemStopDrag;
		}
		
		private void ClearControllerEvents() 
		{
			Item.OnItemStartDrag -= OnItemStartDrag;
			Item.OnItemStopDrag -= OnItemStopDrag;
		}
		
		void OnItemStartDrag(Item item, Item owner) 
		{
			if (owner != mItemController)
			{
				return;
			}
			
			mDragging = true;
			// The static events stay subscribed while this object is inactive, which is how
			// OnItemStopDrag can reactivate it.
			this.gameObject.SetActive(false);	
			
			if (mTargetPrefab != null)
			{
				mTargetPrefab.gameObject.SetActive(true);
			}
		}
		
		void OnItemStopDrag(Item item)
		{			
			// The item is not checked here. Instead, mDragging, which is set only for the watched
			// item, decides whether to respond.
			if (!mDragging)
			{
				return;
			}
			
			mDragging = false;
			this.gameObject.SetActive(true);	
			
			if (mTargetPrefab != null)
			{
				mTargetPrefab.gameObject.SetActive(false);
			}
			
			if (mTweens != null)
			{				
				foreach (UITweener tween in mTweens)
				{
					tween.ResetToBeginning();
					tween.PlayForward();
				}
			}
		}
	}
}
