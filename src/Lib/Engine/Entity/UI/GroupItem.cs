namespace Lib.Engine.Entity.UI
{
    /// <summary>
    /// An entity that can select / unselect itself when selected by a group.
    /// </summary>
	public class GroupItem : Visual
	{
		public GroupItem() : base() {
			// Nothing
		}
		
		/// <summary>
		/// Both are no-ops here. Subclasses such as Switch do the actual selection tracking.
		/// </summary>
		public override void Select() {
			// Nothing
		}
		
		public virtual void Unselect() {
			// Nothing
		}
	}
}
