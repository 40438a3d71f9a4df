/*
 * A card in a scrolling card dialog. It binds its GameObject to a context path, either given
 * directly or taken from an ObjectController, and raises OnCardSelected when clicked. Subclasses
 * attach controller events through the register and unregister hooks.
 */
using System;
using Game.Controllers;
using Game.UIControllers.Common.TBar;
using Lib.Core;
using UnityEngine;

namespace Game.UIControllers.Common.ScrollingCardDialog
{
	public class ScrollingCardController : MonoBehaviour
	{

		public event Action<ScrollingCardController> OnCardSelected;

		private ObjectController mController;

		private string mContextPath;

		public virtual void OnDestroy()
		{
			UnregisterControllerEvents();
		}

		public void Init(string contextPath)
		{
			mContextPath = contextPath;
			gameObject.SetContext( mContextPath );
		}

		/// <summary>
		/// Uses the controller's FullContextStr as the context path, then attaches events.
		/// </summary>
		public void Init(ObjectController controller)
		{
			mController = controller;
			Init( controller.FullContextStr );
			RegisterControllerEvents();
		}

		/// <summary>
		/// Unregisters first, so calling Init again does not attach handlers twice. Overrides
		/// should keep that call.
		/// </summary>
		protected virtual void RegisterControllerEvents()
		{
			UnregisterControllerEvents();
		}

		protected virtual void UnregisterControllerEvents()
		{
		}

		/// <summary>
		/// Raises OnCardSelected with this card; nothing happens when there are no listeners.
		/// </summary>
		private void OnCardClicked()
		{
			if( OnCardSelected != null )
			{
				OnCardSelected( this );
			}
		}
	}
}
