// Stand-in for NGUI's UITexture: a widget showing a texture over a UV rectangle.
using UnityEngine;

public class UITexture : UIWidget
{
	[SerializeField] private Texture mTexture;
	[SerializeField] private Rect mRect = new Rect(0f, 0f, 1f, 1f);

	public Texture mainTexture
	{
		get { return mTexture; }
		set { mTexture = value; }
	}

	public Rect uvRect
	{
		get { return mRect; }
		set { mRect = value; }
	}
}
