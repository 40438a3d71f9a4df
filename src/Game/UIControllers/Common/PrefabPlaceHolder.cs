/*
 * Keeps one live instance of a chosen prefab as a child of this object. RefreshPrefabInstance
 * replaces any current instance with a fresh copy of prefabTarget and carries over the old
 * instance's local position, rotation and scale. Start does this only when
 * clobberPrefabInstanceOnStart is set, and DestroyPrefabInstance removes the instance without
 * making a new one.
 */
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class PrefabPlaceHolder : MonoBehaviour
    {
	    public GameObject prefabTarget;
	    
	    [SerializeField]
	    public GameObject prefabInstance;
	    
	    [SerializeField, HideInInspector]
	    public bool clobberPrefabInstanceOnStart;

		void Start()
		{
			if (clobberPrefabInstanceOnStart)
				RefreshPrefabInstance();
		}

		void Update()
		{

		}

		public void RefreshPrefabInstance()
		{
			// These defaults are used when there is no previous instance to copy the transform
			// from.
			Vector3 pos				= Vector3.zero;
			Quaternion rot			= Quaternion.identity;
			Vector3 scale			= Vector3.one;

			// should we remove the cached prefab?
			if (prefabInstance != null)
			{
				// backup xform
				pos				= prefabInstance.transform.localPosition;
				rot				= prefabInstance.transform.localRotation;
				scale			= prefabInstance.transform.localScale;

				// delete the thing
				DestroyImmediate(prefabInstance);
				prefabInstance	= null;
			}

			// should we instance the prefab?
			if (prefabTarget)
			{
				// If prefabTarget is unset, the old instance is still destroyed and prefabInstance
				// stays null.
				prefabInstance					= Instantiate(prefabTarget) as GameObject;
				
				// The local values are written after parenting, so the saved transform is applied
				// relative to this object.
				prefabInstance.transform.parent	= transform;

				// restore xform
				prefabInstance.transform.localPosition	= pos;
				prefabInstance.transform.localRotation	= rot;
				prefabInstance.transform.localScale		= scale;
			}

		}

		public void DestroyPrefabInstance()
		{
			if (prefabInstance == null)
				return;

			DestroyImmediate(prefabInstance);
			prefabInstance			= null;
		}
    }
}
