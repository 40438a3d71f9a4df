/*
 * A slot group that fills in dynamically. Awake collects its PlaceHolderSlot children and Start
 * collects its ItemSlot children. Slots whose widget depth is below the depth passed to Init are
 * shifted up. As RemovePlaceHolder destroys each placeholder, the group tracks what remains. Once
 * every placeholder is gone it sets Initialised and raises OnInitComplete. Init needs to run
 * before Start, otherwise AdjustSlotDepth uses the default depth of 0.
 */
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.Common.TBar
{
	public class DynamicSlotGroup : SlotGroup
	{
		public GameObject mItemPrefab;
		public ContextPathComponent mMassBar;

		protected ItemScrollerManager mItemScroller;

		/// <summary>
		/// Raised once, when the last placeholder has been removed.
		/// </summary>
		public event System.Action OnInitComplete;

		protected PlaceHolderSlot[] mPlaceholder;
		protected int mNextAvailDepth;

		public bool Initialised = false;

		protected override void Awake()
		{
			InitPlaceholders();		
		}

		protected override void Start()
		{
			InitSlots();
		}

		/// <summary>
		/// Only gathers placeholders when none are assigned yet, so an array set earlier is kept.
		/// </summary>
		protected void InitPlaceholders()
		{
			if ( mPlaceholder == null || mPlaceholder.Length < 1 )
			{
				mPlaceholder = GetComponentsInChildren<PlaceHolderSlot>();
			}
		}

		protected void InitSlots()
		{
			if ( mPlaceholder == null || mSlots.Length < 1 )
			{
				mSlots = GetComponentsInChildren<ItemSlot>();
				AdjustSlotDepth();
			}
		}

		public virtual void Init( ItemScrollerManager itS, int nextDepth )
		{
			mNextAvailDepth = nextDepth;
			mItemScroller = itS;
		}

		/// <summary>
		/// Example: a slot at depth 2 with mNextAvailDepth 10 is shifted by 10 to depth 12. Slots
		/// already at or above 10 are left as they are.
		/// </summary>
		protected void AdjustSlotDepth()
		{
			for(int i = 0; i < mSlots.Length ; i++)
			{
				var widget = mSlots[i].GetComponent<UIWidget>();
				if ( widget.depth < mNextAvailDepth )
				{
					NGUITools.AdjustDepth( widget.gameObject, mNextAvailDepth );
				}
			}
		}

		/// <summary>
		/// Nulls and destroys the matching entry, then checks whether any entries remain. The same
		/// pass does both, so removing the last one completes initialisation.
		/// </summary>
		public void RemovePlaceHolder( PlaceHolderSlot ph )
		{
			var allNull = true;

			for ( int i = 0; i < mPlaceholder.Length; i++ )
			{
				if ( mPlaceholder[ i ] == ph )
				{
					mPlaceholder[ i ] = null;
					NGUITools.Destroy( ph.gameObject );
				}
				if ( mPlaceholder[ i ] != null )
				{
					allNull = false;
				}
			}

			if ( allNull )
			{
				// Dropping the array marks that every placeholder is gone.
				mPlaceholder = null;
				Initialised = true;
				if ( OnInitComplete != null )
				{
					OnInitComplete();
				}
			}
		}
	}
}
