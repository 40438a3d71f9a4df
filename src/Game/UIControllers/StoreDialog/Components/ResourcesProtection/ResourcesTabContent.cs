/*
 * Shows the resources store tab once store data is available. If a StoreController exists, it is
 * closed and reopened so its data is refreshed; otherwise store data is requested and a loading
 * sprite is shown until RootView raises OnStoreReady. Each OnStoreDataLoaded refreshes the bound
 * context, and binding updates in turn ask the controller to reload, with mReloadingStore stopping
 * that cycle from feeding itself.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Entity.UI.UIManagement;

using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common;

using Game.UIControllers.Common.Tab;

namespace Game.UIControllers.StoreDialog.Components.ResourcesProtection
{
	public sealed class ResourcesTabContent : TabContent
	{	
		public GameObject mContent;
		public GameObject mLoadingSprite;
		public ContextBindDispatchComponent mBindDispatch;
	
		private StoreController mStoreController;
		
		private bool mReloadingStore;
		/// <summary>
		/// Time before which buy-coins clicks are ignored; the initial -1 lets the first click
		/// through.
		/// </summary>
		private float mBuyCoinsSpamProtectionTime = -1;

		private void Start()
		{
			mStoreController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
			if(mStoreController != null)
			{
				if(mStoreController.IsOpen)
				{
					mStoreController.CloseStore();
				}
			
				RegisterToStoreControllerEvents();
				RegisterToBindDispatchEvents();
				mStoreController.OpenStore();
				mLoadingSprite.SetActive(false);
			}
			else
			{
				// Removing before adding keeps a single subscription.
				Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;
				Singleton<RootView>.Inst.OnStoreReady += HandleOnStoreReady;
				Singleton<RootView>.Inst.BaseComms.Store();
				mLoadingSprite.SetActive(true);
				mContent.SetActive(false);
			}
		}
		
		private void HandleOnStoreReady()
		{
			if(mStoreController == null)
			{
				mStoreController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
			}
			
			if(mStoreController != null)
			{
				// The subscription is removed only once the controller is found; if it is still
				// missing, the handler stays for the next OnStoreReady.
				Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;
				
				RegisterToStoreControllerEvents();
				RegisterToBindDispatchEvents();
				StoreDataLoaded();
			}
		}
		
		private void OnDestroy()
		{
			Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;
			ClearBindDispatchEvents();
			if(mStoreController != null)
			{
				ClearStoreControllerEvents();
				mStoreController.CloseStore();
			}			
		}
		
		private void RegisterToStoreControllerEvents()
		{
			if(mStoreController == null)
			{
				return;
			}
			
			ClearStoreControllerEvents();
			mStoreController.OnStoreDataLoaded += StoreDataLoaded;
		}
		
		private void ClearStoreControllerEvents()
		{
			if(mStoreController == null)
			{
				return;
			}
			
			mStoreController.OnStoreDataLoaded -= StoreDataLoaded;
		}
		
		private void RegisterToBindDispatchEvents()
		{
			if(mBindDispatch == null)
			{
				return;
			}
			
			ClearBindDispatchEvents();
			mBindDispatch.OnBindUpdate += ReloadStore;
		}
		
		private void ClearBindDispatchEvents()
		{
			if(mBindDispatch == null)
			{
				return;
			}
			
			mBindDispatch.OnBindUpdate -= ReloadStore;
		}
			
		public void OnBuyCoinsButtonClick()
		{
			// Clicks are throttled to one per second: a click at 5.0 sets the limit to 6.0, a
			// click at 5.5 is ignored, and a click at 6.0 opens the dialog.
			if(mBuyCoinsSpamProtectionTime < 0 || Time.time >= mBuyCoinsSpamProtectionTime)
			{
				mBuyCoinsSpamProtectionTime = Time.time + 1.0f;
				Singleton<RootView>.Inst.OpenBuyCoinsDialog();
			}
		}
		
		private void StoreDataLoaded()
		{
			// Set while refreshing so that bind updates fired by RefreshContext do not call
			// ReloadStore and start another load.
			mReloadingStore = true;
			if(!mContent.activeSelf)
			{
				mLoadingSprite.SetActive(false);
				mContent.SetActive(true);
				mContextPath.RefreshContext();
				RegisterToBindDispatchEvents();
			}
			else
			{
				mContextPath.RefreshContext();
			}
			mReloadingStore = false;
		}

		private void ReloadStore(Context context)
		{
			if(!mReloadingStore)
			{
				// Stays true until the next StoreDataLoaded resets it, so further bind updates
				// during the reload are ignored.
				mReloadingStore = true;
				mStoreController.StoreDataChanged();
				mStoreController.OpenStore();
			}
		}
    }
}
