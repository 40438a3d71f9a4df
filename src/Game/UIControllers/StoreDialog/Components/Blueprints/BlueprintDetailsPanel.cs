/*
 * A details panel for one blueprint in the store that can buy the shown blueprint through its
 * BlueprintController. Start snapshots all BlueprintControllers from the base. BuyBlueprint turns
 * the blueprint path held in mContextBlueprint into a type id and matches it against that snapshot
 * by TypeId.
 */
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{

    public class BlueprintDetailsPanel : DetailsPanel
	{    
	    public StatsList mStatsList;
	    public StatsList StatsList { get { return mStatsList; } }
	    
        /// <summary>
        /// The path of the blueprint being shown. BuyBlueprint reads this path, not the inherited
        /// path set by SetContext.
        /// </summary>
        public ContextPathComponent mContextBlueprint;
        protected BlueprintController mBlueprintController;
        private List<BlueprintController> mBlueprintControllers;

        public void Start()
        {
            // Only controllers that exist when Start runs are captured, so ones created later
            // cannot be found by FindBlueprintController.
            mBlueprintControllers = new List<BlueprintController>();
            List<BlueprintController> allControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>();
            foreach (var controller in allControllers)
            {
                mBlueprintControllers.Add(controller);
            }       
        }
        public override void SetContext(string context)
        {
            mContextPath.Path = context;
        }

        public void BuyBlueprint()
        {
            Context _objects = Context.Root.Get("objects");
            string _tag = mContextBlueprint.FullContextPath;
            // Resolves the blueprint's type through the context binding "[/<path>.type.type]",
            // giving the id compared with each controller's TypeId.
            _tag = _objects.Process(StringUtil.EmptyStringBuilder.Append("[/" + _tag + ".type.type]").ToString());
            BlueprintController controller = FindBlueprintController(_tag);
            // If no controller matches the type, the purchase request is dropped without any
            // effect.
            if (controller != null)
            {
                controller.BuyBlueprint();
            }
            
        }
        private BlueprintController FindBlueprintController(string id)
        {

            // A linear search that returns the first controller whose TypeId equals the id, or
            // null.
            for (int i = 0; i < mBlueprintControllers.Count ; i++)
            {
                var blueprintController = mBlueprintControllers[i];
                if (blueprintController.TypeId == id)
                {
                    return blueprintController;
                }
            }
            return null;
        }
    }
}
