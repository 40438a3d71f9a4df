/*
 * Draws the firing range of one module-mounted component as an arc in the given viewport, with a
 * second arc on the radarships viewport. Init picks the arc type by the module's footprint: a 2x2
 * module gets a ModuleCappedArc built from a mesh descriptor, and any other size gets a CappedArc
 * built from circle and cap shapes. OnUpdate, driven by ModuleCombatUI, moves both arcs to the
 * module's offset position and passes on the weapon's current minimum and maximum range. For a
 * component that is not a weapon, OnUpdate does nothing, so its arcs are never positioned.
 */
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.GameData;
using Game.Entity.Combat.CombatUI;
using Game.Controllers.Interfaces;
using Lib.Core.Utils;
using UnityEngine;
using Game.Entity;
using Game.Entity.Base;

namespace Game.Entity.Combat.CombatUI
{
    //Used by the ModuleCombatUI component.
    public class ModuleComponentUI : Disposable, IModuleCombatUI
    {
        private const float CIRC_MAX_RANGE_ARC_WIDTH = 1.0f; //Affects the size of the max range

        private Module mTargetModule = null;
        private GameView mGameView = null;

        /// <summary>
        /// Typed as the interface so either arc type fits; the code uses SetVisible, Alpha and
        /// ArcUpdate through it.
        /// </summary>
        private ICappedArc mCappedArc = null;
        private ICappedArc mCappedArcRadar = null;

        private IWeaponComponentController mWeaponController = null;

        /// <summary>
        /// Turns the ModuleComponentUI on or off.
        /// Simply toggles the visibility of the arcs.
        /// </summary>
        public bool Visible
        {
            set
            {
                if (mCappedArc != null)
                    mCappedArc.SetVisible(value);

                if (mCappedArcRadar != null)
                    mCappedArcRadar.SetVisible(value);
            }
        }

        /// <summary>
        /// Sets the alpha value of the arc.
        /// </summary>
        public float Alpha
        {
            set
            {
                if (mCappedArc != null)
                    mCappedArc.Alpha = value;

                if (mCappedArcRadar != null)
                    mCappedArcRadar.Alpha = value;
            }
        }

        /// <summary>
        /// Init the ModuleComponentUI
        /// </summary>
        public void Init(Module targetModule, GameView gameView, IComponentController component, string viewport)
        {
            mGameView = gameView;
            mTargetModule = targetModule;

            // Only an exact 2 by 2 grid takes the rectangular mesh; 1x1, 3x3 or 2x1 modules use
            // the circle.
            bool useRect = (targetModule.GridSize.x == 2 && targetModule.GridSize.y == 2);
            string path = "ui/shapes/modulecombatui/";

            // The enemy_ prefix, as in ui/shapes/modulecombatui/enemy_module_firearc_unity.txt,
            // applies only in a CombatView whose combat module controller reports a participant
            // index other than 0.
            if((gameView is CombatView) && (targetModule.Controller is global::Game.Controllers.Combat.CombatModuleController) 
               && ((((global::Game.Controllers.Combat.CombatModuleController)targetModule.Controller).ParticipantIndex) != 0))
                path += "enemy_";

            if (useRect)
            {
                ModuleCappedArc arc = new ModuleCappedArc();
                arc.Init(mGameView, path + "module_firearc_unity.txt", viewport);
                mCappedArc = arc;
            }
            else
            {
                CappedArc arc = new CappedArc();
                mCappedArc = arc;
                // Subscribing before init means the completed load calls OnUpdate, which places
                // the arc without waiting for ModuleCombatUI's next update.
                arc.OnLoadComplete += OnUpdate;
                arc.init(mGameView, path, "circle.txt", "arccap.txt", viewport);
                arc.NumQuads = 70;
            }

            // The radar arc is always a CappedArc using the circle shapes, whatever the module
            // size, and unlike the main arc it has no load hook.
            CappedArc arcRadar = new CappedArc();
            arcRadar.NumQuads = 70;
            arcRadar.init(mGameView, path, "circle.txt", "arccap.txt", "radarships");
            mCappedArcRadar = arcRadar;

            //Check that the component is actually a weaponComponent.
            mWeaponController = component as IWeaponComponentController;
        }

        public override void Dispose()
        {
            base.Dispose();
            SafeDispose(ref mCappedArc);
            SafeDispose(ref mCappedArcRadar);
        }

        public void OnUpdate()
        {
            IWeaponComponentController tWpController = mWeaponController;
            if (tWpController != null)
            {
                // The offset returned for the module's grid size is added to its position for both
                // arcs.
                Vector2 isoOffs = mGameView.Iso.getIsoOffsetFromSize(mTargetModule.GridSize);
                

                // For a ModuleCappedArc, ArcUpdate rebuilds the mesh only when the minimum or
                // maximum range changes; otherwise it just moves the mesh.
                mCappedArc.ArcUpdate(  mTargetModule.Pos.x + isoOffs.x,
                                                                 mTargetModule.Pos.y + isoOffs.y,
                                                                 tWpController.RangeMin,
                                                                 tWpController.RangeMax );
                mCappedArcRadar.ArcUpdate(  mTargetModule.Pos.x + isoOffs.x,
                                            mTargetModule.Pos.y + isoOffs.y,
                                            tWpController.RangeMin,
                                            tWpController.RangeMax );
            }
        }
    }
}
