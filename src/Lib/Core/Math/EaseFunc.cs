namespace Lib.Core.Math
{
	/// <summary>
	/// An easing curve: the value at time t of a change from begin by change over duration.
	/// </summary>
	public delegate float EaseFunc(float t, float begin, float change, float duration);
}
