using Lib.Core;

namespace Lib.Engine.Descriptor.UI
{
	public class HyperlinkTextDescr : TextDescr
	{
		/// <summary>
		/// Every field is kept as a raw string, ExpIndex included; nothing here parses them.
		/// </summary>
		public class Event : TaldevexObject
		{
			public string EventId;
			public string RegExp;
			public string ExpIndex;
			public string Format;
		}

		/// <summary>
		/// A hyperlink-able string will fire an event based on its respective
		/// 'EventId' defined herein when a token is hovered-over or clicked.
		/// </summary>
		public Event[] HyperlinkEvents;
		public bool TriggerHoverEvents;
	}
}
