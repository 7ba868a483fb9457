/*
 * Runs a dock scene in which a tram rolls down into the map once the player or sidekick comes
 * near, unloads enemies through a staged two-character conversation, and then releases the map's
 * remaining spawners. Start runs the steps strictly in order: base initialization, waiting for and
 * braking the tram, the tram enemy sequence, and finally the exit and spawner release. The tram
 * reference and its starting height are set in the InitialSetup override, and the coroutines read
 * them afterwards. HandleTramCollision is subscribed to the tram's collision event and runs
 * alongside the coroutines, smashing covers, deleting weapon powerups and killing characters under
 * a moving tram.
 */
using UnityEngine;
using System.Collections;
using ArtificialIntelligence.DataStructures;
using SessionManagement;

public class SceneScript_e1_l3_2_darsena : SceneScript
{
    /// <summary>
    /// Both activation tests use this value: the foot must be within 2 units of the tram in x and
    /// at a y of 2.4 (this plus 0.4) or lower.
    /// </summary>
    private const float TRAM_ACTIVATION_DISTANCE = 2f;
    /// <summary>
    /// World y at which braking ends; the braking loop exits once the tram is at or below -0.6.
    /// </summary>
    private const float TRAM_Y_TARGET = -0.6f;
    /// <summary>
    /// Full tram speed; the braking curve scales it, and the sparkle scale is the current speed
    /// divided by this.
    /// </summary>
    private const float TRAM_SPEED = 12f;
    /// <summary>
    /// Passed with CAMERA_SHAKE_SPEED to mapEngine.ShakeCamera the first time the tram smashes a
    /// cover.
    /// </summary>
    private const int CAMERA_SHAKE_AMOUNT = 3;
    private const float CAMERA_SHAKE_SPEED = 2f;
    private const int TRAMSPAWNER_COUNT = 3;
    private const float TRAMSPAWNER_DELAY = 2.2f;

    /// <summary>
    /// Evaluated on braking progress from 0 at the starting y to 1 at TRAM_Y_TARGET; its result
    /// multiplies TRAM_SPEED, and the braking loop also stops early once the speed falls to 0.2 or
    /// below.
    /// </summary>
    public AnimationCurve tramCurveSpeed;

    /// <summary>
    /// Set in InitialSetup; every coroutine started from Start dereferences it.
    /// </summary>
    private VehicleInput tram;
    /// <summary>
    /// Tram y when setup ran, the zero point of braking progress.
    /// </summary>
    private float tramStartingY;

    /// <summary>
    /// Easy and hard prefabs, each instantiated twice at the tram in SpawnTramEnemies.
    /// </summary>
    public CharacterSpawner enemySpawner_easy;
    public CharacterSpawner enemySpawner_hard;

    /// <summary>
    /// Limits the camera shake to one per scene, even when the tram hits several covers.
    /// </summary>
    private bool shakeFXDone = false;

    /// <summary>
    /// Each yield waits for the previous step to finish; passing false to EnableSpawners makes it
    /// wait for the player to walk out of the tram.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.FootScene);
        yield return WaitTramActivation();
        yield return SpawnTramEnemies();
        yield return EnableSpawners(false);
    }

    /// <summary>
    /// The branches are tested in order and only the first match acts: a child of a cover, then a
    /// weapon powerup, then a character.
    /// </summary>
    void HandleTramCollision(GameObject collidedObject)
    {
        // Destroy covers
        if (collidedObject.transform.parent != null && collidedObject.transform.parent.GetComponent<CoverObject>() != null)
        {
            // The cover's sprite is hidden rather than the object destroyed, and a crash sound
            // plays at the hit point for each cover hit.
            collidedObject.transform.parent.GetComponent<SpriteRenderer>().enabled = false;
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_CRASH, collidedObject.transform.position);
            if (!shakeFXDone)
            {
                mapEngine.ShakeCamera(CAMERA_SHAKE_AMOUNT, CAMERA_SHAKE_SPEED);
                shakeFXDone = true;
            }
        }
        // Remove ALL powerups
        else if (collidedObject.GetComponent<PickablePowerup_Weapon>() != null)
        {
            Destroy(collidedObject.gameObject);
        }
        // Kill enemies running over the tracks
        else if (collidedObject.GetComponent<GameCharacter>() != null)
        {
            GameCharacter character = collidedObject.GetComponent<GameCharacter>();
            // Characters are only killed while the tram is moving; once it is Idle, touching it is
            // harmless.
            if (tram.currentMode != VehicleInput.ControllerMode.Idle)
            {
                // Kill by the trams only if hit below a certain height (for walking around the tram if still outside)
                if (character.CharacterInput.FootPosition.y < tram.renderer_body.bounds.min.y + 1f)
                {
                    // The HitPoints check keeps an already dead character from taking the lethal
                    // hit again on later contacts.
                    if (character.Health.HitPoints > 0)
                        character.HitHealth(1000, Vector2.zero, Vector2.zero, true);
                }
            }
        }
            
    }

    /// <summary>
    /// Deletes any powerup it is given, whatever the picked flag says.
    /// </summary>
    void HandleTramCollisionWithPowerup(GameObject collidedObject, PickablePowerup powerup, bool picked)
    {
        // destroy all powerups
        if (powerup != null)
            Destroy(powerup.gameObject);
    }

    protected override IEnumerator InitialSetup()
    {
        // Takes the first VehicleInput matched under the objects root with "tram"; an empty result
        // would throw here.
        tram = FindChildObjectsByType<VehicleInput>(mapEngine.objectsRoot.transform, "tram")[0];
        // Recorded before the tram moves so braking progress is measured from this height.
        tramStartingY = tram.transform.position.y;

        // Make tram colliders ignore rest of the map but bounds (there might not be a way to prevent the sprites from overflowing)
        foreach (Collider2D col in tram.footCollider.transform.GetComponents<Collider2D>())
        {
            // Each tram foot collider ignores the static colliders, the background bounds and
            // their children, so the tram can run through the map's edges.
            foreach (Collider2D statCol in mapEngine.staticCollidersRoot.GetComponentsInChildren<Collider2D>())
                Physics2D.IgnoreCollision(col, statCol);
            foreach (Collider2D bBoundsCol in mapEngine.backgroundBounds.GetComponentsInChildren<Collider2D>())
                Physics2D.IgnoreCollision(col, bBoundsCol);
            Physics2D.IgnoreCollision(col, mapEngine.backgroundBounds);
            // HACK : Since at the moment the BG bound collider is not active.
            foreach (Transform child in mapEngine.objectsRoot.transform)
            {
                MapObject obj = child.GetComponent<MapObject>();
                if (obj != null)
                {
                    // Destroyable covers keep colliding so HandleTramCollision can smash them; the
                    // foot areas of every other map object are ignored.
                    if (obj.GetComponent<CoverObject>() != null && obj.GetComponent<CoverObject>().destroyable)
                    {
                        // Here we want the tram to collide with destroyable covers
                    }
                    else
                    {
                        Physics2D.IgnoreCollision(col, obj.footArea);
                    }
                }
            }
        }

        // The tram's disappearing part collider stays off until the tram enemies are unloaded; it
        // is turned back on at the end of SpawnTramEnemies.
        tram.transform.GetComponentInChildren<MapObjectDisappearingPart>().GetComponent<Collider2D>().enabled = false;

        // Listen to tram collisions
        tram.OnCollision += HandleTramCollision;

        // Narrows the map border while the tram is in play; RestoreMapBounds widens it back to (1,
        // 1, 0.5, 0.5) later.
        mapEngine.ChangeBorderBounds(0.9f, 1f, 0.45f, 0.5f);
        // Hides the revolver powerup for the opening of the scene.
        FindObjectByName("powerup_revolver", "powerup_revolver").gameObject.SetActive(false);
        yield return null;
    }

    System.Collections.IEnumerator WaitTramActivation()
    {
        // Wait for the player to come (or sidekick if spawned) close to the tram (-Y-dependent), set tram speed to 12 and move it until y<=-0.6
        GameCharacter sidekick = FindSidekick();
        // If no sidekick exists yet, the handler stores a later spawn in the local variable so the
        // waiting loop can check it from the next frame on.
        if ((sidekick == null) && (sidekickSpawner != null))
        {
            sidekickSpawner.OnSpawn += (GameCharacter s) =>
            {
                sidekick = s;
            };
        }
        // Loops while the player is out of range, and breaks early if the sidekick is in range.
        // Example: tram at x 5, player foot at (8, 1) gives a gap of 3 > 2, so the loop waits; a
        // foot at (6, 2.3) passes both tests.
        while ((Mathf.Abs(playerCharacter.CharacterInput.FootPosition.x - tram.transform.position.x) > TRAM_ACTIVATION_DISTANCE) || playerCharacter.CharacterInput.FootPosition.y > (TRAM_ACTIVATION_DISTANCE + 0.4f))
        {
            if ((sidekick == null) || ((Mathf.Abs(sidekick.CharacterInput.FootPosition.x - tram.transform.position.x) > TRAM_ACTIVATION_DISTANCE) || sidekick.CharacterInput.FootPosition.y > (TRAM_ACTIVATION_DISTANCE + 0.4f)))
                yield return null;
            else
                break;
        }

        // StraightMove at full speed; the braking loop below then sets the speed each frame.
        tram.currentMode = VehicleInput.ControllerMode.StraightMove;
        tram.speed = TRAM_SPEED;

        // The body bounds place four looping sparkles near the corners: 7.5% in and 17.5% down
        // from the top edge, and 5% in and 15% up from the bottom edge.
        var bounds = tram.renderer_body.GetComponent<SpriteRenderer>().bounds;

        PooledObject particle_brakeTopLeft = ParticleFX.SpawnEffect(ParticleFX.FXType.Loop_Sparkles1, tram.gameObject, new Vector3(bounds.min.x + bounds.size.x * 0.075f, bounds.max.y - bounds.size.y * 0.175f, tram.transform.position.z + 0.05f));
        PooledObject particle_brakeTopRight = ParticleFX.SpawnEffect(ParticleFX.FXType.Loop_Sparkles1, tram.gameObject, new Vector3(bounds.max.x - bounds.size.x * 0.075f, bounds.max.y - bounds.size.y * 0.175f, tram.transform.position.z + 0.05f));
        PooledObject particle_brakeBottomLeft = ParticleFX.SpawnEffect(ParticleFX.FXType.Loop_Sparkles1, tram.gameObject, new Vector3(bounds.min.x + bounds.size.x * 0.05f, bounds.min.y + bounds.size.y * 0.15f, tram.transform.position.z + 0.05f));
        PooledObject particle_brakeBottomRight = ParticleFX.SpawnEffect(ParticleFX.FXType.Loop_Sparkles1, tram.gameObject, new Vector3(bounds.max.x - bounds.size.x * 0.05f, bounds.min.y + bounds.size.y * 0.15f, tram.transform.position.z + 0.05f));

        // Parented to the tram so the sparkles travel with it as it moves down.
        particle_brakeTopLeft.transform.SetParent(tram.transform);
        particle_brakeTopRight.transform.SetParent(tram.transform);
        particle_brakeBottomLeft.transform.SetParent(tram.transform);
        particle_brakeBottomRight.transform.SetParent(tram.transform);

        // A missing brake sound event only logs a warning, so the tram still moves.
        try
        {
            AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, tram.gameObject);
        }
        catch (FMODUnity.EventNotFoundException e)
        {
            AudioHelper.LogWarning(e.Message);
        }

        // Ends on reaching the target y or when the curve has brought the speed down to 0.2 or
        // lower.
        while (tram.transform.position.y > TRAM_Y_TARGET && tram.speed > 0.2f)
        {
            // Progress is distance travelled over total distance. Example: start y 5.4, target
            // -0.6, total 6; at y 2.4 the progress is 0.5, so the speed is 12 times the curve
            // value at 0.5.
            tram.speed = TRAM_SPEED * tramCurveSpeed.Evaluate(Mathf.Abs(tram.transform.position.y - tramStartingY) / Mathf.Abs(tramStartingY - TRAM_Y_TARGET));

            // The sparkles shrink in step with the speed, reaching scale 1 only at full speed.
            particle_brakeTopLeft.transform.localScale = Vector3.one * (tram.speed / TRAM_SPEED);
            particle_brakeTopRight.transform.localScale = Vector3.one * (tram.speed / TRAM_SPEED);
            particle_brakeBottomLeft.transform.localScale = Vector3.one * (tram.speed / TRAM_SPEED);
            particle_brakeBottomRight.transform.localScale = Vector3.one * (tram.speed / TRAM_SPEED);

            // The axis is reapplied every frame so the tram keeps driving downwards.
            tram.currentAxis = Vector2.down;
            yield return null;
        }

        tram.currentAxis = Vector2.zero;
        // Idle also turns off the kill branch of HandleTramCollision.
        tram.currentMode = VehicleInput.ControllerMode.Idle;

        // The sparkles go back to their pool only after the tram has stopped.
        particle_brakeTopLeft.DestroyPooled();
        particle_brakeTopRight.DestroyPooled();
        particle_brakeBottomLeft.DestroyPooled();
        particle_brakeBottomRight.DestroyPooled();
    }

    System.Collections.IEnumerator SpawnTramEnemies()
    {
        // Door sound and the two door lights mark the tram opening one second before anyone steps
        // out.
        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_OPEN, tram.transform.position);

        tram.transform.Find("LightSource_Tramdoor_N").gameObject.SetActive(true);
        tram.transform.Find("LightSource_Tramdoor_S").gameObject.SetActive(true);

        yield return new WaitForSeconds(1f);

        // Generate the tram spawnbers from prefab
        CharacterSpawner[] spawners = new CharacterSpawner[4];
        // Spawners 0 and 3 sit 1.5 above the tram position and 1 and 2 sit 0.4 below it; 0 and 1
        // use the easy prefab, 2 and 3 the hard one.
        spawners[0] = InstantiateComponent<CharacterSpawner>(enemySpawner_easy.gameObject, tram.transform.position + Vector3.up * 1.5f);
        spawners[1] = InstantiateComponent<CharacterSpawner>(enemySpawner_easy.gameObject, tram.transform.position + Vector3.down * 0.4f);
        spawners[2] = InstantiateComponent<CharacterSpawner>(enemySpawner_hard.gameObject, tram.transform.position + Vector3.down * 0.4f);
        spawners[3] = InstantiateComponent<CharacterSpawner>(enemySpawner_hard.gameObject, tram.transform.position + Vector3.up * 1.5f);

        // cleared[i] becomes true once spawner i has no spawns left and nobody alive; the main
        // loop below runs until all four are true.
        bool[] cleared = new bool[spawners.Length];

        for (int i = 0; i < spawners.Length; i++)
        {
            // The easy spawners hold three enemies each and the hard ones one each; the hard ones
            // start aware of the player.
            spawners[i].spawnCount = i < 2 ? 3 : 1;
            spawners[i].spawnDelay = 0f;
            spawners[i].gunAlreadyDrawn = false;
            spawners[i].triggered = true;
            spawners[i].alreadyAwareOfPlayer = i < 2 ? false : true;

            // Every tram enemy passes through the tram's disappearing colliders, walks left under
            // script, and cannot be hurt until it is released.
            spawners[i].OnSpawn += (GameCharacter character) =>
            {
                // Ignore tram collider to get them running out
                foreach (var col in tram.transform.GetComponentInChildren<MapObjectDisappearingPart>().disappearingColliders)
                {
                    Physics2D.IgnoreCollision(character.CharacterInput.GetComponent<Collider2D>(), col);
                    Physics2D.IgnoreCollision(character.CharacterInput.movementBumper, col);
                }

                character.CharacterInput.SwitchToScriptedMode();
                character.CharacterInput.currentAxis = Vector2.left;
                character.Health.InvulnerabilityWindow = float.MaxValue;
            };
        }

        // The first conversation character comes from spawner 1 and walks left until it dies or is
        // 7.5 foot radii (10 × 0.75) past the tram's west edge.
        GameCharacter convoChara1 = spawners[1].SpawnSingle();

        while (convoChara1.Health.HitPoints > 0 && convoChara1.CharacterInput.FootPosition.x > tram.renderer_body.bounds.min.x - convoChara1.CharacterInput.FootRadius * 10 * 0.75f)
            yield return null;

        convoChara1.CharacterInput.currentAxis = Vector2.zero;
        if (convoChara1.Health.HitPoints > 0)
        {
            // The character says the first line only if alive, and becomes vulnerable once it
            // stops.
            convoChara1.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_2_darsena-00"), 1.5f, true);
            convoChara1.Health.InvulnerabilityWindow = 0f;
        }
        // The player counts as discovered if this character died or is aware of the player, and
        // then spawner 0's next enemy steps out with its gun drawn.
        bool discovered = (convoChara1.Health.HitPoints <= 0) || convoChara1.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID());
        if (discovered)
        {
            spawners[0].gunAlreadyDrawn = true;
        }

        GameCharacter convoChara2 = spawners[0].SpawnSingle();

        // Undiscovered: the second character walks at 0.75 speed and after a second the first
        // turns upwards. Discovered and alive: the first is released to hunt the player.
        if (!discovered)
        {
            convoChara2.CharacterInput.currentAxis = Vector2.left * 0.75f;
            yield return new WaitForSeconds(1f);
            convoChara1.CharacterInput.currentAxis = Vector2.up * 0.5f;
        } else if (convoChara1.Health.HitPoints > 0)
        {
            convoChara1.CharacterInput.RestoreFromScriptedMode();
            convoChara1.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
        }

        // Waits until the second character dies or is 12.5 foot radii past the tram's west edge,
        // stopping the first once it is 1 unit above spawner 0.
        while (convoChara2.Health.HitPoints > 0 && convoChara2.CharacterInput.FootPosition.x > tram.renderer_body.bounds.min.x - convoChara2.CharacterInput.FootRadius * 10 * 1.25f)
        {
            if (convoChara1.transform.position.y >= spawners[0].transform.position.y + 1f)
                convoChara1.CharacterInput.currentAxis = Vector2.zero;
            yield return null;
        }

        convoChara2.CharacterInput.currentAxis = Vector2.zero;
        if (convoChara2.Health.HitPoints > 0)
        {
            // The surviving second character stands still with its vision cone off, so it cannot
            // spot the player during the conversation.
            convoChara2.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
            convoChara2.CharacterInput.RestoreFromScriptedMode();
            convoChara2.CharacterInput.DisableVisionCone = true;
        }

        discovered = (convoChara1.Health.HitPoints <= 0) ||
            convoChara1.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID()) ||
            convoChara2.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID());
        float elapsed = 0f;

        // Skipped when already discovered; otherwise waits up to 0.9 seconds while the first
        // character is still below spawner 0's y plus 0.1.
        while (!discovered && (convoChara1.transform.position.y < spawners[0].transform.position.y + 0.1f && elapsed < 0.9f))
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // Rechecked with the second character's death included, since either may have been killed
        // during the waits.
        discovered = (convoChara1.Health.HitPoints <= 0) || (convoChara2.Health.HitPoints <= 0) ||
            convoChara1.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID()) ||
            convoChara2.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID());

        convoChara1.CharacterInput.currentAxis = Vector2.zero;
        // Both conversation characters are out of script control or vulnerable from here on.
        convoChara2.Health.InvulnerabilityWindow = 0f;
        convoChara1.CharacterInput.RestoreFromScriptedMode();

        // Undiscovered: the second speaks and the first idly turns for 2 seconds. Otherwise a
        // surviving second character says a different line, and both hunt with the first set to
        // full awareness.
        if (!discovered)
        {
            convoChara2.CharacterInput.SwitchToScriptedMode();
            convoChara2.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_2_darsena-01"), 1.5f, true);
            convoChara1.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.IdleRotation;
            convoChara1.CharacterInput.StartCoroutine(convoChara1.CharacterInput.InPlaceIdleRotation(2f));
            yield return new WaitForSeconds(1f);
        }else if (convoChara2.Health.HitPoints > 0)
        {
            convoChara2.CharacterInput.currentAxis = Vector2.left;
            convoChara2.CharacterInput.RestoreFromScriptedMode();
            convoChara2.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
            convoChara1.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
            convoChara1.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
            convoChara2.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_2_darsena-02"), 1.5f, true);
        }

        // Every enemy spawned after the conversation comes out armed.
        for (int i = 0; i < spawners.Length; i++)
        {
            spawners[i].gunAlreadyDrawn = true;
        }

        // NOTE : Departments spawners that have no SpawnCount left to do and have no one alive, are considered 'cleared' departments
        //        All spawners left with SpawnCount > 0 below is to spawn groups of enemies when they leave the tram in departments 2/3/4 below
        // NOTE 2 : Department 1 (3 persos + 1 convo) is a bit before the others since this one needs a more specific sequencing for the dialog
        bool stillGo = true;
        while (stillGo)
        {
            for (int i = 0; i < spawners.Length; i++)
            {
                // Once marked cleared, a spawner stays cleared, because nothing resets the flag.
                if ((spawners[i].RemainingSpawns <= 0) && !spawners[i].SomeoneStillAlive)
                {
                    cleared[i] = true;
                }

                // A spawner may release its next enemy when it has none yet, when its latest is
                // dead, is 15 foot radii past the tram's west edge, or has moved more than 10 foot
                // radii vertically from the spawner.
                if ((spawners[i].SpawnedCharacters.Count == 0) ||
                    (spawners[i].SpawnedCharacters[spawners[i].SpawnedCharacters.Count - 1].Health.HitPoints <= 0) ||
                    ((spawners[i].SpawnedCharacters[spawners[i].SpawnedCharacters.Count - 1].transform.position.x < (tram.renderer_body.bounds.min.x - spawners[i].SpawnedCharacters[spawners[i].SpawnedCharacters.Count - 1].CharacterInput.FootRadius * 10 * 1.50f)) || (Mathf.Abs(spawners[i].SpawnedCharacters[spawners[i].SpawnedCharacters.Count - 1].transform.position.y - spawners[i].transform.position.y) > (spawners[i].SpawnedCharacters[spawners[i].SpawnedCharacters.Count - 1].CharacterInput.FootRadius * 10))))
                {
                    bool allClear = true;
                    for (int j = 0; j < 2; j++) // Only access first couple spawners
                    {
                        if (!cleared[j])
                            allClear = false;
                    }

                    // Spawners 0 and 1 spawn freely; the hard spawners 2 and 3 wait until 0 and 1
                    // are both cleared.
                    if ((i < 2) || allClear)
                    {
                        if (spawners[i].RemainingSpawns > 0)
                        {
                            spawners[i].SpawnSingle();
                        }
                    }
                }

                // Check characters' behaviours, for departments 2/3/4 once they have been cleared from the tram mask, they can roam freely and start hunting down the player
                int cnt = 0;
                foreach (GameCharacter chara in spawners[i].SpawnedCharacters)
                {
                    // Once a scripted character is past the tram's west edge, it becomes
                    // vulnerable and AI-driven. The first of each spawner's list goes StandStill,
                    // and the rest go muted and seek the last known location.
                    if (chara.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled &&
                        chara.CharacterInput.FootPosition.x < (tram.renderer_body.bounds.min.x - chara.CharacterInput.FootRadius * 10 * 1.00f))
                    {
                        // The release line is 10 foot radii past the west edge, closer than the 15
                        // radii that let the next enemy spawn, so each enemy is released before
                        // the next steps out.
                        chara.Health.InvulnerabilityWindow = 0f;
                        chara.CharacterInput.RestoreFromScriptedMode();
                        
                        if (cnt == 0)
                        {
                            chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
                        }
                        else
                        {
                            chara.CharacterInput.Mute = true;
                            chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
                            chara.CharacterInput.DisableVisionCone = false;
                        }
                    }
                    else
                    {
                        // Spawner 0's characters that are roaming unaware are switched to
                        // IdleRotation with an idle turn.
                        if (i == 0)
                        {
                            // Only enemies that hunt or patrol without knowing of the player are
                            // changed; aware ones keep seeking.
                            if (((chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.SeekEnemy) || (chara.CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.Patrol)) &&
                                !chara.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerCharacter.GetInstanceID()))
                            {
                                chara.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.IdleRotation;
                                chara.CharacterInput.StartCoroutine(chara.CharacterInput.InPlaceIdleRotation(2f));
                                chara.CharacterInput.DisableVisionCone = false;
                            }
                        }
                    }
                    cnt++;
                }
            }

            // The loop yields every frame and ends only when all four spawners are cleared.
            stillGo = false;
            for (int i = 0; i < cleared.Length; i++)
            {
                if (!cleared[i])
                    stillGo = true;
            }

            yield return null;
        }

        // Once every tram enemy is gone, the disappearing part collides again.
        tram.transform.GetComponentInChildren<MapObjectDisappearingPart>().GetComponent<Collider2D>().enabled = true;
    }

    /// <summary>
    /// After the timeout, a living character that is not fully aware of the player gets awareness
    /// 0.75 and SeekEnemy. Mute is forced on for one frame around the switch and then set back to
    /// its earlier value.
    /// </summary>
    IEnumerator DelayedTramEnemySeek(CharacterInput character, float timeout)
    {
        yield return new WaitForSeconds(timeout);
        if (character.AIBrain != null && character.AIBrain.Alive)
        {
            if (!character.AIBrain.AwarnessMap.ContainsKey(scriptedCharacters["player"].GetInstanceID()) || character.AIBrain.AwarnessMap[scriptedCharacters["player"].GetInstanceID()] < 1f)
            {
                bool originalMute = character.Mute;
                character.Mute = true;
                character.AIBrain.AwarnessMap[scriptedCharacters["player"].GetInstanceID()] = 0.75f;
                character.AIBrain.MovementBehaviour = MovementBehaviours.SeekEnemy;
                yield return null;
                character.Mute = originalMute;
            }
        }
    }

    IEnumerator EnableSpawners(bool skipInsideTramCheck)
    {
        // Turns the disappearing part's collider on, the same as the end of SpawnTramEnemies, so
        // it is on even when this runs on its own.
        tram.transform.GetComponentInChildren<MapObjectDisappearingPart>().GetComponent<Collider2D>().enabled = true;

        // Wait until the player is out of the tram
        bool passed = skipInsideTramCheck;
        // The first wait ends once the player's foot is within the tram body's x span and below
        // its centre y.
        while (!passed)
        {
            if (scriptedCharacters["player"].CharacterInput.FootPosition.x > tram.renderer_body.bounds.min.x)
                if (scriptedCharacters["player"].CharacterInput.FootPosition.x < tram.renderer_body.bounds.max.x)
                    if (scriptedCharacters["player"].CharacterInput.FootPosition.y < tram.renderer_body.bounds.center.y)
                        passed = true;
            yield return null;
        }

        // Show pointer to West after 6 seconds from having this scene happen, as pointer until we leave the tram on the South side
        PooledObject arrow = null;
        float elapsed = 0f;
        passed = skipInsideTramCheck;
        // The second wait ends once the player is west of the tram and below its centre; a west
        // arrow appears after 6 seconds, and is created at most once.
        while (!passed)
        {
            if ((arrow == null) && (elapsed > 6f))
            {
                // The arrow points west at half a unit past the tram's west edge and 0.75 below
                // the tram's position.
                arrow = SingletonMonoBehaviour<Tutorial>.instance.ShowTempArrow(new Vector2(tram.renderer_body.bounds.min.x - 0.5f, tram.transform.position.y - 0.75f), WarpZone.FixedOutboundDirection.West);
            }
            elapsed += Time.deltaTime;

            if (scriptedCharacters["player"].CharacterInput.FootPosition.x < tram.renderer_body.bounds.min.x)
                if (scriptedCharacters["player"].CharacterInput.FootPosition.y < tram.renderer_body.bounds.center.y)
                    passed = true;
            yield return null;
        }
        if (arrow != null) SingletonMonoBehaviour<Tutorial>.instance.HideTempArrow();

        // Activate the spawners with delays and behaviours (only those that are "left" versus the tram)
        CharacterSpawner[] spawners = FindChildObjectsByType<CharacterSpawner>(mapEngine.objectsRoot.transform, "RemainingSpawner");
        // First pass: only the "lateEnemyW" spawners with spawns left are untriggered here, so the
        // second pass skips them.
        foreach (var spawner in spawners)
        {
            // Only the "lateEnemyW" spawners are triggered here. Those that start with
            // SeekEnemy get guns drawn.
            if (spawner.enabled && (spawner.RemainingSpawns > 0) && spawner.name.StartsWith("lateEnemyW"))
            {
                spawner.triggered = false;
                if (spawner.startingBehaviour == MovementBehaviours.SeekEnemy)
                {
                    spawner.gunAlreadyDrawn = true;
                }
            }
        }

        // The bottom fog fades while RestoreMapBounds waits for the player; the right fog fades
        // only after the bounds are widened.
        StartCoroutine(DissolveFog("bottomFog"));
        yield return StartCoroutine(RestoreMapBounds());
        StartCoroutine(DissolveFog("rightFog"));

        foreach (var spawner in spawners)
        {
            // Second pass: every other enabled spawner still triggered with spawns left is handed
            // to HandleOutOfBoundsCharacterSpawner with a 0.75 delay factor, and its spawns are
            // muted.
            if (spawner != null && spawner.enabled && (spawner.RemainingSpawns > 0) && spawner.triggered)
            {
                float delayMults = 0.75f;

                spawner.triggered = false;

                if (spawner.startingBehaviour == MovementBehaviours.SeekEnemy)
                {
                    spawner.gunAlreadyDrawn = true;
                }

                spawner.OnSpawn += (GameCharacter chara) =>
                {
                    chara.CharacterInput.Mute = true;
                };

                HandleOutOfBoundsCharacterSpawner(spawner, delayMults);
            }
        }
    }

    /// <summary>
    /// Fades every matching fog sprite from alpha 1 towards 0 over about one second, keeping the
    /// tint white.
    /// </summary>
    System.Collections.IEnumerator DissolveFog(string fogName)
    {
        GameObject[] fogs = FindObjectsByName(fogName, fogName+"_");

        float alpha = 1f;
        while (alpha > 0f)
        {
            foreach (GameObject fog in fogs)
            {
                fog.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, alpha);
            }
            alpha -= Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Waits until the player's x is -1.4 or less, then widens the map border back from the values
    /// set in InitialSetup.
    /// </summary>
    System.Collections.IEnumerator RestoreMapBounds()
    {
        while (playerObject.transform.position.x > -1.4f)
        {
            yield return null;
        }

        mapEngine.ChangeBorderBounds(1f, 1f, 0.5f, 0.5f);
    }
}
