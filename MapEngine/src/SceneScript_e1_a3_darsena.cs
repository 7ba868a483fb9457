/*
 * Dock arena script: after the shared foot-scene initialization it has no setup of its own. Its
 * SpawnGumboat coroutine spawns one boat from the scripted object gumboatSpawner and ties the
 * death of each passenger spawned from then on to the arena score.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Random = UnityEngine.Random;


    public class SceneScript_e1_a3_darsena : ArenaScript
    {
#pragma warning disable 0219, 0414

#pragma warning restore 0219, 0414

        // Use this for initialization
        IEnumerator Start()
        {
            // Set camera limits
            yield return base.Initialize(Globals.SceneType.FootScene);
        }

        protected override IEnumerator InitialSetup()
        {
            yield return null;
        }

        IEnumerator SpawnGumboat()
        {
            // The spawner is looked up by name only when it is not yet cached in scriptedObjects;
            // if it is still missing after the lookup, nothing spawns.
            if (!scriptedObjects.ContainsKey("gumboatSpawner"))
                FindObjectByName("gumboatSpawner", "gumboatSpawner");
            if (scriptedObjects.ContainsKey("gumboatSpawner"))
            {
                VehicleInput gumboat = scriptedObjects["gumboatSpawner"].GetComponent<VehicleSpawner>().SpawnSingle();
                if (gumboat.passengerSpawners != null)
                {
                    foreach (CharacterSpawner spawner in gumboat.passengerSpawners)
                    {
                        if (spawner != null)
                        {
                            // Handlers are attached after the boat exists, so only passengers
                            // spawned from then on are counted.
                            spawner.OnSpawn += (GameCharacter chara) => {
                                chara.OnDeath += arenaScore.RegisterKill;
                           };
                        }
                    }
                }
            }

            // Result
            yield return null;
        }
    }
