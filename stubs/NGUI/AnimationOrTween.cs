// Stand-in for NGUI's AnimationOrTween namespace: the play direction shared by tweens and UIPlayTween.
namespace AnimationOrTween
{
	public enum Direction
	{
		Reverse = -1,
		Toggle = 0,
		Forward = 1,
	}
}
