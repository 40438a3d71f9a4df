/*
 * Extends tab group initialisation: the base setup runs first, and only then is the serialized
 * research controller asked to initialise its breadcrumb.
 */
using UnityEngine;

namespace Game.UIControllers.Common.Tab
{
    public class ResearchTabGroupManager : TabGroupManager
    {
        [SerializeField]
        private global::Game.UIControllers.ResearchDialogV2.ResearchControllerV2 mResearchController;

        public override void Init()
        {
            base.Init();
            mResearchController.InitBreadcrumb();
        }
    }
}
