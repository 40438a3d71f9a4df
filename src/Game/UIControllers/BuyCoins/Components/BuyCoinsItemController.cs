/*
 * Shows one credit block in the coin dialog and reports a click on it through OnSelectCreditBlock,
 * passing the descriptor stored by Init.
 */
using Game.Descriptor.Framework;
using Game.Entity;
using Game.Utils;
using System;
using UnityEngine;

namespace Game.UIControllers.BuyCoins.Components
{
	public class BuyCoinsItemController : MonoBehaviour
	{
		[SerializeField]
		private UIWidget BonusGoldOffsetContainer;

		[SerializeField]
		private int BonusGoldOffsetAmount;

		private FrameworkCreditsBlockDescr mItemDesc;

		public event Action<FrameworkCreditsBlockDescr> OnSelectCreditBlock;

		public void Init(FrameworkCreditsBlockDescr itemDesc, bool isBonusOffer)
		{
			this.mItemDesc = itemDesc;
			// During a bonus offer, the top anchor is pushed down by the inspector offset.
			// Otherwise it is reset to 0, so an item reused after a bonus offer does not keep the
			// shift.
			if (isBonusOffer)
			{
				this.BonusGoldOffsetContainer.topAnchor.absolute = this.BonusGoldOffsetAmount;
			}
			else
			{
				this.BonusGoldOffsetContainer.topAnchor.absolute = 0;
			}
		}

		public void OnPurchaseButtonClick()
		{
			// With no subscribers, the click does nothing.
			if (this.OnSelectCreditBlock != null)
			{
				this.OnSelectCreditBlock(this.mItemDesc);
			}
		}
	}
}
