/*
 * Component hidden from the Add Component menu, holding a static builder and name field.
 */
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("")]
    public class ContextEditorDisplay : MonoBehaviour
    {
        static System.Text.StringBuilder sLocalStringBuilder = null;

        string mOriginalName;
    }
}
