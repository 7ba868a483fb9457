/*
 * Runs a metro platform arena where trains bring enemies in or just cross the screen. Start
 * finishes the shared foot-scene initialization, then shows warp arrows for five seconds while
 * play goes on. InitialSetup buffers one clone of each metroSpawners prefab, and
 * MetroEnemiesArrival draws from them through a sliding window held in spawnStartIndex.
 * MetroEnemiesArrival and MetroCrossing both call SpawnMetro, which hands back the first wagon and
 * the full wagon list through callbacks. One HandleMetroWagon coroutine per wagon keeps each
 * follower behind the wagon ahead and matches its animation to its speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Rewired;
using Random = UnityEngine.Random;


    public class SceneScript_e1_a5_metro : ArenaScript
    {
#pragma warning disable 0219, 0414

        /// <summary>
        /// Spawn heights for arriving enemies: the top line is used while the doors stay shut, the
        /// bottom line once they open.
        /// </summary>
        const float TOP_PLATFORM_LINE = 1f;
        const float BOTTOM_PLATFORM_LINE = -1f;

        public CharacterSpawner[] metroSpawners;
        /// <summary>
        /// Index of the first buffered spawner used by the next arrival; it moves on by two each
        /// time and is clamped to the list.
        /// </summary>
        int spawnStartIndex;
        List<CharacterSpawner> metroSpawnersInstances;

#pragma warning restore 0219, 0414

        // Use this for initialization
        IEnumerator Start()
        {
            // Set camera limits
            yield return base.Initialize(Globals.SceneType.FootScene);
            StartCoroutine(ShowWarpArrows());
        }

        protected override IEnumerator InitialSetup()
        {
            // Buffer metro spawners
            FindObjectByName("metroSpawner", "metroSpawner");
            metroSpawnersInstances = new List<CharacterSpawner>();
            foreach (CharacterSpawner spawner in metroSpawners)
            {
                metroSpawnersInstances.Add(Instantiate(spawner, Vector3.zero, Quaternion.identity, mapEngine.objectsRoot.transform));
                metroSpawnersInstances[metroSpawnersInstances.Count - 1].triggered = true; // disable automatic spawn relative trigger
            }
            yield return null;
        }

        IEnumerator MetroEnemiesArrival()
        {
            // The train sound is kept under metro_A with Side set to 2; the same instance gets a
            // cue once the doors are done.
            AudioHelper.SaveInstance("metro_A", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
            AudioHelper.GetSavedInstance("metro_A").setParameterValue("Side", 2);
            AudioHelper.GetSavedInstance("metro_A").start();

            // Show metro that arrives slowing to a stop at just right left of arena
            yield return new WaitForSeconds(2f);
            List<VehicleInput> metroWagons = null;
            VehicleInput metroEngine = null;
            // Three wagons at speed 6; the callbacks fill these locals, so the loop below polls
            // until the first wagon, the engine, exists.
            StartCoroutine(SpawnMetro("metroSpawner", 3, 6f, (VehicleInput engine) => { metroEngine = engine; }, (List<VehicleInput> wagons) => { metroWagons = wagons; }));
            while (metroEngine == null)
                yield return null;

            // Wait a frame to let both wagons awake
            yield return null;

            // Override AI and handle braking
            metroEngine.StopAllCoroutines();
            // The train brakes to a halt 4.25 units past the right edge of the background bounds.
            float stopPoint = mapEngine.backgroundBounds.bounds.max.x + 4.25f;
            float initialSpeed = metroEngine.speed;
            while (metroEngine.transform.position.x < stopPoint)
            {
                // Speed falls linearly over the last 3 units, with a floor of 0.06 so the engine
                // still reaches the stop point: with initial speed 6 it is 3 at 1.5 units away,
                // and at 0.01 units away the 0.02 result is raised to 0.06.
                metroEngine.speed = Mathf.Max(0.06f, initialSpeed * Mathf.Clamp01((stopPoint - metroEngine.transform.position.x) / 3f));
                yield return null;
            }

            // Stop
            metroEngine.currentAxis = Vector2.zero;
            metroEngine.speed = 0f;
            bool doorOpened = false;
            // The player's height picks the arrival: below y 0 the doors stay shut and each
            // wagon's masked part is hidden, otherwise the front doors open.
            if (playerCharacter.transform.position.y < 0f)
            {
                // Keep door closed, open them after frontal guard drop down in driveway
                foreach (VehicleInput wagon in metroWagons)
                {
                    if (wagon.GetComponentInChildren<MapObjectMaskedPart>() != null)
                        wagon.GetComponentInChildren<MapObjectMaskedPart>().gameObject.SetActive(false);
                }
            }
            else
            {
                // Open door side
                doorOpened = true;

                // Freeze and open side
                for (int i = 0; i < metroWagons.Count; i++)
                {
                    if (metroWagons[i] != null)
                    {
                        metroWagons[i].currentAxis = Vector2.zero;
                        // For following wagons, Idle also ends their HandleMetroWagon loop, which
                        // runs only in StraightMove.
                        metroWagons[i].currentMode = VehicleInput.ControllerMode.Idle;
                        metroWagons[i].speed = 0f;

                        // Doors
                        metroWagons[i].GetComponent<Animator>().speed = 1f;
                        metroWagons[i].GetComponent<Animator>().SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
                        metroWagons[i].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, true);
                    }
                }
                yield return new WaitForSeconds(0.55f);
            }

            // Enemies spawn
            List<GameCharacter> spawnedEnemies = new List<GameCharacter>();
            GameCharacter chara;
            int spawnCount = 0;
            // At most four buffered spawners starting at spawnStartIndex are used, fewer if the
            // list ends first.
            for (int i = spawnStartIndex; i < metroSpawnersInstances.Count && i < spawnStartIndex + 4; i++)
            {
                if (!doorOpened)
                {
                    // Alert them, they will outbound door
                    metroSpawnersInstances[i].transform.position = new Vector3(-2.75f + (spawnCount * 2), TOP_PLATFORM_LINE, 0f);
                    metroSpawnersInstances[i].spawnAngle = 270f;
                }
                else
                {
                    // Lure them back, they will step in buried and hidden, then spread
                    metroSpawnersInstances[i].transform.position = new Vector3(-2.75f + (spawnCount * 2), BOTTOM_PLATFORM_LINE, 0f);
                    metroSpawnersInstances[i].spawnAngle = 270f;
                }
                chara = metroSpawnersInstances[i].SpawnSingle();
                // Awareness of the player, and of the sidekick when one is found, is set to 1
                // before the enemy is made blind.
                chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
                if (FindSidekick() != null)
                    chara.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;
                chara.CharacterInput.Blind = true;
                spawnedEnemies.Add(chara);
                spawnCount++;
                yield return new WaitForSeconds(0.1f);
            }
            // The window moves on by two and is clamped to the last four spawners: with 8
            // instances it goes 0, 2, 4 and then stays at 4; with fewer than 4 it stays at 0.
            spawnStartIndex += 2;
            if (spawnStartIndex > metroSpawnersInstances.Count - 4)
                spawnStartIndex = metroSpawnersInstances.Count - 4;
            if (spawnStartIndex < 0)
                spawnStartIndex = 0;
            yield return new WaitForSeconds(0.55f);

            // Close
            if (doorOpened)
            {
                yield return new WaitForSeconds(0.25f);
                for (int i = 0; i < metroWagons.Count; i++)
                {
                    if (metroWagons[i] != null)
                    {
                        metroWagons[i].GetComponent<Animator>().speed = 1f;
                        metroWagons[i].GetComponent<Animator>().SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
                        metroWagons[i].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, false);
                    }
                }
            }

            AudioHelper.GetSavedInstance("metro_A").triggerCue();
            // Leave
            yield return new WaitForSeconds(1.25f);
            // The engine gains 3 units of speed per second until it is back to its speed before
            // braking, and each frame every live wagon is put in StraightMove and given the
            // engine's speed; the loop also ends if the engine is destroyed.
            while (metroEngine != null && metroEngine.speed < initialSpeed)
            {
                metroEngine.currentAxis = Vector2.right;
                metroEngine.speed += Time.deltaTime * 3f;
                for (int i = 0; i < metroWagons.Count; i++)
                {
                    if (metroWagons[i] != null)
                    {
                        if(metroWagons[i].currentMode != VehicleInput.ControllerMode.StraightMove)
                            metroWagons[i].currentMode = VehicleInput.ControllerMode.StraightMove;
                        metroWagons[i].currentAxis = Vector2.right;
                        metroWagons[i].speed = metroEngine.speed;
                    }
                }
                yield return null;
            }

            // Release enemies from scripted mode
            for (int i = 0; i < spawnedEnemies.Count; i++)
                spawnedEnemies[i].CharacterInput.RestoreFromScriptedMode();

            // Waits until the last wagon reports null, which Unity does once it is destroyed,
            // before removing the engine.
            while (metroWagons[metroWagons.Count - 1] != null)
                yield return null;
            Destroy(metroEngine.gameObject); 
        }

        IEnumerator MetroCrossing()
        {
            AudioHelper.SaveInstance("metro_intro", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_METRO));
            AudioHelper.GetSavedInstance("metro_intro").setParameterValue("Side", 0);
            AudioHelper.GetSavedInstance("metro_intro").start();
            yield return new WaitForSeconds(1f);
            List<VehicleInput> metroWagons = null;
            VehicleInput metroEngine = null;
            StartCoroutine(SpawnMetro("metroSpawner", 3, 10f, (VehicleInput engine) => { metroEngine = engine; }, (List<VehicleInput> wagons) => { metroWagons = wagons; }));
            while (metroEngine == null)
                yield return null;

            // Wait a frame to let the wagons awake
            yield return null;
            // Stopping the engine's own coroutines leaves it moving at the starting speed set by
            // SpawnMetro; the HandleMetroWagon coroutines run on this script and keep going.
            metroEngine.StopAllCoroutines();

            // Ends only once OnFinish has delivered the list, all three wagons are in it and the
            // last of them has been destroyed.
            while (metroWagons == null || metroWagons.Count < 3 || metroWagons[metroWagons.Count - 1] != null)
                yield return null;

            // Done
            Destroy(metroEngine.gameObject);
            // Fades the sound by 1 volume unit per second, clamped at 0, then frees the instance;
            // from volume 1 this takes about one second.
            float vol = 0f;
            do
            {
                AudioHelper.GetSavedInstance("metro_intro").getVolume(out vol);
                vol -= Time.deltaTime;
                if (vol < 0f) vol = 0;
                AudioHelper.GetSavedInstance("metro_intro").setVolume(vol);
                yield return null;
            } while (vol > 0f);
            AudioHelper.KillSavedInstance("metro_intro");
        }

        IEnumerator SpawnMetro(string spawnerID, int wagonsCount, float startingSpeed, System.Action<VehicleInput> OnFirstSpawn, System.Action<List<VehicleInput>> OnFinish)
        {
            List<VehicleInput> wagons = new List<VehicleInput>();
            if (scriptedObjects.ContainsKey(spawnerID))
            {
                // Clone the spawner flyweight and use its source for the train
                VehicleSpawner spawner = Instantiate(scriptedObjects[spawnerID].gameObject, scriptedObjects[spawnerID].transform.position, Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<VehicleSpawner>();
                spawner.spawnCount = wagonsCount;
                spawner.spawnDelay = 0.5f;
                spawner.OnSpawn += (VehicleInput v) => {
                    // The wagon ahead is read before this one is added, so the first wagon gets no
                    // parent; direction is 1 for a spawn angle of 0 and -1 otherwise.
                    StartCoroutine(HandleMetroWagon(v, wagons.Count > 0 ? wagons[wagons.Count - 1] : null, spawner.spawnAngle == 0f ? 1 : -1));
                    wagons.Add(v);
                    v.speed = startingSpeed;
                    if (wagons.Count == 1 && OnFirstSpawn != null)
                        OnFirstSpawn(v);
                };
                // Clearing triggered arms the clone to spawn, the reverse of the buffered
                // character spawners set in InitialSetup.
                spawner.triggered = false;
                // The clone being destroyed or deactivated marks that spawning is over, and only
                // then is the full list handed out.
                while (spawner != null && spawner.gameObject.activeSelf)
                    yield return null;
                OnFinish(wagons);
            }
        }

        IEnumerator HandleMetroWagon(VehicleInput wagon, VehicleInput parentWagon, float direction)
        {
            SpriteRenderer wagonBounds = wagon.transform.Find("Body").GetComponent<SpriteRenderer>();
            SpriteRenderer wagonBounds_parent = parentWagon != null ? parentWagon.transform.Find("Body").GetComponent<SpriteRenderer>() : null;

            // First wagon differs
            if (parentWagon != null)
                Physics2D.IgnoreCollision(wagon.footCollider, parentWagon.footCollider);
            // A follower takes its parent's current speed as its cruising speed, while the lead
            // wagon takes its own and keeps that value for its whole life.
            float cruisingSpeed = parentWagon != null ? parentWagon.speed : wagon.speed;
            if (parentWagon == null)
            {
                // The lead wagon only scales its animation: at speed 3 with cruising speed 6 the
                // animator runs at 0.5, and while the axis is zero it runs at normal speed.
                while (wagon != null && wagon.gameObject.activeSelf)
                {
                    if (wagon.currentAxis != Vector2.zero)
                        wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
                    else
                        wagon.GetComponent<Animator>().speed = 1f;
                    yield return null;
                }
            }
            else
            {
                while (wagon != null && parentWagon != null && parentWagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.StraightMove)
                {
                    // Stop to adhere
                    if ((direction > 0f && wagonBounds.bounds.max.x >= wagonBounds_parent.bounds.min.x)
                        || (direction < 0f && wagonBounds.bounds.min.x <= wagonBounds_parent.bounds.max.x))
                    {
                        wagon.speed = 0f;
                    }
                    else
                    {
                        // Otherwise the follower copies the parent's speed and remembers it as
                        // cruising speed whenever the parent is moving.
                        wagon.speed = parentWagon.speed;
                        if (parentWagon.speed > 0f)
                            cruisingSpeed = parentWagon.speed;

                        // Check if positions are good to re-adjust positions
                        if ((direction > 0f && wagonBounds_parent.bounds.center.x - wagonBounds.bounds.center.x > wagonBounds.bounds.extents.x)
                            || (direction < 0f && wagonBounds.bounds.center.x - wagonBounds_parent.bounds.center.x > wagonBounds.bounds.extents.x))
                        {
                            // When the centres drift more than half a wagon apart, the follower is
                            // placed one of its own widths behind the parent's centre: parent
                            // centre 10, width 4 and direction 1 give x 6.
                            wagon.transform.position = new Vector3(wagonBounds_parent.bounds.center.x - (wagonBounds.bounds.size.x * direction), wagon.transform.position.y, wagon.transform.position.z);
                        }
                    }
                    wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
                    yield return null;
                }
            }
            // After following ends, a surviving wagon resumes cruising speed and keeps scaling its
            // animation for as long as it stays in StraightMove.
            if (cruisingSpeed > 0f && wagon != null)
            {
                wagon.speed = cruisingSpeed;
                while (wagon != null && wagon.gameObject.activeSelf && wagon.currentMode == VehicleInput.ControllerMode.StraightMove)
                {
                    if (wagon.currentAxis != Vector2.zero)
                        wagon.GetComponent<Animator>().speed = wagon.speed / cruisingSpeed;
                    else
                        wagon.GetComponent<Animator>().speed = 1f;
                    yield return null;
                }
            }
        }

        IEnumerator ShowWarpArrows()
        {
            WarpZone BL = null;
            WarpZone BR = null;
            // Only direct children of the areas root are checked; if several share an ID, the last
            // one found wins.
            foreach (Transform child in mapEngine.areasRoot.transform)
            {
                WarpZone warp = child.GetComponent<WarpZone>();
                if (warp != null)
                {
                    if (warp.warpID == "D")
                        BR = warp;
                    else if (warp.warpID == "A")
                        BL = warp;
                }
            }
            PooledObject LA = null, RA = null;
            if (BL != null)
                LA = Tutorial.instance.ShowTempArrow(BL.transform.position + new Vector3(0f, 0f), WarpZone.FixedOutboundDirection.West);
            if (BR != null)
                RA = Tutorial.instance.ShowTempArrow(BR.transform.position + new Vector3(0f, 0f), WarpZone.FixedOutboundDirection.East);
            // Any arrows that were shown go back to the pool after five seconds.
            yield return new WaitForSeconds(5f);
            if (LA != null)
                LA.DestroyPooled();
            if (RA != null)
                RA.DestroyPooled();
        }
    }
