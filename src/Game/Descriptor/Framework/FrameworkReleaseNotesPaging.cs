using Lib.Core;

namespace Game.Descriptor.Framework
{
	// The "paging" part of a release-notes answer: the ids of the previous and next notes, 0 where there is none.
	public class FrameworkReleaseNotesPaging : TaldevexObject
	{
		public int previousId;
		public int nextId;
	}
}
