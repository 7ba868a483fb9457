/*
 * Runs the scripted barge scene from start to finish. Start first turns off the barge's foot area
 * and a character spawner's trigger. It then initializes the scene, plays an intro exchange with
 * two enemies, waits for the enemies to be cleared and walks the player to the barge front. After
 * that it launches the front barge's departure alongside a slow-motion escape from a molotov.
 * InitialSetup and Intro register objects and characters under string keys in scriptedObjects and
 * scriptedCharacters, and the later coroutines look them up by those same keys. Level completion
 * runs only if the player leaves the escape loop alive and not burning.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Globals;
using static Globals.Localization;

public class SceneScript_e1_l3_5_darsena : SceneScript
{
    /// <summary>
    /// Child name under the map's objects root; InitialSetup also registers this object under the
    /// key "barge".
    /// </summary>
    private static string BARGE_NAME = "object_barge02";
    private static string CHAR_SPAWNER_NAME = "spawner_char01";
    /// <summary>
    /// Foot position the player is walked to before the escape. Its x is also where the
    /// fire-coloured quote reveal starts, at 0% progress.
    /// </summary>
    private Vector2 BARGE_FRONT_TARGET_POINT = new Vector2(-2.35f, 0f);
    /// <summary>
    /// Radius within which a trailing explosion hurts the player. It also scales how far behind the
    /// player's feet that explosion is placed.
    /// </summary>
    private const float FINAL_EXPLOSION_RANGE = 1f;
    /// <summary>
    /// Measured with Time.deltaTime, which is scaled, so during slow motion the gap between
    /// explosions is longer in real time.
    /// </summary>
    private const float FINAL_EXPLOSION_INTERVAL = 0.4f;
    /// <summary>
    /// The escape loop ends once the player's x reaches this value, which also counts as 100% for
    /// the quote reveal and the time-scale ramp.
    /// </summary>
    private const float FINAL_ESCAPE_XCOORDINATE = 3.8f;

    /// <summary>
    /// Added to the barge's per-frame step once per second of game time. Because Translate is
    /// applied every frame without deltaTime, the step is in units per frame; after one second it
    /// is 0.02 units per frame.
    /// </summary>
    private const float FRONT_BARGE_DEPART_ACCELERATION = 0.02f;
    private GameObject plankAnimator;
    /// <summary>
    /// LoopExplosion keeps repeating while this is false.
    /// </summary>
    private bool finished = false;
    
    /// <summary>
    /// Passed to LevelCompletion when the player survives the escape.
    /// </summary>
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Listed in increasing x order, because MolotovQTE only checks the next entry, triggering it
    /// once the player's foot x passes it.
    /// </summary>
    Vector3[] guidedExplosionsPositions = { new Vector3(-1.35f, -0.87f, 0f), new Vector3(-0.53f, -0.1f, 0f), new Vector3(0.7f, 1.23f, 0f), new Vector3(1.9f, 1.23f, 0f), new Vector3(3.18f, -0.89f, 0f) };

    #region - first init -
    /// <summary>
    /// Runs the phases one after another, each waiting for the previous one to finish, except
    /// BargeDepart, which runs in parallel with the molotov sequence.
    /// </summary>
    IEnumerator Start()
    {
        FindObjectOfType<MapRenderer>().objectsRoot.transform.Find(BARGE_NAME).GetComponent<MapObjectBehaviour>().footArea.enabled = false;


        FindObjectOfType<MapRenderer>().objectsRoot.transform.Find(CHAR_SPAWNER_NAME).GetComponent<CharacterSpawner>().triggered = false;


        yield return Initialize(SceneType.FootScene);
        yield return null;
        yield return null;

        yield return Intro();

        yield return WaitEnemyClear();

        yield return WaitPlayerGoToFront();

        // Started as a separate coroutine so the front barge keeps moving while MolotovQTE is
        // still running.
        StartCoroutine(BargeDepart());

        yield return MolotovQTE();

        // If the player died or caught fire, Start ends here without completing the level.
        if (playerCharacter.Health.HitPoints > 0 && !playerCharacter.CharacterInput.IsOnFire)
        {
            yield return new WaitForSeconds(2f);
            StartCoroutine(LevelCompletion(4, nextLevelDescriptor));
        }
    }
    #endregion

    /// <summary>
    /// Pushes the barge to 90% of the camera's far clip distance on z, keeping its x and y. It
    /// registers the crates and front barge, turns every enemy spawner off and blinds whatever they
    /// spawn, then turns the player to face left.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        FindObjectByName("barge", BARGE_NAME);
        scriptedObjects["barge"].transform.position = new Vector3(scriptedObjects["barge"].transform.position.x, scriptedObjects["barge"].transform.position.y, Camera.main.farClipPlane * 0.9f);
        scriptedObjects["barge"].GetComponent<MapObjectBehaviour>().heightOffset = -10;
        scriptedObjects["barge"].GetComponent<MapObjectBehaviour>().FixPosition();

        //crates
        FindObjectsByName(new string[] { "crate1", "crate2" });

        // Each enemy spawner found here gets the same setup: anything it spawns starts blind, it
        // starts already aware of the player, and it is untriggered.
        CharacterSpawner[] spawners = FindChildObjectsByType<CharacterSpawner>(mapEngine.objectsRoot.transform, "enemySpawner");


        foreach (CharacterSpawner c in spawners)
        {
            c.OnSpawn += (GameCharacter chara) =>
            {
                chara.CharacterInput.Blind = true;
            };
            c.alreadyAwareOfPlayer = true;
            c.triggered = false;
        }

        FindObjectByName("frontBarge", "object_barge01");

        // Looked up globally and allowed to be missing, so every later use checks for null first.
        plankAnimator = GameObject.Find("prop_bargePlank");

        if (plankAnimator != null && plankAnimator.GetComponent<Animator>() != null)
        {
            // Disabled so the plank stays still until BargeDepart re-enables its animator.
            plankAnimator.GetComponent<Animator>().enabled = false;
        }

        mapEngine.lockY = true;

        // An angle of pi radians points along negative x, so the player faces left; the aim target
        // one unit to the left matches that.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
        playerCharacter.CharacterInput.SetAimTarget((Vector2)playerCharacter.transform.position + Vector2.left);

        yield return null;
    }

    /// <summary>
    /// Puts the player and both enemies in scripted mode and plays two blocking conversation lines,
    /// each followed by an enemy drawing a gun. It then hands the enemies back to their AI,
    /// unblinded, and makes the player duck-run toward crate1 for 0.6 seconds of game time.
    /// </summary>
    IEnumerator Intro()
    {

        if (!playerCharacter.CharacterInput.GunDrawn)
        {
            playerCharacter.CharacterInput.DrawGun();
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        FindObjectByName("topEnemy", "topEnemy");
        FindObjectByName("bottomEnemy", "bottomEnemy");

        scriptedCharacters["topEnemy"].CharacterInput.SwitchToScriptedMode();
        scriptedCharacters["bottomEnemy"].CharacterInput.SwitchToScriptedMode();

        //make them aware off me
        scriptedCharacters["topEnemy"].CharacterInput.AIBrain.AwarnessMap[scriptedCharacters["player"].GetInstanceID()] = 1f;
        scriptedCharacters["bottomEnemy"].CharacterInput.AIBrain.AwarnessMap[scriptedCharacters["player"].GetInstanceID()] = 1f;

        // Cleared by the conversation's close callback; the loop below checks it once per frame
        // until then.
        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
          {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
              left = true,
              portraitID  = "enm03",
              localizedTextID = "sceneScript_e1_l3_5_darsena-01"
            }
          },
        () =>
        {
            waitConvo = false;
        }
        );

        while (waitConvo) yield return null;

        scriptedCharacters["topEnemy"].CharacterInput.DrawGun();
        yield return new WaitForSeconds(0.25f);

        waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
          {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
              left = true,
              portraitID  = "enm03",
              localizedTextID = "sceneScript_e1_l3_5_darsena-02"
            }
          },
        () =>
        {
            waitConvo = false;
        }
        );
        while (waitConvo) yield return null;

        scriptedCharacters["bottomEnemy"].CharacterInput.DrawGun();
        yield return new WaitForSeconds(0.55f);

        scriptedCharacters["topEnemy"].CharacterInput.RestoreFromScriptedMode();
        scriptedCharacters["bottomEnemy"].CharacterInput.RestoreFromScriptedMode();
        scriptedCharacters["topEnemy"].CharacterInput.Blind = false;
        scriptedCharacters["bottomEnemy"].CharacterInput.Blind = false;

        // Unit vector from the player's feet to the centre of crate1's foot area, used as movement
        // input for the run toward cover.
        playerCharacter.CharacterInput.currentAxis = (scriptedObjects["crate1"].GetComponent<MapObject>().footArea.bounds.center - playerCharacter.CharacterInput.FootPosition).normalized;

        yield return new WaitForSeconds(0.2f);

        float elapsed = 0f;

        // The animator parameters are forced every frame for 0.6 seconds of scaled time, so the
        // player keeps the moving and ducking pose throughout.
        while (elapsed < 0.6f)
        {
            playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, 1f);
            playerCharacter.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            elapsed += Time.deltaTime;
            yield return null;
        }

        playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

    }

    /// <summary>
    /// Blocks until the player comes close to the barge's left edge, then walks them to
    /// BARGE_FRONT_TARGET_POINT with foot collision turned off.
    /// </summary>
    IEnumerator WaitPlayerGoToFront()
    {
        //wait for player to some how escape from main area
        while (playerObject.transform.position.x - scriptedObjects["barge"].GetComponent<SpriteRenderer>().bounds.min.x > 1f)
        {
            yield return null;
        }

        scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();

        if (scriptedCharacters["player"].CharacterInput.GunDrawn)
        {
            scriptedCharacters["player"].CharacterInput.HolsterGun();
        }

        Vector2 targetPosition = BARGE_FRONT_TARGET_POINT;

        scriptedCharacters["player"].CharacterInput.EnableFootCollision(false);

        // Moves at half input strength straight toward the target and stops once the feet are
        // within one foot radius of it.
        while (((Vector2)scriptedCharacters["player"].CharacterInput.FootPosition - targetPosition).magnitude > scriptedCharacters["player"].CharacterInput.FootRadius)
        {
            scriptedCharacters["player"].CharacterInput.currentAxis = ((targetPosition - (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition).normalized) * 0.5f;

            yield return null;
        }

        scriptedCharacters["player"].CharacterInput.EnableFootCollision(true);

        // Gives one frame of leftward input before clearing the axis.
        scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.left * 0.5f;

        yield return null;

        scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
    }

    /// <summary>
    /// Throws a molotov at the player, ramps time down to 0.25 and returns control. Until the
    /// player dies, catches fire or passes FINAL_ESCAPE_XCOORDINATE, it drops explosions behind
    /// them, triggers fixed explosions, reveals a quote and speeds time back up. A player who
    /// escapes is shown falling into the water.
    /// </summary>
    IEnumerator MolotovQTE()
    {
        yield return null;

        // Half a unit left of the camera's visible left edge, so the throw starts off screen.
        Vector3 launchPosition = new Vector3(GraphicsHelper.OrthographicBounds(Camera.main).min.x - 0.5f, 2.1f, 0f);

        // The molotov's GameObject becoming inactive is what the escape loop treats as it having
        // landed.
        ThrowableWeapon m = SingletonMonoBehaviour<BulletManager>.instance.Throw(gameObject, launchPosition, scriptedCharacters["player"].CharacterInput.FootPosition, 10f, BulletManager.ThrowableType.Molotov, null);

        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, playerObject, playerObject.transform.position + Vector3.up * 0.7f);

        yield return new WaitForSeconds(0.1f);

        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 4f);

        yield return new WaitForSeconds(0.075f);

        // Time.deltaTime shrinks along with timeScale, so each frame's decrease gets smaller as
        // time slows. The assignment below clamps any overshoot to exactly 0.25.
        while (Time.timeScale > 0.25f)
        {
            Time.timeScale -= 6f * Time.deltaTime;

            yield return null;
        }

        Time.timeScale = 0.25f;

        // Gun drawing stays locked for the rest of this script.
        scriptedCharacters["player"].CharacterInput.LockGunDraw = true;

        scriptedCharacters["player"].CharacterInput.RestoreFromScriptedMode();

        // Aims 0.55 units from the player toward the molotov.
        scriptedCharacters["player"].CharacterInput.SetAimTarget((Vector2)playerObject.transform.position + (Vector2)(m.transform.position - playerObject.transform.position).normalized * 0.55f);

        float explosionTimeout = FINAL_EXPLOSION_INTERVAL;

        Vector3 lastPlayerPos = playerObject.transform.position;

        // Fetched here only so the empty check can skip the quote entirely; it is fetched again
        // each time the revealed length grows.
        string finalQuote = I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l3_5_darsena-00");
        int finalQuoteLastLength = -1;

        int guidedExplosionCount = 0;

        while (scriptedCharacters["player"].Health.HitPoints > 0 && playerObject.transform.position.x < FINAL_ESCAPE_XCOORDINATE && !scriptedCharacters["player"].CharacterInput.IsOnFire)
        {

            // Explosions only start once the molotov has landed.
            if (!m.gameObject.activeSelf)
            {
                explosionTimeout -= Time.deltaTime;

                if (explosionTimeout <= 0f)
                {
                    // The explosion lands opposite the player's last movement, at a distance of
                    // axis magnitude times 1.1 times the range. At full input (magnitude 1) it is
                    // 1.1 units back, just outside the 1-unit range, so it misses. At 0.5 input it
                    // is 0.55 units back and hits. A standing player's zero movement normalizes to
                    // zero, so the blast lands on their feet.
                    Vector3 position = (Vector3)(scriptedCharacters["player"].CharacterInput.FootPosition) - (Vector3)(((Vector2)playerObject.transform.position - (Vector2)(lastPlayerPos)).normalized * scriptedCharacters["player"].CharacterInput.currentAxis.magnitude * FINAL_EXPLOSION_RANGE * 1.1f);

                    SpriteFX.SpawnEffectWithSound(SpriteFX.FXType.HitEffect_MediumExplosion, gameObject, position, 0f, AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION);

                    float range = 0.5f;

                    // Scatters 8 small fires within plus or minus 0.5 units of the blast, skipping
                    // any point inside a WATER-tagged rect.
                    for (int i = 0; i < 8; i++)
                    {
                        bool canSpawnFire = true;

                        Vector3 pos = position + new Vector3(Random.Range(-range, range), Random.Range(-range, range), 0f);

                        if (mapEngine != null)
                        {
                            if (mapEngine.TaggedAreas.ContainsKey(AreaTag.WATER) && mapEngine.TaggedAreas[AreaTag.WATER] != null)
                            {
                                foreach (Rect r in mapEngine.TaggedAreas[AreaTag.WATER])
                                {
                                    if (r.Contains(pos))
                                    {
                                        canSpawnFire = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (canSpawnFire)
                        {
                            SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, gameObject, pos, 0f);
                        }
                    }

                    float d = ((Vector2)scriptedCharacters["player"].CharacterInput.FootPosition - (Vector2)position).magnitude;

                    if (d < FINAL_EXPLOSION_RANGE)
                    {
                        // A hit that would take health to 0 or below sets the player on fire
                        // instead, which ends the loop at its next check.
                        if (scriptedCharacters["player"].Health.HitPoints <= 2)
                        {
                            scriptedCharacters["player"].SetOnFire();
                        }
                        else
                        {
                            scriptedCharacters["player"].HitHealth(2, playerObject.transform.position, Vector2.zero);
                        }
                    }

                    explosionTimeout = FINAL_EXPLOSION_INTERVAL;
                }

                // Each fixed point fires once, in order, and starts a repeating explosion there.
                // The third point also deals 100 damage to both crates.
                if (guidedExplosionCount < guidedExplosionsPositions.Length)
                {
                    if (scriptedCharacters["player"].CharacterInput.FootPosition.x > guidedExplosionsPositions[guidedExplosionCount].x)
                    {
                        Vector3 position = guidedExplosionsPositions[guidedExplosionCount];

                        StartCoroutine(LoopExplosion(position));

                        if (guidedExplosionCount == 2)
                        {
                            if(scriptedObjects.ContainsKey("crate1") && scriptedObjects["crate1"].GetComponent<CoverObject>() != null)
                            {
                                scriptedObjects["crate1"].GetComponent<CoverObject>().ApplyDamage(100, true);
                            }

                            if (scriptedObjects.ContainsKey("crate2") && scriptedObjects["crate2"].GetComponent<CoverObject>() != null)
                            {
                                scriptedObjects["crate2"].GetComponent<CoverObject>().ApplyDamage(100, true);
                            }
                        }

                        float range = 0.5f;

                        for (int i = 0; i < 8; i++)
                        {
                            bool canSpawnFire = true;

                            Vector3 pos = position + new Vector3(Random.Range(-range, range), Random.Range(-range, range), 0f);

                            if (mapEngine != null)
                            {
                                if (mapEngine.TaggedAreas.ContainsKey(AreaTag.WATER) && mapEngine.TaggedAreas[AreaTag.WATER] != null)
                                {
                                    foreach (Rect r in mapEngine.TaggedAreas[AreaTag.WATER])
                                    {
                                        if (r.Contains(pos))
                                        {
                                            canSpawnFire = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (canSpawnFire)
                            {
                                SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, gameObject, pos, 0f);
                            }
                        }
                        guidedExplosionCount++;
                    }
                }
            }

            if (!string.IsNullOrEmpty(finalQuote))
            {
                // Fraction of the way from -2.35 to 3.8 on x. At x = 0.725, p = 0.5, so the colour
                // marker goes halfway through the quote.
                float p = (playerObject.transform.position.x - BARGE_FRONT_TARGET_POINT.x) / (FINAL_ESCAPE_XCOORDINATE - BARGE_FRONT_TARGET_POINT.x);
                int currentQuoteLength = (int)(p * I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l3_5_darsena-00").Length);

                if (currentQuoteLength > finalQuoteLastLength)
                {
                    finalQuote = I2.Loc.ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l3_5_darsena-00");

                    finalQuote = finalQuote.Insert(currentQuoteLength, SpriteFX.COLOR_FIRE_FORMAT);

                    // The marker position is still recorded at length 0, but nothing is said until
                    // at least one character is reached.
                    if (currentQuoteLength > 0)
                    {
                        scriptedCharacters["player"].CharacterInput.SayQuote(finalQuote, 10f);
                    }
                    finalQuoteLastLength = currentQuoteLength;
                }
            }

            lastPlayerPos = playerObject.transform.position;

            // Progress is measured from the barge's transform x. Mathf.Lerp clamps it to 0..1, so
            // time scale stays between 0.25 and 1.
            float escapePercentage = (playerObject.transform.position.x - scriptedObjects["barge"].transform.position.x) / (FINAL_ESCAPE_XCOORDINATE - scriptedObjects["barge"].transform.position.x);

            Time.timeScale = Mathf.Lerp(0.25f, 1f, escapePercentage);

            yield return null;
        }

        // Normal speed is restored only if the player is alive; on death the last ramped value is
        // left in place.
        if(scriptedCharacters["player"].Health.HitPoints > 0)
        {
            Time.timeScale = 1f;
        }

        // For a player who escaped, an explosion just behind their feet sends them right,
        // collision-free, under gravity scale 12. Once they have dropped 0.75 units, a splash
        // plays and the player object is deactivated.
        if(!scriptedCharacters["player"].CharacterInput.IsOnFire)
        {
            SpriteFX.SpawnEffectWithSound(SpriteFX.FXType.HitEffect_MediumExplosion, gameObject, ((Vector3)scriptedCharacters["player"].CharacterInput.FootPosition - (Vector3)(scriptedCharacters["player"].CharacterInput.currentAxis.normalized * scriptedCharacters["player"].CharacterInput.FootRadius)), 0f, AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION);


            scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();
            scriptedCharacters["player"].CharacterInput.currentAxis = Vector3.right;
            scriptedCharacters["player"].CharacterInput.EnableFootCollision(false);

            yield return null;

            scriptedCharacters["player"].CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            scriptedCharacters["player"].GetComponent<Rigidbody2D>().gravityScale = 12f;

            float startingY = playerObject.transform.position.y;

            while (startingY - playerObject.transform.position.y < 0.75f)
            {
                yield return null;
            }

            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WaterSplashBig, gameObject, playerObject.transform.position, 0f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_WATER_SPLASH, transform.position);

            playerObject.gameObject.SetActive(false);

            SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
        }
    }
    
    /// <summary>
    /// Starts the plank's one-shot animation, switches the front barge's loop to 2 and slides it
    /// left with a growing per-frame step until its x reaches -100.
    /// </summary>
    IEnumerator BargeDepart()
    {
        float bargeSpeed = 0f;

        if (plankAnimator != null && plankAnimator.GetComponent<Animator>() != null)
        {
            plankAnimator.GetComponent<Animator>().SetBool(AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            plankAnimator.GetComponent<Animator>().SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            plankAnimator.GetComponent<Animator>().enabled = true;
        }

        scriptedObjects["frontBarge"].GetComponent<Animator>().SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

        while (scriptedObjects["frontBarge"].transform.position.x > -100f)
        {
            bargeSpeed += Time.deltaTime * FRONT_BARGE_DEPART_ACCELERATION;

            scriptedObjects["frontBarge"].transform.Translate(Vector3.left * bargeSpeed);

            yield return null;
        }
    }

    /// <summary>
    /// Repeats an explosion with sound at one fixed point every second of game time, until this
    /// object is inactive, the script is disabled or finished is set.
    /// </summary>
    IEnumerator LoopExplosion(Vector3 position)
    {
        while (gameObject.activeSelf && enabled && !finished)
        {
            SpriteFX.SpawnEffectWithSound(SpriteFX.FXType.HitEffect_MediumExplosion, gameObject, position, 0f, AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION);
            yield return new WaitForSeconds(1f);
        }
    }
}
