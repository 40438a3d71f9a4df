/*
 * Inspector-visible record of which MonoBehaviour last modified this object and which ones target
 * it; the empty AddComponentMenu name hides it from the component menu.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
    [AddComponentMenu("")]
    public class DebugContextTargetComponent : MonoBehaviour
    {
        [SerializeField]
        private MonoBehaviour LastModifiedBy;

        [SerializeField]
        private List<MonoBehaviour> TargettedBy = new List<MonoBehaviour>();
    }
}
