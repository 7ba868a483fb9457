/*
 * Starts the scene as a FootScene through the base initializer, adds no setup of its own, and can
 * clone the uzi powerup at a given position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SceneScript_e1_l4_3_metro : SceneScript
{
    public PickablePowerup_Weapon powerup_uzi;

    IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
    }

    protected override IEnumerator InitialSetup()
    {
        yield return null;
    }

    PickablePowerup_Weapon spawnUzi(Vector2 position)
    {
        // The clone gets no rotation and is parented under the map engine's objects root.
        return Instantiate<PickablePowerup_Weapon>(powerup_uzi, position, Quaternion.identity, mapEngine.objectsRoot.transform);
    }
}
