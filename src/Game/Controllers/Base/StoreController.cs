/*
 * Tracks whether the store dialog is open and relays store requests to the server through
 * RootView's base comms. Requests do not change local state; the response events handled in
 * DispatchEvent set IsOpen and raise OnStoreDataLoaded or OnStoreClosed. The first data load also
 * adds type references to this base's store items.
 */
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Game.Entity;

namespace Game.Controllers.Base
{
	/// <summary>
	/// Manages the store dialog associated with the base controller.
	/// </summary>
	public class StoreController : BaseObjectController
	{
		public event System.Action OnStoreDataLoaded;
		public event System.Action OnStoreClosed;
		
		private bool mStoreOpened;
		private bool mTypeDataInitialised = false;
		
		public bool IsOpen { get { return mStoreOpened; } }
		
		public override void Init (BaseController controller, string context, bool isPlacement)
		{
			base.Init (controller, context, isPlacement);
		}
		
		public override bool DispatchEvent (string[] tokens)
		{
			switch(tokens[2])
			{
			case "s":
				ResponseOnStoreDataLoaded();
				return true;
			case "sc":
				ResponseOnStoreClosed();
				return true;
			default:
				return base.DispatchEvent (tokens);
			}
		}
		
		public void ResponseOnStoreDataLoaded()
		{
			
			// Marked open only when the data response arrives, not when OpenStore sends its
			// request.
			mStoreOpened = true;

			if (!mTypeDataInitialised) 
			{
				InjectSubObjTypeInformation();	
			}

			if(OnStoreDataLoaded != null)
			{
				OnStoreDataLoaded();
			}
		}

		/// <summary>
		/// Runs once per controller: for each item under instances.base.&lt;Id&gt;.obj without its
		/// own type entry, sets type to "&gt;/objects.&lt;itemId&gt;"; when type.resource then
		/// reads non-empty, it also sets resourceType to "&gt;/objects.&lt;resource&gt;".
		/// </summary>
		private void InjectSubObjTypeInformation()
		{
			Context subObjContext = Context.Root.Get("instances.base." + Id + ".obj");

			foreach(string storeItemId in subObjContext.Keys)
			{
				Context itemContext = subObjContext.Get(storeItemId);

				// Items that already carry a raw type entry are left untouched.
				if(itemContext != null && itemContext.GetRawValue("type") == null)
				{

					// Any other key we require we could inject here in the future
					// At the time of writing "resource" is the only thing required for embedded structures
					itemContext["type"] = ">/objects." + storeItemId;

					string tempProperyHolder;

					if(itemContext.TryGetValue("type.resource", out tempProperyHolder) && !string.IsNullOrEmpty(tempProperyHolder))
						itemContext["resourceType"] =  ">/objects." + tempProperyHolder;
				}
			}
			// Set after the loop, so later loads skip the injection.
			mTypeDataInitialised = true;
		}

		public void StoreDataChanged()
		{
		}
		
		public void ResponseOnStoreClosed()
		{
			// Closed state is set before OnStoreClosed runs, so handlers see IsOpen as false.
			mStoreOpened = false;
			if(OnStoreClosed != null)
			{
				OnStoreClosed();
			}
		}
		
		public bool OpenStore()
		{
			Singleton<RootView>.Inst.BaseComms.Store();
			return false;
		}
		
		public void CloseStore()
		{
			// IsOpen stays true until the close response event arrives.
			Singleton<RootView>.Inst.BaseComms.CloseStore(Id);
		}
		
		public void PurchaseFromStore(string itemId)
		{
			Singleton<RootView>.Inst.BaseComms.PurchaseFromStore(Id, itemId);
		}
	}
}
