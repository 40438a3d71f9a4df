/*
 * Replaces this placeholder with an instance of ChildPrefab. On Start it adds the prefab under
 * this object's parent, copies position, rotation and name, and applies ContextStr through
 * SetContext when it is non-empty; it then destroys the placeholder.
 */
using UnityEngine;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Utils/Load UI Child Prefab")]
    public class LoadChildUIPrefabComponent : MonoBehaviour
    {
        public GameObject ChildPrefab;
        public string ContextStr;

        private void Start()
        {
            GameObject child = NGUITools.AddChild(transform.parent.gameObject, ChildPrefab);
            if(child != null)
            {
                child.transform.position = transform.position;
                child.transform.rotation = transform.rotation;

                child.name = gameObject.name;

                if(!string.IsNullOrEmpty(ContextStr))
                {
                    child.SetContext(ContextStr);
                }
            }

            ChildPrefab = null;
            ContextStr = null;

            Destroy(gameObject);
        }
    }
}
