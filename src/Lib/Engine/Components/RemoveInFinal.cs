/*
 * Destroys its GameObject on the first Start, so the object does not survive into play.
 */
using UnityEngine;

namespace Lib.Engine.Components
{
    public class RemoveInFinal : MonoBehaviour
    {
        private void Start()
        {
            Destroy(gameObject);
        }
    }
}
