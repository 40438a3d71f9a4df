using UnityEngine;
namespace Lib.Engine.Descriptor.UI
{
	/// <summary>
	/// Direction stays a raw string; this class checks neither it nor the paddings.
	/// </summary>
	public class ScrollBarDescr : InterfaceDescr
	{
		public bool Snap;
		public string Direction;

		public float LeftPadding;

		/// <summary>
		/// Position the marker relative to this offset from the top of the scroll bar.
		/// </summary>
		public float TopPadding;

		/// <summary>
		/// Position the marker relative to this offset from the bottom of the scroll bar.
		/// </summary>
		public float BottomPadding;
	}
}
