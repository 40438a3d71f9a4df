using UnityEngine;

using Lib.Engine.Entity.Mode;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;

namespace Lib.Engine.Entity.UI
{
    /// <summary>
    /// Entity that holds a text item with tags.
    /// </summary>
	class TaggedTextList : Dialog
	{
		public TaggedTextList() : base() {
			// Nothing
		}
	}
}
