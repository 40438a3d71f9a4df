using UnityEngine;
using Lib.Core;
using Lib.Engine;
using Lib.Engine.Controllers;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Collision;
using Lib.Engine.Audio;
using Game.Controllers.Meta.Planet;
using Game.Entity.Meta;
using Game.Entity.Meta.Planet;
using Game.Controllers.Meta;
using VO;
using VCProto;
using GameHeroStates = VCProto.GameHero.ConstGameHeroState;

/**
 * RU: Астероиды на планетах
 */
public class PlanetAsteroid : MetaObject
{
    //ASTEROID EFFECT
    private static string ASTEROID_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
    protected override string SelectedEffectUrl { get { return ASTEROID_SELECTION_EFFECT; } }

    protected PlanetAsteroidController AsteroidController { get { return (mController as PlanetAsteroidController); } }

}
