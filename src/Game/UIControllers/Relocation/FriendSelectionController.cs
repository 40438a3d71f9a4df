/*
 * Builds the relocation friend picker from a comma-separated friendIds value in the shared
 * "/dialog.relocate" context. One item prefab is loaded per id through DataManager, and each row
 * is created and added in the load callback. Choosing a row copies that friend's location, name
 * and level into target.* fields of the same context, where the relocation dialog reads target.id.
 * Close destroys all rows and drops the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.Relocation{
	public class FriendSelectionController : DialogController{
		public UILabel mFriendSelectionInstruction;
		
		public MultiStateButton mCancelButton;
		public MultiStateButton mConfirmButton;
		
		public GameObject mFriendContainer;
		public UIScrollView mScrollView;
		private const string FRIEND_PATH = "UIAssets/Prefabs/Relocation/Reloc_FriendItem.prefab";
		private const string CONTEXT_STR = "/dialog.relocate";
		private Context mContext;
		private List<FriendItem> mFriends = new List<FriendItem>();
		
		void Start(){
		
		}
		
		void Update(){
		
		}

		public void Init(){
			mContext = Context.Root.Get(CONTEXT_STR);
			CreateFriends();
			InitSelectedTarget();
		}
		
		private void CreateFriends(){
			string friendIdsStr = string.Empty;
			mContext.TryGetValue("friendIds", out friendIdsStr);
			
			string selectedID = string.Empty;
			mContext.TryGetValue("target.id", out selectedID);
			
			// Splitting an empty string yields one empty element, which the next check treats as
			// "no friends". For example, "7,9" starts two loads. The extra argument marks the id
			// equal to the stored target.id, so reopening restores the earlier choice.
			string[] friendIds = friendIdsStr.Split(',');
			if(friendIds.Length > 0 && friendIds[0] != string.Empty){
				for(int i = 0; i < friendIds.Length; i++){
					DataManager.Inst.Load<string, bool>(FRIEND_PATH, OnFriendItemLoaded, friendIds[i], (selectedID == friendIds[i]));	
				}
				mFriendSelectionInstruction.text = Context.Root.Process("[/s.relocation_instructions]");
			}else{
				mFriendSelectionInstruction.text = Context.Root.Process("[/s.relocation_nofriends]");
			}
		}
		
		private void InitSelectedTarget(){
			string selectedID = "-1";
			mContext.TryGetValue("target.id", out selectedID);
		}
		
		
		/// <summary>
		/// Results that are not a GameObject are ignored, and no row is added for that id.
		/// </summary>
		private void OnFriendItemLoaded(object obj, string id, bool sel){
			if(obj is GameObject){
				GameObject prefab = obj as GameObject;
				GameObject itemObj = NGUITools.AddChild(mFriendContainer.gameObject, prefab);
				FriendItem item = itemObj.GetComponent<FriendItem>();
				
				if(mScrollView != null)
					item.mScroller.scrollView = mScrollView;
				
				item.Init(this, id, sel);
				// Moves the new row's widgets above the dialog's current depth so it draws on top.
				NGUITools.AdjustDepth(item.gameObject, 
					NGUITools.CalculateNextDepth(this.gameObject));
				mFriends.Add(item);
			}
			
		}
		
		public void OnConfirmClick(){
			Close();
		}
		
		public void OnCancelSelectionClick(){
			// Resetting to "-1" marks that no friend is chosen. Confirm, by contrast, keeps
			// whatever target was last written.
			mContext["target.id"] = "-1";
			
			Close();

		}	
		
		public override void Close(){
			// mFriends is null after Close, so UpdateChildDepth, UpdateSelection and the load
			// callback must not run on this instance afterwards.
			if(mFriends != null){
				while(mFriends.Count > 0){
					FriendItem item = mFriends[0];
					mFriends.RemoveAt(0);
					if(item.gameObject != null){
						NGUITools.Destroy(item.gameObject);
					}
					NGUITools.Destroy(item);
					item = null;
				}
				mFriends.Clear();
				mFriends = null;
			}
			base.Close ();
		}
		
		public void UpdateChildDepth(int depth){
			for(int i = 0; i < mFriends.Count; i ++){
				NGUITools.AdjustDepth(mFriends[i].gameObject, depth);
			}
		}
		
		public void UpdateSelection(FriendItem item){
			for(int i = 0; i < mFriends.Count; i ++){
				mFriends[i].ClearState();
			}
			OnFriendItemClick(item.Id);
		}
		
		public void OnFriendItemClick(string id){
			for(int i = 0; i < mFriends.Count; i ++){
				// Every row with a matching id writes the target fields; duplicate ids just
				// rewrite the same values. Missing name, location or level entries are copied
				// through as whatever TryGetValue returns.
				if(mFriends[i].Id == id){
					Context c = mContext.Get("friendsList."+id);
					string location = string.Empty;
					string name = string.Empty;
					string level = string.Empty;
					
					c.TryGetValue("location", out location);
					c.TryGetValue("name", out name);
					c.TryGetValue("level", out level);
					
					mContext["target.id"] = id;
					mContext["target.location"] = location;
					mContext["target.name"] = name;
					mContext["target.level"] = level;
					
				}
			}
		}
	}
}
