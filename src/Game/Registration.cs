/*
 * Sets up the game's data layer at startup and drives it afterwards. Init initialises the data,
 * entity and serialisable-type singletons, then fills two name tables: RegisterDescriptors maps
 * type names to descriptor classes in DescrManager, and RegisterEntities maps type names to entity
 * classes in EntityManager. Many names appear in both tables with a different class on each side,
 * such as Fleet with MetaObjectDescr and MetaFleet. Update then advances DataManager and
 * DescrManager.
 */
using Lib.Core;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Descriptor.UI;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity;
using Lib.Core.Data;
using Lib.Engine.GameData;
using Lib.Engine.Descriptor;
using Game.Descriptor;
using Game.Descriptor.Combat;
using Game.Descriptor.Meta;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Entity.Meta;
using Game.Descriptor.UIMobile;

namespace Game
{
        public static class Registration
        {
                /// <summary>
                /// DataManager receives the data path first, then EntityManager and
                /// SerializbleTypes are initialised. Both registration steps run last because they
                /// write into managers that must already be initialised.
                /// </summary>
                public static void Init(string path)
                {
                        Singleton<DataManager>.Inst.Init(path);
                        Singleton<EntityManager>.Inst.Init();
                        Singleton<SerializbleTypes>.Inst.Init();

                        RegisterDescriptors();
                        RegisterEntities();
                }

                /// <summary>
                /// Call only after Init, because both managers are initialised during Init.
                /// </summary>
                public static void Update()
                {
                        Singleton<DataManager>.Inst.Update();
                        Singleton<DescrManager>.Inst.Update();
                }

                /// <summary>
                /// Initialises DescrManager itself, then maps each name string to its descriptor
                /// class. One class can serve several names, such as SlotDescr for the four slot
                /// kinds.
                /// </summary>
                public static void RegisterDescriptors()
                {
                        Singleton<DescrManager>.Inst.Init();
                        var mgr = Singleton<DescrManager>.Inst;

                        // Several names share the generic VisualDescr, while the two shield names
                        // share ShieldComponentDescr.
                        mgr.Register<VisualDescr>("BonusNode");
                        mgr.Register<VisualDescr>("ModuleComponent");
                        mgr.Register<ShieldComponentDescr> ("ModuleShieldComponent");
                        mgr.Register<ShieldComponentDescr> ("ShieldComponent");
                        mgr.Register<VisualDescr>("ModuleTurretComponent");
                        mgr.Register<VisualDescr>("ModuleShieldEffectVisual");
                        mgr.Register<VisualDescr>("Footprint");
                        mgr.Register<FxCollectionDescr>("FxCollection");

                        // Combat descriptors
                        mgr.Register<BeamWeaponDesc>("BeamWeapon");
                        mgr.Register<SlotDescr>("ShipSlots");
                        mgr.Register<SlotDescr>("EngineSlots");
                        mgr.Register<SlotDescr>("DamageSlots");
                        mgr.Register<SlotDescr>("ModuleSlots");

                        //Views
                        mgr.Register<GameViewDescr>("GameView");
                        // PlanetView and SectorView share the plain ViewDescr, while GameView has
                        // its own GameViewDescr.
                        mgr.Register<ViewDescr>("PlanetView");
                        mgr.Register<ViewDescr>("SectorView");

                        //Dialogs
                        mgr.Register<InterfaceDescr>("ResearchDialog");
                        // These map objects share MetaObjectDescr on the descriptor side, while
                        // RegisterEntities picks a distinct entity class for many of them, e.g.
                        // Fleet becomes MetaFleet there.
                        mgr.Register<MetaObjectDescr>("Fleet");
                        mgr.Register<MetaObjectDescr>("Complex");
                        mgr.Register<MetaObjectDescr>("Asteroid");
                        mgr.Register<MetaObjectDescr>("ChildVisual");
                        mgr.Register<MetaObjectDescr>("Bookmark");

                        mgr.Register<MetaObjectDescr>("Star");
                        // In this group only Planet and MetaEffect use their own descriptor
                        // classes.
                        mgr.Register<SectorPlanetDescr>("Planet");
                        mgr.Register<MetaObjectDescr>("Artifact");
                        mgr.Register<MetaObjectDescr>("Salvage");
                        mgr.Register<MetaObjectDescr>("Base");
                        mgr.Register<MetaObjectDescr>("WarpGate");
                        mgr.Register<MetaObjectDescr>("Bookmark");
                        mgr.Register<MetaEffectDescr>("MetaEffect");
                        
                        // These three dialog names are also registered as Dialog entities in
                        // RegisterEntities.
                        mgr.Register<DialogDescr>("PlayerSettingsDialog");
                        mgr.Register<DialogDescr>("BuyConfirmationDialog");
                        mgr.Register<DialogDescr>("ResPanel");
                        mgr.Register<MobileContextMenuDescr>("MobileContextMenuDescriptor");
                        mgr.Register<ModuleFireArcDescr>("ModuleFireArc");

                        mgr.Register<ChatHyperlinkContextDataDescr>("ChatHyperlinkContextDataDescriptor");
                        mgr.Register<DataManagerOverridesDescr>("DataManagerOverrides");
                }

                /// <summary>
                /// Does not initialise EntityManager itself, so it relies on Init having already
                /// called EntityManager.Init.
                /// </summary>
                private static void RegisterEntities()
                {
                        var mgr = Singleton<EntityManager>.Inst;

                        // Entity names need not match descriptor names: Building has no descriptor
                        // entry above, while ModuleComponent and ModuleTurretComponent share the
                        // ModuleComponent class.
                        mgr.Register<Module>("Building");
                        mgr.Register<ModuleComponent>("ModuleComponent");
                        mgr.Register<ModuleComponent>("ModuleTurretComponent");
                        mgr.Register<BonusNode>("BonusNode");
                        mgr.Register<Dialog>("BuildingContextMenu");
                        mgr.Register<Dialog>("PlayerSettingsDialog");
                        mgr.Register<Dialog>("BuyConfirmationDialog");
                        mgr.Register<Dialog>("ResPanel");
                        mgr.Register<ChildVisual>("ChildVisual");
                        mgr.Register<MetaFleet>("Fleet");
                        mgr.Register<PlanetComplex>("Complex");
                        mgr.Register<PlanetAsteroid>("Asteroid");
                        mgr.Register<MetaObject>("Bookmark");
                        mgr.Register<MetaStar>("Star");
                        mgr.Register<PlanetArtifact>("Artifact");
                        mgr.Register<MetaObject>("Salvage");
                        mgr.Register<MetaBase>("Base");
                        mgr.Register<MetaPlanet>("Planet");
                        mgr.Register<WarpGate>("WarpGate");

                        mgr.Register<Ship>("Ship");
                        mgr.Register<MetaBookmark>("Bookmark");
                        mgr.Register<MetaEffect>("MetaEffect");

                        mgr.Register<Footprint>("Footprint");
                }
        }
}
