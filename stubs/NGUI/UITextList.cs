// Stand-in for NGUI's UITextList: the scrolling text list component; the game only holds a reference to one.
using UnityEngine;

public class UITextList : MonoBehaviour
{
}
