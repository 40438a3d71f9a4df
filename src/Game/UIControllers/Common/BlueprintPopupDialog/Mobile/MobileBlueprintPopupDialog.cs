/*
 * A dialog that shows one blueprint. Init points the object's context at the controller's context
 * path and passes the controller to the blueprint item view. It also subscribes to the static
 * buy-all event, so the dialog closes once all pieces are bought. OnDestroy removes that
 * subscription.
 */
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.ShipFactory.Components.Mobile;
using Game.UIControllers.ShipFactory.Components;
using Game.Controllers.Base;

namespace Game.UIControllers.Common.BlueprintPopupDialog.Mobile
{
	public class MobileBlueprintPopupDialog : DialogController
	{
		[SerializeField]
		private MobileBlueprintItem mBlueprintItem;

		private BaseObjectController mItemController;
		
		public void Init( BlueprintController controller )
		{
			gameObject.SetContext( controller.FullContextStr );
			mBlueprintItem.SetController( controller );

			BuyBlueprint.OnBuyAllBlueprintPieces += OnBuyAllBlueprintPieces;
		}

		protected override void OnDestroy()
		{
			BuyBlueprint.OnBuyAllBlueprintPieces -= OnBuyAllBlueprintPieces;
		}

		private void OnBuyAllBlueprintPieces()
		{
			Close();
		}
	}
}
