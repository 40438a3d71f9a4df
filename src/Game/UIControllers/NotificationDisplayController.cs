/*
 * Shows HUD notifications as a vertical stack of items, driven by a HUDNotificationManager set
 * through Manager. Creation is asynchronous. CreateNotificationAtIndex records the item's id and
 * target slot as pending and starts a prefab load. OnNotificationLoaded then places the item at
 * that slot, unless the pending entry was cleared in the meantime. ShiftToIndex slides a shown
 * item or retargets a pending one. PurgeItemsNotIn destroys items absent from the given list and
 * drops all pending loads. Manager must be set before Visible is assigned, before
 * CreateNotificationAtIndex and before OnShow, because each calls the manager.
 */
using System.Collections.Generic;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.PlayerFeed;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers
{
		public class NotificationDisplayController : DialogController
		{
				private const int POS_VERTICAL_BUFFER = 8;
				private const int POS_INDENT = 0;	
				private const int POS_HEIGHT = 50;

				private static Logger log = Log.GetLoggerForClass (typeof (HUDNotificationManager));

				private HUDNotificationManager mHUDNotificationManager;
				private bool mVisible = false;
				/// <summary>
				/// Gates DebugLogMItems output. Nothing in this class sets it to true.
				/// </summary>
				private bool mLogStatus = false;
				private List<NotificationItem> mItems = new List<NotificationItem> ();
				/// <summary>
				/// Ids whose prefab load is in progress. Each id has its target slot in
				/// mPendingSlots.
				/// </summary>
				private List<string> mPendingIds = new List<string> ();
				private Dictionary<string, int> mPendingSlots = new Dictionary<string, int> ();

				#region Monobehaviour functions

				private void Start ()
				{

				}

				private void Update ()
				{	
				}

				#endregion

				#region Public functions

				public void Init ()
				{
				}

				public HUDNotificationManager Manager {
						set { 
								mHUDNotificationManager = value;
						}
				}
				public void DisposeItem (string id)
				{
						bool removed = false;

						// Walks backwards so RemoveAt does not skip entries, and stops after the
						// first match. Null entries met before that are removed along the way.
						for (int i = mItems.Count - 1; !removed && i >=0; i--)
						{
								NotificationItem displayItem = mItems[i];
								if (displayItem == null)
								{
									mItems.RemoveAt(i);
								}
								else if (displayItem.Item.ID == id)
								{
									log.Info("Disposing notication. ID: ", id, ", NoteType: ", displayItem.Item.NoteType, ", Message: ", displayItem.Item.Message, ", MessageTarget: ", displayItem.Item.MessageTarget);
									removed = true;
									mItems.RemoveAt (i);
									NGUITools.Destroy (displayItem.gameObject);
								}
						}
				}

				public bool Visible {
						get {
								return mVisible;
						}
						set {				
								mVisible = value;
								// Throws NullReferenceException if Manager was never set.
								mHUDNotificationManager.HUDReady = mVisible;
						}
				}

				public int GetIndexOfNotification (HUDNotificationItem item)
				{
						for (int i = 0; i < mItems.Count; i++) {
								if (mItems [i].Item == item) {
										return mItems [i].CurrentIndex;
								}
						}
						// Returns -1 for an item that is not shown, including one still loading.
						return -1;
				}

				public void ShiftToIndex (HUDNotificationItem item, int index)
				{
						DebugLogMItems ("Pre-shifting " + item.ID + "msg target: " + item.MessageTarget);
						for (int i = 0; i < mItems.Count; i++) {
								if (mItems [i].Item == item) {
										// A shown item slides to the new slot. A pending item just
										// gets its target slot updated so it spawns there. An
										// unknown item is ignored.
										mItems [i].SlideToIndex (index, IndexToPos (index));
										DebugLogMItems ("Post-shifting found item " + item.ID + "msg target: " + item.MessageTarget + " from index: " + mItems [i].CurrentIndex + " to index: " + index);
										return;
								}	
						}
						DebugLogMItems ("Post-shifting not found: " + item.ID + "msg target: " + item.MessageTarget);
						for (int i = 0; i < mPendingIds.Count; i++) {
								if (mPendingIds [i] == item.ID) {
										mPendingSlots [item.ID] = index;
										return;
								}	
						}
						DebugLogMItems ("Post-shifting STILL not found: " + item.ID + "msg target: " + item.MessageTarget);
				}

				public void PurgeItemsNotIn (List<HUDNotificationItem> currentItems)
				{
						DebugLogMItems ("Pre-purge");

						List<NotificationItem> pendingRemoval = new List<NotificationItem> ();
						for (int i = 0; i < mItems.Count; i++) {
								// Membership is tested with List.Contains against the manager's
								// current items.
								if (!currentItems.Contains (mItems [i].Item)) {
										pendingRemoval.Add (mItems [i]);
								}
						}
						for (int i = pendingRemoval.Count - 1; i >= 0; i--) {
								NotificationItem remItem = pendingRemoval[i];
								if (remItem != null)
								{
									mItems.Remove (remItem);
									NGUITools.Destroy (remItem.gameObject);
									NGUITools.Destroy (remItem);
								}
						}
						pendingRemoval.Clear ();
						pendingRemoval = null;

						// Clearing the pending slots makes any load still in flight discard its
						// result in OnNotificationLoaded.
						if (mPendingIds.Count > 0) {
								mPendingSlots.Clear ();
								mPendingIds.Clear ();
						}


						DebugLogMItems ("Post-purge");
				}

				private void DebugLogMItems (string reference)
				{
						if (! mLogStatus) {
								return;
						}

						for (int i = 0; i < mItems.Count; i++) {
								log.Debug (reference, ") mItems[", i, "]=", mItems [i].ToDEBUGString ());
						}

				}

				public void CreateNotificationAtIndex (HUDNotificationItem item, int index)
				{
						// A repeat request for the same id only replaces the target slot. If the
						// load is already pending, no second load starts.
						if (mPendingSlots.ContainsKey (item.ID)) {
								mPendingSlots.Remove (item.ID);
						}
						mPendingSlots.Add (item.ID, index);

						if (mPendingIds.Contains (item.ID)) {
								return;
						}

						Singleton<DataManager>.Inst.Load<HUDNotificationItem> (item.PrefabPath, OnNotificationLoaded, item);
						mPendingIds.Add (item.ID);

						mHUDNotificationManager.DEBUGSnapshot ("Create notification :" + item.ID + " at index" + index);
				}

				private void OnNotificationLoaded (object obj, HUDNotificationItem item)
				{
						// was the notification for this item cleared?
						if (!mPendingSlots.ContainsKey (item.ID)) {
								obj = null;
								return;
						}

						// A result that is not a GameObject creates nothing, but the pending entry
						// is still cleared below.
						if (obj is GameObject) {
								int index = mPendingSlots [item.ID];
								GameObject prefab = ((GameObject)obj);
			
								GameObject go = NGUITools.AddChild (gameObject, prefab);			
								NotificationItem notification = go.GetComponent<NotificationItem> ();		
								notification.Init (item, POS_VERTICAL_BUFFER, index);
			
								UnityEngine.Vector3 goPos = new UnityEngine.Vector3 (0, IndexToPos (index), 0);

								notification.transform.localPosition = goPos;
								mItems.Add (notification);
						}
		
						mPendingIds.Remove (item.ID);		
						mPendingSlots.Remove (item.ID);

						mHUDNotificationManager.DEBUGSnapshot ("Notification loaded :" + item.ID);		
				}

				private float IndexToPos (int index)
				{
						// Slots step down by 58 units from -158. Index 0 is -158, and index 2 is
						// -(158 + 58*2) = -274.
						return -1f * (158f + (POS_HEIGHT + POS_VERTICAL_BUFFER) * index);
				}

				protected override void OnShow ()
				{
						for (int i = 0; i < mItems.Count; i++) {
								// Activation times are reset before the manager decides which
								// notifications to display.
								mItems [i].ResetActivationTime ();
						}
						mHUDNotificationManager.DisplayAppropriateNotifications ();
						base.OnShow ();
				}

				public void DEBUGSnapshot ()
				{
						log.Info ("------ mController->mPendingIds");
						log.Info ("------");
						for (int i = 0; i < mPendingIds.Count; i++) {
								int targIndex = -1;
								// TryGetValue sets targIndex to 0 when the id has no slot, so a
								// missing slot logs as 0, not -1.
								mPendingSlots.TryGetValue (mPendingIds [i], out targIndex);
								log.Info ("------ index: ", i, " - id: ", mPendingIds [i], " target id: ", targIndex);
						}
						log.Info ("------");
						log.Info ("------ mController-> mItems");
						log.Info ("------");
						for (int i = 0; i < mItems.Count; i++) {
								log.Info ("------ index: ", i, " - id: ", mItems [i].ToDEBUGString ());
						}
						log.Info ("------");		
				}

				#endregion
		}
}
