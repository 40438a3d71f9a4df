/*
 * Drives one selectable row in the friend-picker list. Init binds the row to that friend's context
 * entry and writes the id into it. A click calls the picker's UpdateSelection first, which clears
 * every row, and then switches this row's button to the selected state.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.Relocation{
	public class FriendItem : MonoBehaviour 
	{
		public MultiStateButton mButton;
		public ContextPathComponent mContextPath;
		public UIDragScrollView mScroller;
		public GameObject mAvatar;
		
		private const string STATE_NORMAL = "normal";
		private const string STATE_SELECTED = "selected";
		private const string CONTEXT_STR = "/dialog.relocate.friendsList.";
		private FriendSelectionController mFriendController;
		private string mId = string.Empty;
 		private Context mContext;
	
		void Start(){
		
		}
		
		void Update(){
		
		}

		
		public void Init(FriendSelectionController friendController, string id, bool selected){
			// The row's context path is the friends-list prefix plus the id. For example, id "42"
			// gives "/dialog.relocate.friendsList.42".
			StringBuilder sb = new StringBuilder(CONTEXT_STR).Append(id);
			mFriendController = friendController;
			
			string contextStr = sb.ToString();
			mContext = Context.Root.Get(contextStr);
			
			mId = id;
			mContext["id"] = id;
			mContextPath.Path = contextStr;
			
			// A preselected row goes through the same handler as a user click.
			if(selected){
				OnItemClick();
			}
		}
	
		public void OnItemClick(){
			mFriendController.UpdateSelection(this);
			// The state is set after the picker has cleared all rows, so this row ends up as the
			// only selected one.
			mButton.SetState(STATE_SELECTED);
		}
		
		public void ClearState(){
			mButton.SetState(STATE_NORMAL);
		}
		
		public string Id{
			get{
				return mId;
			}
		}
	}
}
