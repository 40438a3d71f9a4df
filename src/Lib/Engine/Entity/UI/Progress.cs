/*
 * Visual whose value always reads as empty and ignores writes.
 */
using System;

namespace Lib.Engine.Entity.UI
{
	public class Progress : Visual
	{
		public Progress() : base() {
			// Nothing
		}
		
		public override string Value {
            get { return string.Empty; }
            set {}
        }
    }
}
