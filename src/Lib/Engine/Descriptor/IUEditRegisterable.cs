namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// Marks objects built from descriptors that a live descriptor edit may rebuild (GfxContainer, BackgroundList).
	/// </summary>
	public interface IUEditRegisterable
	{
	}
}
