namespace Lib.Engine.Graphics.Keyframer
{
	/// <summary>
	/// Something a GfxKeyframer animates: it receives the interpolated result for each target of the keyframe set.
	/// </summary>
	public interface IKeyframeTarget
	{
		void ApplyKeyframerResult(GfxKeyframeTarget target, GfxKeyframer.Result result);
	}
}
