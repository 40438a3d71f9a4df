// Stand-in for NGUI's UIAtlas: the sprite-sheet component that UISprite.atlas refers to (its contents are art and are not loaded).
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
}
