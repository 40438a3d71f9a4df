/*
 * Asteroid object on a planet that supplies its selection effect path and gives typed access to
 * its controller.
 */
using UnityEngine;
using Lib.Core;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Game.Controllers.Meta.Planet;
using Game.Entity.Meta;
using Game.Controllers.Meta;

/**
 * RU: Астероиды на планетах
 */
public class PlanetAsteroid : MetaObject
{
    //ASTEROID EFFECT
    private static string ASTEROID_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
    protected override string SelectedEffectUrl { get { return ASTEROID_SELECTION_EFFECT; } }

    /// <summary>
    /// The "as" cast yields null when mController is not a PlanetAsteroidController, so callers
    /// must check before use.
    /// </summary>
    protected PlanetAsteroidController AsteroidController { get { return (mController as PlanetAsteroidController); } }

}
