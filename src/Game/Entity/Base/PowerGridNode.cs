using UnityEngine;

namespace Game.Entity.Base
{
	// A powered building's footprint in the power grid's path search (PowerGrid.GeneratePaths). Nodes
	// form doubly linked lists through Next/Prev: null-terminated lists of sources and unpowered
	// buildings, and, while the search collects the equally cheapest candidates, a circular one.
	// The link counts are the cost of the best path found so far from a power source to this node.
	public class PowerGridNode
	{
		private Rect mArea;

		public PowerGridNode(Rect area)
		{
			mArea = area;
		}

		// the building's grid area (x, y, width, height in grid cells)
		public Rect Area
		{
			get { return mArea; }
		}

		public Module Building { get; set; }

		public PowerGridNode Next { get; set; }

		public PowerGridNode Prev { get; set; }

		// the node that powers this one on the chosen path
		public PowerGridNode Parent { get; set; }

		// the nodes within powered distance (a singly linked list)
		public PowerGridLink Neighbours { get; set; }

		public int DirectLinks { get; set; }

		public int AirLinks { get; set; }

		public int DiagonalAirLinks { get; set; }

		public int BlockedLinks { get; set; }

		// puts this node in front of list (which may be null) and returns this node, the new head
		public PowerGridNode InsertBefore(PowerGridNode list)
		{
			Next = list;
			Prev = null;
			if (list != null)
			{
				Prev = list.Prev;
				if (list.Prev != null)
				{
					list.Prev.Next = this;
				}
				list.Prev = this;
			}
			return this;
		}

		// takes this node out of its list and returns the node that followed it
		public PowerGridNode Remove()
		{
			PowerGridNode next = Next;
			if (Prev != null)
			{
				Prev.Next = Next;
			}
			if (Next != null)
			{
				Next.Prev = Prev;
			}
			Next = null;
			Prev = null;
			return next;
		}

		// opens a circular list just before this node, which becomes the head of a null-terminated list
		public PowerGridNode BreakBefore()
		{
			if (Prev != null)
			{
				Prev.Next = null;
				Prev = null;
			}
			return this;
		}
	}
}
