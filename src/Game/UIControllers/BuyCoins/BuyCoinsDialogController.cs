/*
 * Runs the coin purchase dialog. Init creates a platform controller and asks it to load credit
 * blocks. ShowBlocks fills one context node and one item per block, and a click on an item starts
 * a purchase. While mPlatformProcessing is set, Update polls the purchase status each frame and
 * passes it to OnStatusMessage, which starts a timeout on completion, closes the dialog on cancel,
 * or restores the offer on reset. Update also counts down a new-user sale and closes the dialog
 * when it ends; disposal of the base controller closes the dialog too.
 */
using System.Collections;
using Game.Controllers.Base;
using Game.Descriptor.Framework;
using Game.Entity;
using Game.UIControllers.BuyCoins.Components;
using Game.UIControllers.BuyCoins.Platform;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using System.Linq;
using UnityEngine;

namespace Game.UIControllers.BuyCoins
{
	public sealed class BuyCoinsDialogController : DialogController
	{
		/// <summary>
		/// Maximum number of items shown; ShowBlocks drops any blocks after the fifth.
		/// </summary>
		private const int MAX_NUM_ITEMS = 5;

		/// <summary>
		/// Seconds to wait after a completed purchase before the transaction is cancelled.
		/// </summary>
		private const float TOPUP_TIMEOUT_DURATION = 30f;

		private const int SPLIT_GOOGLEPLUS = 7;

		[SerializeField]
		private UIGrid ItemGrid;

		[SerializeField]
		private GameObject ItemPrefab;

		[SerializeField]
		private GameObject BonusOfferSection;

		[SerializeField]
		private UILabel StatusLabel;

		[SerializeField]
		private GameObject BonusOfferSectionGPL;

		/// <summary>
		/// Set while a purchase is running on the platform side; Update polls the status only while
		/// it is true.
		/// </summary>
		private bool mPlatformProcessing;

		private bool mIsBonusOffer;

		private bool mIsBonusOfferGPL;

		/// <summary>
		/// True from a block click until a reset. It pauses the sale countdown in Update and gates
		/// ResetTransaction.
		/// </summary>
		private bool mProcessingPayment;

		/// <summary>
		/// Whether the dialog was opened for a transaction; CancelTransaction does nothing
		/// otherwise.
		/// </summary>
		private bool mIsTransaction;

		private BuyCoinsItemController[] mItems;

		private BuyCoinsController mBaseController;

		private BuyCoinsPlatformController mPlatformController;

		private FrameworkTopupFullDescr mBuyCoinsPlatformResponse;

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BuyCoinsDialogController));

		public override bool IsDisposed
		{
			get
			{
				// A dialog whose base controller is gone counts as disposed, so a late ShowBlocks
				// callback and Update both stop early.
				return base.IsDisposed || this.mBaseController == null;
			}
		}

		protected override void OnDestroy()
		{
			// Coroutines are stopped first so the topup timeout cannot fire on a destroyed dialog.
			base.StopAllCoroutines();
			base.OnDestroy();
			// A transaction still open when the dialog goes away is cancelled.
			this.CancelTransaction();
			this.ClearControllerEvents();
			this.mBaseController = null;
			this.mBuyCoinsPlatformResponse = null;
			Disposable.SafeDispose<BuyCoinsPlatformController>(ref this.mPlatformController);
		}

		public void Init(BuyCoinsController controller, bool isTransaction)
		{
			DebugUtils.Assert(!(controller == null));
			if (this.BonusOfferSection != null)
			{
				this.BonusOfferSection.SetActive(false);
			}
			if (this.BonusOfferSectionGPL != null)
			{
				this.BonusOfferSectionGPL.SetActive(false);
			}
			// Any platform controller left from an earlier Init is disposed before a new one is
			// made.
			Disposable.SafeDispose<BuyCoinsPlatformController>(ref this.mPlatformController);
			this.mPlatformController = BuyCoinsPlatformController.CreateController(this);
			this.mBuyCoinsPlatformResponse = null;
			this.ClearControllerEvents();
			this.mBaseController = controller;
			this.RegisterForControllerEvents();
			this.mIsTransaction = isTransaction;
			base.gameObject.SetContext(this.mBaseController.FullContextStr);
			// The context shows the loading state until ShowBlocks finishes, and processing is
			// cleared for a fresh purchase.
			this.mBaseController.CurrentContext["loading"] = 1;
			this.mBaseController.CurrentContext["processing"] = 0;
			// Loading is asynchronous, with ShowBlocks as the callback, so the callback may run
			// after the dialog has closed.
			this.mPlatformController.LoadBlocks(Call<FrameworkTopupFullDescr>.Make(new Lib.Core.Process.Delegate<FrameworkTopupFullDescr>(this.ShowBlocks)));
		}

		private void RegisterForControllerEvents()
		{
			if (this.mBaseController == null)
			{
				return;
			}
			// Removing the handler before adding it keeps a single subscription even if
			// registration runs twice.
			this.ClearControllerEvents();
			this.mBaseController.OnDisposed += new System.Action(this.OnControllerDisposed);
		}

		private void ClearControllerEvents()
		{
			if (this.mBaseController == null)
			{
				return;
			}
			this.mBaseController.OnDisposed -= new System.Action(this.OnControllerDisposed);
		}

		private void OnControllerDisposed()
		{
			BuyCoinsDialogController.log.Info("Base controller has been disposed", new object[0]);
			this.ClearControllerEvents();
			this.mBaseController = null;
			// Closing here stops the dialog from acting on a controller that no longer exists.
			base.Close();
		}

		private void ShowBlocks(FrameworkTopupFullDescr allData)
		{
			if (this.IsDisposed)
			{
				return;
			}
			// A null, failed or empty response goes to the else branch, which logs a remote error
			// and closes the dialog.
			if (allData != null && allData.error == 0 && allData.topup_data.credit_blocks != null && allData.topup_data.credit_blocks.Length != 0)
			{
				this.mBuyCoinsPlatformResponse = allData;
				FrameworkCreditsBlockDescr[] creditBlocks = allData.topup_data.credit_blocks;
				// Only the first five blocks are used, so a response with seven blocks shows items
				// 0 to 4.
				if (creditBlocks.Length > 5)
				{
					creditBlocks = (from item in creditBlocks.Take(5)
					select item).ToArray<FrameworkCreditsBlockDescr>();
				}
				// A bonus offer is active while the new-user sale has time left; the GPL variant
				// also needs the gpl_nus_bonus flag.
				this.mIsBonusOffer = (allData.topup_data.nus_time_remaining > 0L);
				this.mIsBonusOfferGPL = (this.mIsBonusOffer && allData.topup_data.gpl_nus_bonus);
				Context currentContext = this.mBaseController.CurrentContext;
				Context context = currentContext.Get("coinItems");
				int currentNeed;
				if (!currentContext.TryGetValue("need", out currentNeed))
				{
					// Without a "need" value, -1 is used, so every block with a total of zero or
					// more counts as enough.
					currentNeed = -1;
				}
				int currentBalance;
				if (!currentContext.TryGetValue("cur", out currentBalance))
				{
					currentBalance = 0;
				}
				int num = creditBlocks.Length;
				this.mItems = new BuyCoinsItemController[num];
				for (int i = 0; i < num; i++)
				{
					string text = i.ToString();
					FrameworkCreditsBlockDescr frameworkCreditsBlockDescr = creditBlocks[i];
					Context context2 = context.Get(text);
					context2["need"] = currentNeed;
					// Icons are numbered from 1, so block 0 uses icon 1.
					context2["icon"] = i + 1;
					context2["coins"] = frameworkCreditsBlockDescr.total;
					context2["beforeBonus"] = frameworkCreditsBlockDescr.credits;
					context2["bonus"] = frameworkCreditsBlockDescr.bonus;
					// Set to 1 when the block cannot cover the need: with need 500, a total of 400
					// gives 1 and a total of 600 gives 0.
					context2["isNotEnough"] = ((frameworkCreditsBlockDescr.total >= currentNeed) ? 0 : 1);
					context2["isMostPopular"] = frameworkCreditsBlockDescr.most_popular;
					context2["isMostBestValue"] = frameworkCreditsBlockDescr.best_value;
					if (Game.Inst.PlatformComms.PlatformType == com.belvora.net.proto.SocialNetwork.GOOGLE_PLUS)
					{
						// On GOOGLE_PLUS the cost gets " USD" appended, so 4.99 becomes "4.99
						// USD"; on other platforms the raw cost is stored.
						context2["price"] = StringUtil.EmptyStringBuilder.Append(frameworkCreditsBlockDescr.cost).Append(" USD").ToString();
					}
					else
					{
						context2["price"] = frameworkCreditsBlockDescr.cost;
					}
					// The sale description wins over a per-block bonus, and the plain description
					// is used only when neither applies.
					if (this.mIsBonusOffer)
					{
						if (this.mIsBonusOfferGPL)
						{
							context2["desc"] = "[/s.coin_store_credits_desc_with_ship_promotion_gpl]";
						}
						else
						{
							context2["desc"] = "[/s.coin_store_credits_desc_with_ship]";
						}
					}
					else if (frameworkCreditsBlockDescr.bonus > 0)
					{
						context2["desc"] = "[/s.coin_store_credits_desc_with_bonus]";
					}
					else
					{
						context2["desc"] = "[/s.coin_store_credits_desc]";
					}
					GameObject gameObject = NGUITools.AddChild(this.ItemGrid.gameObject, this.ItemPrefab);
					NGUITools.AdjustDepth(gameObject, NGUITools.CalculateNextDepth(this.ItemGrid.gameObject));
					gameObject.name = text;
					// Each item binds to the context node named by its index, which is the node
					// filled above.
					gameObject.SetContext(text);
					this.mItems[i] = gameObject.GetComponent<BuyCoinsItemController>();
					this.mItems[i].Init(frameworkCreditsBlockDescr, this.mIsBonusOffer);
					this.mItems[i].OnSelectCreditBlock += new System.Action<FrameworkCreditsBlockDescr>(this.OnCreditBlockSelected);
				}
				this.ItemGrid.repositionNow = true;
				// At most one of the two bonus sections is shown, chosen by the GPL flag.
				this.BonusOfferSection.SetActive(this.mIsBonusOffer && !this.mIsBonusOfferGPL);
				this.BonusOfferSectionGPL.SetActive(this.mIsBonusOffer && this.mIsBonusOfferGPL);
				this.mBaseController.CurrentContext["loading"] = 0;
			}
			else
			{
				BuyCoinsDialogController.log.Remote("ERROR.BuyCoins.RequestCreditBlocks", "Failed displaying credit blocks.", new object[0]);
				base.Close();
			}
		}

		private void OnCreditBlockSelected(FrameworkCreditsBlockDescr obj)
		{
			this.mProcessingPayment = true;
			string paramString;
			// Missing values fall back to "-1" for the transaction id and null for the key passed
			// to StartPurchase.
			if (!this.mBaseController.CurrentContext.TryGetValue("trans_id", out paramString))
			{
				paramString = "-1";
			}
			string transactionKey;
			if (!this.mBaseController.CurrentContext.TryGetValue("cur", out transactionKey))
			{
				transactionKey = null;
			}
			if (this.mPlatformController.StartPurchase(obj, paramString, transactionKey))
			{
				this.mPlatformProcessing = true;
				this.mBaseController.CurrentContext["processing"] = 1;
				// The bonus sections are hidden while a payment is in progress; ResetTransaction
				// shows them again.
				this.BonusOfferSection.SetActive(false);
				this.BonusOfferSectionGPL.SetActive(false);
			}
			else
			{
				BuyCoinsDialogController.log.Warn("Failed to purchase coins, PlatformComms.RequestPurchaseCoins returned false", new object[0]);
				// If the platform refuses to start the purchase, any open transaction is cancelled
				// and the dialog closes.
				this.CancelTransaction();
				base.Close();
			}
		}

		public void OnStatusMessage(PurchaseStatus purchaseStatus)
		{
			// Polling stops for every status except PENDING, which turns it back on so Update asks
			// again next frame.
			this.mPlatformProcessing = false;
			switch (purchaseStatus)
			{
			case PurchaseStatus.COMPLETED:
				BuyCoinsDialogController.log.Info("Transaction completed, waiting for base update", new object[0]);
				// A completed purchase keeps the dialog open while it waits for the base update.
				// If that takes longer than 30 seconds, the timeout cancels the transaction.
				this.StartTimeout();
				break;
			case PurchaseStatus.CANCELLED:
				BuyCoinsDialogController.log.Info("Transaction cancelled", new object[0]);
				this.CancelTransaction();
				base.Close();
				break;
			case PurchaseStatus.RESET:
				BuyCoinsDialogController.log.Info("Transaction reset", new object[0]);
				this.ResetTransaction();
				break;
			case PurchaseStatus.PENDING:
				this.mPlatformProcessing = true;
				break;
			default:
				BuyCoinsDialogController.log.Fatal("Unknown status: ", new object[]
				{
					purchaseStatus
				});
				break;
			}
		}

		public void OnCompleted()
		{
			// The base controller may already be gone when the platform reports completion.
			if (this.mBaseController != null)
			{
				this.mBaseController.CompletedTransaction();
			}
		}

		private void CancelTransaction()
		{
			// A transaction is cancelled only if its id is above zero and the dialog was opened as
			// a transaction.
			if (this.mIsTransaction && this.mBaseController != null && this.mBaseController.GetCurrentTransactionId() > 0)
			{
				this.mBaseController.CancelCurrentTransation();
			}
		}

		private void ResetTransaction()
		{
			if (this.mProcessingPayment)
			{
				this.mProcessingPayment = false;
				this.mBaseController.CurrentContext["processing"] = 0;
				this.BonusOfferSection.SetActive(this.mIsBonusOffer && !this.mIsBonusOfferGPL);
				this.BonusOfferSectionGPL.SetActive(this.mIsBonusOffer && this.mIsBonusOfferGPL);
				// Also stops any running topup timeout.
				base.StopAllCoroutines();
			}
		}

		private void StartTimeout()
		{
			// Any earlier timeout is stopped first, so only one timer runs.
			base.StopAllCoroutines();
			base.StartCoroutine("TopupTimeoutCoroutine");
		}

		private IEnumerator TopupTimeoutCoroutine()
		{
			BuyCoinsDialogController.log.Info("Starting topup timeout", new object[0]);
			yield return new WaitForSeconds(30f);
			BuyCoinsDialogController.log.Error("Topup has timed out", new object[0]);
			// After a timeout the dialog stays open; only the transaction is cancelled.
			this.CancelTransaction();
		}

		private void Update()
		{
			if (this.IsDisposed)
			{
				return;
			}
			// The sale countdown runs only while no payment is in progress and the loaded response
			// reports time remaining.
			if (!this.mProcessingPayment && this.mBaseController != null && this.mBuyCoinsPlatformResponse != null && this.mBuyCoinsPlatformResponse.error == 0 && this.mBuyCoinsPlatformResponse.topup_data.nus_time_remaining > 0L)
			{
				if (OSTime.GetUTCTime() >= (double)this.mBuyCoinsPlatformResponse.topup_data.nus_end_time)
				{
					BuyCoinsDialogController.log.Info("New user sale has completed", new object[0]);
					this.CancelTransaction();
					base.Close();
				}
				else
				{
					// Time left is the end time minus the current UTC time; for example, end 1000
					// and now 940 give 60.
					float num = (float)((double)this.mBuyCoinsPlatformResponse.topup_data.nus_end_time - OSTime.GetUTCTime());
					float num2;
					// The context value is written when it is missing or differs from the new
					// value by more than float.Epsilon.
					if (!this.mBaseController.CurrentContext.TryGetValue("nusTimeRem", out num2) || Mathf.Abs(num2 - num) > float.Epsilon)
					{
						this.mBaseController.CurrentContext["nusTimeRem"] = num;
					}
				}
			}
			if (this.mPlatformProcessing && this.mPlatformController != null)
			{
				// Each frame's status is passed straight to OnStatusMessage.
				PurchaseStatus purchaseStatus = this.mPlatformController.GetPurchaseStatus();
				this.OnStatusMessage(purchaseStatus);
			}
			if (this.StatusLabel != null)
			{
				string purchaseStatusLabel = this.mPlatformController.GetPurchaseStatusLabel();
				// The label text is replaced only when the platform's status text changes.
				if (purchaseStatusLabel != this.StatusLabel.text)
				{
					this.StatusLabel.text = purchaseStatusLabel;
				}
			}
		}
	}
}
