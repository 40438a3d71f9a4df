/*
 * Buys the store package bound to this button: it reads the integer id from the bound context,
 * zero if absent, and passes it as a string to the StoreController, doing nothing when no
 * StoreController exists.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Entity.UI.UIManagement;

using Game.Entity;
using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog.Components.ResourcesProtection
{
	public class PurchaseStoreButton : MonoBehaviour
	{		
		public ContextPathComponent mContextPath;
			
		public void OnPurchaseClick()
		{
			StoreController storeController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
			if(storeController != null)
			{
				int packagNum = 0;
				Context storeItem = Context.Root.Get(mContextPath.FullContextPath);
				storeItem.TryGetValue("id", out packagNum);
				storeController.PurchaseFromStore(packagNum.ToString());
			}
		}
	}
}
