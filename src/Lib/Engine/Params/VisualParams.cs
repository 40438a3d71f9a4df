namespace Lib.Engine.Params
{
	/// <summary>
	/// Parameters of a 3D display: the viewport it is drawn in.
	/// </summary>
	public class VisualParams : ParamsBase
	{
		/// <summary>
		/// Name of the viewport this display is drawn in; loaded with the other parameters from
		/// Url.
		/// </summary>
		public string Viewport;
	}
}
