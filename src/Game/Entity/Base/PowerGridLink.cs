namespace Game.Entity.Base
{
	// A neighbour of a PowerGridNode: the node, the gap between the two footprints in cells, whether it
	// is diagonal, and what stands in the gap. Links form a singly linked list through Next.
	public class PowerGridLink
	{
		// what fills the gap between two buildings, the strongest obstacle first: a minefield allows no
		// connection; a bonus node is bridged by a power arm instead of a power line
		public enum BlockedTypes
		{
			NotBlocked = 0,
			NoConnection = 1,
			BlockedPowerArm = 2,
			Max = 3,
		}

		private PowerGridNode mNode;
		private int mDistance;
		private bool mDiagonal;
		private BlockedTypes mBlocked;

		public PowerGridLink(PowerGridNode node, int distance, bool diagonal, BlockedTypes blocked)
		{
			mNode = node;
			mDistance = distance;
			mDiagonal = diagonal;
			mBlocked = blocked;
		}

		public PowerGridNode Node
		{
			get { return mNode; }
		}

		public int Distance
		{
			get { return mDistance; }
		}

		public bool Diagonal
		{
			get { return mDiagonal; }
		}

		public BlockedTypes Blocked
		{
			get { return mBlocked; }
		}

		public PowerGridLink Next { get; private set; }

		// puts this link in front of list (which may be null) and returns this link, the new head
		public PowerGridLink InsertBefore(PowerGridLink list)
		{
			Next = list;
			return this;
		}

		// takes this link out of its list, given the link before it (null for the head), and returns
		// the link that followed it
		public PowerGridLink Remove(PowerGridLink previous)
		{
			PowerGridLink next = Next;
			if (previous != null)
			{
				previous.Next = next;
			}
			Next = null;
			return next;
		}
	}
}
