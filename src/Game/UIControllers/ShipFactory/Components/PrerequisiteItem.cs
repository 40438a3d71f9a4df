/*
 * Binds a prerequisite row to two context paths, one for its base data and one for its detail
 * view, both set together in Init.
 */
using UnityEngine;
using Lib.Engine.Components;

namespace Game.UIControllers.ShipFactory.Components
{
	public class PrerequisiteItem : MonoBehaviour {
		
		public ContextPathComponent mBasePath;

        public ContextPathComponent mItemDetailsPath;
		public void Init(string path, string detailspath)
		{
            mItemDetailsPath.Path = detailspath;
			mBasePath.Path = path;
		}
	}
}
