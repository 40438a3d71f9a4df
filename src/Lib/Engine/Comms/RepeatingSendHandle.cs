using Lib.Core.Utils;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// Identifies a message that is sent repeatingly so that it can be cleared later.
	/// </summary>
	public struct RepeatingSendHandle
	{
		public static readonly RepeatingSendHandle Empty = new RepeatingSendHandle(-1);

		private static int sUniqueId = 0;
		private static object sUniqueLock = new object();

		private int mId;

		private RepeatingSendHandle(int id)
		{
			mId = id;
		}

		/// <summary>
		/// Both Empty (-1) and a default handle (0) are invalid, since created ids start at 1.
		/// </summary>
		public bool IsValid { get { return mId > 0; } }

		public bool Matches(RepeatingSendHandle handle)
		{
			return mId == handle.mId;
		}

		public static RepeatingSendHandle Create()
		{
			int id;
			lock(sUniqueLock)
			{
				id = ++sUniqueId;
				// Catches the counter wrapping negative after int.MaxValue handles.
				DebugUtils.Assert(id > 0);
			}
			return new RepeatingSendHandle(id);
		}
	}
}
