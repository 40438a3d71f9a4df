/*
 * Drives a HUD notification for a new-user sale. Init binds the notification to its context path,
 * takes the BuyCoinsController from RootView, and deserialises the JSON stored on the HUD item for
 * ShowBlocks. ShowBlocks copies an icon and a gpl_bonus flag into the controller's context. Update
 * keeps "nusTimeRem" current and dismisses the notification once the sale end time passes. A
 * failed response closes the notification through RootView.
 */
using Assets.Game.Src.Game.Descriptor.Framework;
using Game.Controllers.Base;
using Game.Descriptor.Framework;
using Game.Entity;
using Game.UIControllers.BuyCoins;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using UnityEngine;

namespace Game.UIControllers.BuyCoins
{
	public class NUSNotifController : NotificationItem
	{
		private const int SPLIT_GOOGLEPLUS = 7;

		/// <summary>
		/// Context paths of two objects whose icon atlas and sprite the notification shows; the
		/// second is used when the GPL bonus is active.
		/// </summary>
		private const string HULLCONTEXT_RANCOR = "/objects.HUL_REB_DPS_MET_01";

		private const string HULLCONTEXT_NAGINATA = "/objects.HUL_REB_ART_MET_04";

		public ContextPathComponent mContextPathComponent;

		public BuyCoinsController mBaseController;

		private FrameworkCreditBlockTimerFullDescr mBuyCoinsPlatformResponse;

		private bool mIsBonusOfferGPL;

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(NUSNotifController));

		public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
		{
			base.Init(item, dismissalTime, currentIndex);
			this.SetContextPath(item.ContextPath);
			this.mBaseController = Singleton<RootView>.Inst.BuyCoinsController;
			// Empty data is logged but still passed to the deserialiser.
			if (item.FrameworkResponseData == string.Empty)
			{
                NUSNotifController.log.Error("New User Sale notification created but framework data doesn't exist", new object[0]);
			}
			this.ShowBlocks(JSONUtils.DeserialiseStr<FrameworkCreditBlockTimerFullDescr>(item.FrameworkResponseData));
		}

		public void SetContextPath(string contextPath)
		{
			this.mContextPathComponent.gameObject.SetContext(contextPath);
			// Makes the notification re-read its bound values after the context path changes.
			base.gameObject.ForceUpdateContext();
		}

		protected override void Update()
		{
			base.Update();
			// Once the notification is dismissed, the countdown stops.
			if (this.mIsDismissed)
			{
				return;
			}
			if (this.mBaseController != null && this.mBuyCoinsPlatformResponse != null && this.mBuyCoinsPlatformResponse.error == 0 && this.mBuyCoinsPlatformResponse.timer_data.nus_time_remaining > 0L)
			{
				if (OSTime.GetUTCTime() >= (double)this.mBuyCoinsPlatformResponse.timer_data.nus_end_time)
				{
                    NUSNotifController.log.Info("New user sale has completed", new object[0]);
					this.Dismiss();
				}
				else
				{
					// Time left is the end time minus the current UTC time. The controller context
					// is null-checked before it is written.
					float num = (float)((double)this.mBuyCoinsPlatformResponse.timer_data.nus_end_time - OSTime.GetUTCTime());
					if (this.mBaseController.CurrentContext != null)
					{
						float num2;
						if (!this.mBaseController.CurrentContext.TryGetValue("nusTimeRem", out num2) || Mathf.Abs(num2 - num) > float.Epsilon)
						{
							this.mBaseController.CurrentContext["nusTimeRem"] = num;
						}
					}
				}
			}
		}

		private void ShowBlocks(FrameworkCreditBlockTimerFullDescr allData)
		{
			// A response that arrives while the item is dismissed or fading is ignored.
			if (this.mIsDismissed || this.mIsFading)
			{
				return;
			}
			// The response is stored even when it reports an error, because Update checks error
			// before using it.
			this.mBuyCoinsPlatformResponse = allData;
			if (allData != null && allData.error == 0)
			{
				this.mIsBonusOfferGPL = allData.timer_data.gpl_nus_bonus;
				Context currentContext = this.mBaseController.CurrentContext;
				Context context = Context.Root.Get((!this.mIsBonusOfferGPL) ? "/objects.HUL_REB_DPS_MET_01" : "/objects.HUL_REB_ART_MET_04");
				string value = string.Empty;
				string value2 = string.Empty;
				context.TryGetValue("iconAtlas", out value);
				context.TryGetValue("iconSprite", out value2);
				// Existing values are cleared before the new ones are written.
				currentContext.ClearData("iconAtlas");
				currentContext.ClearData("iconSprite");
				currentContext["iconAtlas"] = value;
				currentContext["iconSprite"] = value2;
                currentContext.ClearData("gpl_bonus");
                // Set to 1 when the GPL bonus applies and 0 otherwise.
                if (allData.timer_data.gpl_nus_bonus)
                {
                    currentContext["gpl_bonus"] = 1;
                }
                else
                {
                    currentContext["gpl_bonus"] = 0;
                }
			}
			else
			{
                NUSNotifController.log.Remote("ERROR.BuyCoins.RequestCreditBlocks", "Failed displaying credit blocks.", new object[0]);
				Singleton<RootView>.Inst.CloseNUSNotification();
			}
		}
	}
}
