/*
 * Runs one scripted boss encounter as a chain of coroutines. Start runs setup, then the walk-in
 * and intro only when no checkpoint position is stored, then the fight, then the outro if the
 * player survived without being strangled. In each fight cycle the boss picks a column from two
 * index pools built from lightsHealth, hides behind it, steps forward to fire a burst and may
 * shoot out that column's light; from a dark column he cannot be hit. PreventPlayerEscape
 * coroutines watch the player and sidekick, and crossing the line behind the columns sets
 * stranglePlayer, which every fight loop polls to stop before the scene restarts. Below 75% boss
 * health, SpawnTram adds trams that bring enemies or carry a shooting passenger, one tram at a
 * time through tramActive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

public class SceneScript_e1_l5_2_colonne : SceneScript
{
    /// <summary>
    /// Y of the walkway behind the columns; it is higher than COLUMN_HEIGHT_FORWARD, so the boss
    /// walks down 0.3 units to come out and up to hide again, and any character whose foot reaches
    /// this y triggers the strangle sequence.
    /// </summary>
    private const float COLUMN_HEIGHT_BEHIND = -4.6f;
    private const float COLUMN_HEIGHT_FORWARD = -4.9f;
    /// <summary>
    /// Seconds between the boss's burst shots; it also paces the tram passenger's fire and the
    /// gunfire sound while the light is being shot out.
    /// </summary>
    private const float BOSS_SHOOT_INTERVAL = 0.1f;
    /// <summary>
    /// How many dark columns may be chosen in a row before a lit column must come next.
    /// </summary>
    private const int BOSS_DARKCHOICES = 2;
    private const int BOSS_VULNERABILITY_WINDOW = 1;
    private GameCharacter torinese;

    public LightSource lightsPrefab;
    public ParticleSystem sparkleParticlesFXPrefab;
    private LightSource[] lights;
    public GameObject prop_TorineseStranglePlayer;
    public GameObject prop_TorineseStrangleSidekick;
    public CharacterSpawner[] tramReinforcements;
    public VehicleInput tram_reinforcement;
    /// <summary>
    /// X of each column; an index here matches lights and lightsHealth, and indices 2 and 3 are the
    /// two columns nearest x = 0.
    /// </summary>
    private readonly float[] columnPositions = new float[] { -3.75f, -2.75f, -1.65f, 1.9f, 2.95f, 4f };
    /// <summary>
    /// 1 means the column's light is on, 0 means it was shot out; only "&gt; 0" is ever tested.
    /// </summary>
    private readonly float[] lightsHealth = new float[] { 1, 1, 1, 1, 1, 1 };
    /// <summary>
    /// Set only by PreventPlayerEscape; the fight, shoot cycle, tram and reinforcement loops check
    /// it so they stop once a strangle starts.
    /// </summary>
    private bool stranglePlayer;
    /// <summary>
    /// True while a SpawnTram coroutine runs, so BossFight starts no second tram and BossOutro can
    /// wait for it.
    /// </summary>
    private bool tramActive;
    /// <summary>
    /// Lit and dark column pools for BossFight's choice; both are filled from lightsHealth and
    /// cleared whenever a light goes out or a lit column is picked.
    /// </summary>
    private List<int> lightIndices = new List<int>();
    private List<int> darkIndices = new List<int>();
    /// <summary>
    /// Hanging lamp props split by the sign of their x, used to place the glass sparkles and
    /// flashes on the boss's side.
    /// </summary>
    private List<GameObject> leftLamps = new List<GameObject>();
    private List<GameObject> rightLamps = new List<GameObject>();

    /// <summary>
    /// A stored checkpoint position means a restart after the intro, so the walk-in and dialogue
    /// are skipped and the fight begins at once.
    /// </summary>
    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);

    if (FootSceneInitializer.LastLoadedLevel_CheckpointPosition == null)
    {
        yield return WaitActivation();
        yield return BossIntro();
    }

    yield return BossFight();

    // After a strangle the scene is restarted by PreventPlayerEscape, so the outro runs only for a
    // real win.
    if (playerCharacter.Health.HitPoints > 0 && !stranglePlayer) yield return BossOutro();
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // Puts the night factor back to 0.7 after InitialSetup raised it to 0.9 for this scene.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

    /// <summary>
    /// Makes the boss invulnerable once a hit leaves him under 10% of his starting value (for
    /// example below 10 of 100), which is the condition that ends the BossFight loop before his hit
    /// points reach zero.
    /// </summary>
    private void OnBossHit(float a, float remaining)
    {
        if (remaining < torinese.Health.StartingValue * 0.1f)
            torinese.Health.Invulnerable = true;
    }

    protected override IEnumerator InitialSetup()
    {
        
        // The player starts gun-locked and forced to walk; BossFight releases both.
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;
        FindObjectsByName("statue");
        // The boss is spawned in scripted mode, so he moves only through the currentAxis values
        // set in this script.
        torinese = SpawnSingleCharacter("torineseSpawner", "torinese");
        torinese.CharacterInput.SwitchToScriptedMode();
        torinese.Health.OnHit += OnBossHit;
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.9f);

        //spawn lights
        lights = new LightSource[columnPositions.Length];
        // One dynamic light per column, placed at y -5.4 under the column's x and scaled to 0.5 by
        // 0.7.
        for (var i=0;i< columnPositions.Length; i++)
        {
            
            lights[i] = Instantiate(lightsPrefab, new Vector3(columnPositions[i], -5.4f, 0), Quaternion.identity, mapEngine.lightSourcesRoot.transform);
            lights[i].dynamic = true;
            lights[i].transform.localScale = new Vector3(0.5f, 0.7f, 1.0f);
        }
        foreach (Transform t in mapEngine.propsRoot.transform)
        {
            if (t.name.StartsWith("object_fx_light-hanglamp"))
            {
                // A lamp at exactly x = 0 goes into the left list.
                if (t.transform.position.x > 0) rightLamps.Add(t.gameObject);
                else leftLamps.Add(t.gameObject);
            }

        }
        foreach (Transform t in mapEngine.objectsRoot.transform)
        {
            // Registers the boss as ignored on every map object that has both a ricochet type and
            // a ricochet area.
            if (t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None && t.GetComponent<MapObject>().ricochetArea != null)
                t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(torinese);
        }
        // Yields one frame so the caller's wait on this setup ends only after a frame has passed.
        yield return null;
    }

    public IEnumerator WaitActivation()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // One second of scripted pause before the line is shown.
        yield return new WaitForSeconds(1.0f);

        var wait = true;
        MotionComicRPGConvo.RPGCOnvoData[] c = new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData () { left=true, portraitID="piero", localizedTextID="sceneScript_e1_l5_2_colonne-08"}
        };
        motionComic.rpgConvoRoot.Show(c, () =>
        {
            wait = false;
        }, false);
        while (wait) yield return null;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        while (playerCharacter.transform.position.x > 1.65f) yield return null;
    }

    private IEnumerator BossIntro()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Turns the player to face π/2 while the camera pans to the boss.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        var wait = true;
        MoveCamera(torinese.transform.position, 1.0f, () => { wait = false; }, 2, true);
        while (wait) yield return null;

        wait = true;

       MotionComicRPGConvo.RPGCOnvoData[] c = new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData () { left=false, portraitID="torinese", localizedTextID="sceneScript_e1_l5_2_colonne-01"},
            new MotionComicRPGConvo.RPGCOnvoData () { left=true, portraitID="piero", localizedTextID="sceneScript_e1_l5_2_colonne-04"},
            new MotionComicRPGConvo.RPGCOnvoData () { left=false, portraitID="torinese", localizedTextID="sceneScript_e1_l5_2_colonne-05"},
            new MotionComicRPGConvo.RPGCOnvoData () { left=true, portraitID="piero", localizedTextID="sceneScript_e1_l5_2_colonne-06"},
            new MotionComicRPGConvo.RPGCOnvoData () { left=false, portraitID="torinese", localizedTextID="sceneScript_e1_l5_2_colonne-07"}
        };

        motionComic.rpgConvoRoot.Show(c, () =>
        {
            wait = false;
        }, false);

        while (wait) yield return null;

        EnableCameraCursorTarget(true);
        mapEngine.DisableCameraBoundCheck = false;
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        // Control goes back to the player and a checkpoint is saved at (1.585, -7.5), so a restart
        // after a strangle skips WaitActivation and BossIntro.
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4, true);
        FootSceneInitializer.SaveCheckpoint(new Vector3(1.585f, -7.5f), 1);

    }

    private IEnumerator BossFight()
    {
        var bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("torinese", torinese);
        // Limits the play area to the fight arena for the whole fight; BossOutro resets it with
        // ChangeBorderBounds.
        mapEngine.ChangeBorderBoundsBySides(-5, 5, -2, -8);

        AbortPlayerGunLock();
        playerCharacter.CharacterInput.LockGunDraw = false;
        playerCharacter.CharacterInput.ForceWalk = false;
        playerCharacter.CharacterInput.DrawGun();

        // Boss foot collision stays off so he can walk behind and between the columns.
        torinese.CharacterInput.EnableFootCollision(false);

        // -1 forces the pools to be built on the first pass.
        var darkChoices = -1;

        var lastTramSpawnCount = 0;
        // One watcher per character; either of them can end the fight with a strangle.
        StartCoroutine(PreventPlayerEscape(playerCharacter));
        if (FindSidekick() != null) StartCoroutine(PreventPlayerEscape(FindSidekick()));

        // With a sidekick the boss gets half again as many hit points, rounded up: 45 becomes 68.
        if (FindSidekick() != null) torinese.Health.HitPoints = Mathf.CeilToInt(torinese.Health.HitPoints * 1.5f);

        // Ends at zero hit points or when OnBossHit has made the boss invulnerable.
        while (torinese.Health.HitPoints > 0 && !torinese.Health.Invulnerable)
        {
            var chosenIndex = 0;
            // The pools are rebuilt when both are empty or after the else branch below set
            // darkChoices to -1, and darkChoices then starts again at 0.
            if ((lightIndices.Count == 0 && darkIndices.Count == 0) || darkChoices == -1)
            {
                for (var i = 0; i < lightsHealth.Length; i++)
                {
                    if (lightsHealth[i] > 0) lightIndices.Add(i);
                    else darkIndices.Add(i);
                }
                darkChoices = 0;
            }
            // Example with lights 0 and 4 out: the pools are lit [1,2,3,5] and dark [0,4], so two
            // cycles use random dark columns, then a lit one is drawn and both pools are cleared,
            // which rebuilds them on the next pass.
            if (darkIndices.Count > 0 && darkChoices < BOSS_DARKCHOICES)
            {
                var r = UnityEngine.Random.Range(0, darkIndices.Count);
                chosenIndex = darkIndices[r];
                darkChoices++;
                darkIndices.RemoveAt(r);
            }
            else if (lightIndices.Count > 0)
            {
                var r = UnityEngine.Random.Range(0, lightIndices.Count);
                chosenIndex = lightIndices[r];
                lightIndices.RemoveAt(r);
                lightIndices.Clear();
                darkIndices.Clear();
            }
            else
            {
                // Neither pool can give a column, so chosenIndex stays 0 and the pools are rebuilt
                // next pass.
                darkChoices = -1;
            }


            // Each iteration waits for a whole hide, shoot and retreat cycle.
            yield return TorineseShootCycle(chosenIndex);


            // Trams alternate: with no previous tram count, 4 enemies arrive (6 if the boss is
            // below 50%); the next tram gets 0, which SpawnTram turns into a passenger tram that
            // drives through firing, and then it starts over.
            if (!tramActive && torinese.Health.Percentage < 0.75f)
            {
                var toSpawn = 0;
                if (lastTramSpawnCount == 0)
                {
                    if(torinese.Health.Percentage <0.5f)
                    {
                        toSpawn = 6;
                    }
                    else
                    {
                        toSpawn = 4; 
                    }
                }

                StartCoroutine(SpawnTram(toSpawn));
                lastTramSpawnCount = toSpawn;
            }

            // Stops without hiding the health bar; PreventPlayerEscape handles the rest.
            if (stranglePlayer) yield break;

            yield return null;


        }
        bossBar.gameObject.SetActive(false);
    }

    private IEnumerator TorineseShootCycle(int columnIndex)
    {
        // The boss cannot be hit while he walks toward the column; the collider is turned on again
        // only if that column is lit.
        torinese.CharacterInput.coarseCollider.enabled = false;
        // Walks toward the column's side only along x, and faces left for a negative direction (π)
        // or right (0).
        torinese.CharacterInput.currentAxis = Vector2.right * Mathf.Sign(columnPositions[columnIndex] - torinese.transform.position.x);
        torinese.CharacterInput.SetLookingDirection(Mathf.Sign(torinese.CharacterInput.currentAxis.x) < 0 ? Mathf.PI : 0f);
        var timer = 0f;
        while (timer < 1)
        {
            // The overlay alpha drops from 1 to 0 in about 0.25 s, at four times the frame time.
            timer += Time.deltaTime * 4;
            torinese.CharacterInput.SetOvelayColor(new Color(torinese.renderer_top.color.r, torinese.renderer_top.color.g, torinese.renderer_top.color.b, 1.0f - timer));
            yield return null;
        }
        torinese.CharacterInput.currentAxis = Vector2.zero;
        // With the 0.25 s fade he walks for about 1.25 s before he is moved to the column.
        yield return new WaitForSeconds(1.0f);
        var columnSideOffset = UnityEngine.Random.Range(0, 100) < 50 ? -0.25f : 0.25f;

        // Teleported behind the column, 0.25 units to its left or right at random.
        torinese.transform.position = new Vector3(columnPositions[columnIndex] + columnSideOffset, COLUMN_HEIGHT_BEHIND, torinese.transform.position.z);

        torinese.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);

        // The overlay then rises from clear to solid black over about 0.5 s while he crouches
        // behind the column.
        torinese.CharacterInput.SetOvelayColor(new Color(0, 0, 0, 0));
        timer = 0;
        while (timer < 1)
        {
            timer += Time.deltaTime * 2;
            torinese.CharacterInput.SetOvelayColor(new Color(0, 0, 0, timer));
            yield return null;
        }


        yield return new WaitForSeconds(0.6f);
        // Only a lit column gives the white overlay and an enabled collider, so the boss can be
        // damaged only while he stands at a lit column.
        if (lightsHealth[columnIndex] > 0)
        {
            torinese.CharacterInput.SetOvelayColor(Color.white, true);
            torinese.CharacterInput.coarseCollider.enabled = true;
        }
        torinese.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
        while (!stranglePlayer && ((columnSideOffset > 0 && torinese.transform.position.x < columnPositions[columnIndex]) || (columnSideOffset < 0 && torinese.transform.position.x > columnPositions[columnIndex])))
        {
            torinese.CharacterInput.currentAxis = Vector2.right * Mathf.Sign(columnSideOffset);
            yield return null;
        }
        if (stranglePlayer) yield break;
        // Before stepping out, the boss is placed exactly at the column's x on the behind line.
        torinese.transform.position = new Vector3(columnPositions[columnIndex], COLUMN_HEIGHT_BEHIND, torinese.transform.position.z);



        // Walks down from -4.6 until y is -4.9 or lower, unless a strangle interrupts.
        while (torinese.transform.position.y > COLUMN_HEIGHT_FORWARD && !stranglePlayer)
        {
            torinese.CharacterInput.currentAxis = Vector2.down;
            yield return null;
        }

        if (stranglePlayer) yield break;

        torinese.CharacterInput.currentAxis = Vector2.zero;

        var shootCount = 10;
        // A hittable boss fires 10 shots, a hidden one 6, 0.1 s apart.
        if (!torinese.CharacterInput.coarseCollider.enabled) shootCount = 6;

        var rollingCooldown = 0f;
        for (var i = 0; i < shootCount && !stranglePlayer; i++)
        {

            // The target is whichever of player and sidekick is closer, comparing squared
            // distances.
            var targetCharacter = playerCharacter;

            //choose target
            var torineseToPlayerVector = (Vector2)playerCharacter.transform.position - (Vector2)torinese.transform.position;

            if (FindSidekick() != null)
            {
                if (torineseToPlayerVector.sqrMagnitude > ((Vector2)FindSidekick().transform.position - (Vector2)torinese.transform.position).sqrMagnitude)
                    targetCharacter = FindSidekick();
            }

            var target = (Vector2)targetCharacter.transform.position;

            // While the target rolls, and while the cooldown lasts, the bullet goes to a point 10
            // units away along the boss-to-player direction instead of at the target.
            if (targetCharacter.CharacterInput.IsRolling || rollingCooldown > 0)
            {
                target = (Vector2)torinese.transform.position + torineseToPlayerVector.normalized * 10;
                if (targetCharacter.CharacterInput.IsRolling)
                {
                    // Each rolling shot also gives the target 0.75 s of invulnerability and
                    // restarts the 0.75 s cooldown.
                    targetCharacter.Health.TempInvulnerabilityWindow(0.75f);
                    rollingCooldown = 0.75f;
                }

            }

            // Only one frame's deltaTime is taken off per shot, so at 60 fps a 10-shot burst
            // reduces the cooldown by about 0.17 and it stays above zero for the rest of that
            // burst; it is local and resets each cycle.
            rollingCooldown -= Time.deltaTime;

            ShootToPoint(torinese.CharacterInput, torinese.gameObject, target, BulletManager.BulletType.Pistol);
            // The aim animation follows the real target even when the bullet went to the offset
            // point.
            torinese.CharacterInput.SetAimTarget((Vector2)targetCharacter.transform.position);
            yield return new WaitForSeconds(BOSS_SHOOT_INTERVAL);
        }

        if (lightsHealth[columnIndex] > 0 && !stranglePlayer)
        {

            //bastards! it's time to put out the light!
            var activeLights = 0;
            // Counts how many columns are still lit.
            for (var i = 0; i < lightsHealth.Length; i++) { if (lightsHealth[i] > 0) activeLights++; }

            // He shoots the light only if more than one is lit and the lit fraction is above his
            // health fraction: 6 of 6 lit at 90% health qualifies, 4 of 6 (0.67) at 70% does not,
            // and the last light is never shot.
            if (activeLights > 1 && ((float)activeLights / (float)lightsHealth.Length) > torinese.Health.Percentage)
            {
                torinese.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l5_2_colonne-03"), 2.75f, true);
                torinese.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
                torinese.CharacterInput.Animator.SetTrigger(Globals.AnimatorHashes.CharacterAnimator.Parameters.Shoot);
                // One frame lets the animator enter the shooting state before the loop below tests
                // for it.
                yield return null;
                var fxTimer = 0f;
                var fxTimer2 = 0f;
                ParticleSystem sparkles = null;

                // Runs for as long as animator layer 2 stays in the Shooting state.
                while (torinese.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.Shooting)
                {
                    yield return null;

                    // Halfway through the animation the column goes dark and the pools are cleared
                    // so the next BossFight pass rebuilds them; the black overlay and disabled
                    // collider make him unhittable there at once.
                    if (torinese.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).normalizedTime > 0.5f && lights[columnIndex].enabled) //once OK, hide light source and show one breaking glass
                    {
                        lightsHealth[columnIndex] = 0;
                        lights[columnIndex].Switch(false);
                        lightIndices.Clear();
                        darkIndices.Clear();
                        torinese.CharacterInput.SetOvelayColor(Color.black, true);
                        torinese.CharacterInput.coarseCollider.enabled = false;
                        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, torinese.transform.position);
                        sparkles = Instantiate(sparkleParticlesFXPrefab);
                        sparkles.transform.rotation = Quaternion.Euler(90, 0, 0);
                        var m = sparkles.main;
                        // Sparkles appear at a random lamp on the boss's side; at x exactly 0 they
                        // keep their spawn position.
                        if (torinese.transform.position.x > 0 && rightLamps.Count > 0) sparkles.transform.position = rightLamps[UnityEngine.Random.Range(0, rightLamps.Count)].transform.position;
                        else if (torinese.transform.position.x < 0 && leftLamps.Count > 0) sparkles.transform.position = leftLamps[UnityEngine.Random.Range(0, leftLamps.Count)].transform.position;

                    }
                    fxTimer += Time.deltaTime;
                    fxTimer2 += Time.deltaTime;
                    // A gunshot sound every 0.1 s and, below, a ricochet sound with a white flash
                    // at a random lamp every 0.3 s while the animation plays.
                    if(fxTimer>= BOSS_SHOOT_INTERVAL)
                    {
                        AudioHelper.PlaySound(torinese.CharacterInput.WeaponData.sound_shoot, torinese.transform.position);
                        fxTimer = 0;
                    }
                    if(fxTimer2>=0.3f)
                    {
                        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, torinese.transform.position);
                        if (torinese.transform.position.x > 0 && rightLamps.Count > 0) SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, gameObject, rightLamps[UnityEngine.Random.Range(0, rightLamps.Count)].transform.position, 10);
                        else if (torinese.transform.position.x < 0 && leftLamps.Count > 0) SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, gameObject, leftLamps[UnityEngine.Random.Range(0, leftLamps.Count)].transform.position, 10);
                        fxTimer2 = 0;
                    }

                }
                // Emission is turned off instead of destroying the system, so the particles
                // already emitted stay.
                if (sparkles != null)
                {
                    var e = sparkles.emission;
                    e.enabled = false;
                }
                
            }
        }
        
        if (stranglePlayer) yield break;
        // When hittable he stays out for one extra second before retreating.
        if (torinese.CharacterInput.coarseCollider.enabled)
        {
            var elapsed = 0f;
            while (elapsed < 1f && !stranglePlayer)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        if (stranglePlayer) yield break;
        torinese.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);


        // Walks back up until he reaches the behind line again.
        while (torinese.transform.position.y < COLUMN_HEIGHT_BEHIND && !stranglePlayer)
        {
            torinese.CharacterInput.currentAxis = Vector2.up;
            yield return null;
        }
        torinese.CharacterInput.currentAxis = Vector2.zero;
        torinese.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);
    }

    private IEnumerator PreventPlayerEscape(GameCharacter chara)
    {
        while (chara.CharacterInput.FootPosition.y < COLUMN_HEIGHT_BEHIND) yield return null;
        // Acts only while the fight is still going; after the boss is beaten or made invulnerable
        // the crossing is ignored.
        if (torinese.Health.HitPoints > 0 && !torinese.Health.Invulnerable)
        {
            // For a sidekick both sidekick and player are set to script control, stopped and have
            // their crosshairs hidden, so neither can act during the sequence.
            if(!chara.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) chara.CharacterInput.SwitchToScriptedMode();
            else
            {
                chara.CharacterInput.MirrorCharacterFlags();
                chara.CharacterInput.currentMode = CharacterInput.ControllerMode.ScriptControlled;
                chara.CharacterInput.currentAxis = Vector2.zero;
                chara.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
                playerCharacter.CharacterInput.currentMode = CharacterInput.ControllerMode.ScriptControlled;
                playerCharacter.CharacterInput.currentAxis = Vector2.zero;
                playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
            }
            // Every fight, shoot cycle and tram loop stops on this flag.
            stranglePlayer = true;
            var elapsed = 0f;
            // Waits at most 1 s for the boss to get back to the behind line.
            while (torinese.transform.position.y < COLUMN_HEIGHT_BEHIND && elapsed < 1f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
            torinese.CharacterInput.SetOvelayColor(Color.black);
            torinese.CharacterInput.SetOvelayColor(Color.white, true);
            // Puts the boss half a unit inside the two middle columns: x 1.4 on the right side, x
            // -1.15 on the left.
            torinese.transform.position = new Vector3(torinese.transform.position.x>0?columnPositions[3]-0.5f:columnPositions[2]+0.5f, COLUMN_HEIGHT_BEHIND, torinese.transform.position.z);
            // The caught character faces the boss: 0 when the boss is on the right, π when on the
            // left.
            chara.CharacterInput.SetLookingDirection(torinese.transform.position.x>0?0f: Mathf.PI);
            SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, chara.gameObject, chara.transform.position);
            // Collision between the two is turned off so the boss can walk right onto the
            // character's feet.
            torinese.CharacterInput.IgnoreCollision(chara.CharacterInput, true);
            //go grab the player
            while ((torinese.CharacterInput.FootPosition - chara.CharacterInput.FootPosition).magnitude > chara.CharacterInput.FootRadius)
            {
                torinese.CharacterInput.currentAxis = (chara.CharacterInput.FootPosition - torinese.CharacterInput.FootPosition).normalized;
                torinese.CharacterInput.SetAimTarget((Vector2)chara.transform.position);
                yield return null;
            }

            // Both characters are hidden and a strangle prop is placed half a unit left and up
            // from the character.
            chara.gameObject.SetActive(false);
            torinese.gameObject.SetActive(false);
            if (chara.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) Instantiate(prop_TorineseStrangleSidekick, chara.transform.position + new Vector3(-0.5f, 0.5f), Quaternion.identity, mapEngine.objectsRoot.transform);
            else Instantiate(prop_TorineseStranglePlayer, chara.transform.position + new Vector3(-0.5f, 0.5f), Quaternion.identity, mapEngine.objectsRoot.transform);

            yield return new WaitForSeconds(1.0f);


            // Disable god mode on the player
            bool godMode = false;
            // God mode is turned off for the lethal hit and turned back on afterwards only if it
            // had been on.
            if (SingletonMonoBehaviour<GameCheats>.instance != null && SingletonMonoBehaviour<GameCheats>.instance.godMode)
            {
                SingletonMonoBehaviour<GameCheats>.instance.godMode = false;
                godMode = true;
            }

            // Only a sidekick is reactivated, with its overlay cleared, before the hit; the player
            // stays hidden.
            if (chara.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK))
            {
                chara.gameObject.SetActive(true);
                chara.CharacterInput.SetOvelayColor(Color.clear);
            }

            // 1000 damage is meant to kill the character outright.
            chara.HitHealth(1000, Vector2.zero, Vector2.zero, true, false);



            // Re-enable god mode if it was disabled
            if (SingletonMonoBehaviour<GameCheats>.instance != null && godMode)
                SingletonMonoBehaviour<GameCheats>.instance.godMode = true;


            mapEngine.ShakeCamera(3, 6.0f);
            SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.red, 4);
            yield return new WaitForSeconds(0.5f);
            SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(chara.gameObject, Vector2.up * 0.7f, new Vector2(-0.05f, 0), ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l5_2_colonne-02"));
            yield return new WaitForSeconds(3f);
            // Restarts the scene after about 4.5 s of shake, flash and quote; the saved checkpoint
            // then skips the intro.
            SingletonMonoBehaviour<FootSceneInitializer>.instance.RestartCurrentScene(false);
        }
    }

    private IEnumerator BossOutro()
    {
        torinese.CharacterInput.SetOvelayColor(Color.white, true);
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Freezes every other enemy that has a CharacterInput; they are restored near the end.
        foreach (var e in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) if (e.GetComponent<CharacterInput>() != null && e != torinese.gameObject) e.GetComponent<CharacterInput>().SwitchToScriptedMode();

        var wait = true;
        MoveCamera(torinese.transform.position, 1.0f, () => { wait = false; }, 4, true);
        while (wait) yield return new WaitForSeconds(1.0f);

        torinese.CharacterInput.HolsterGun();

        wait = true;
        MotionComicRPGConvo.RPGCOnvoData[] c = new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData () { left=false, portraitID="torinese", localizedTextID="sceneScript_e1_l5_2_colonne-00"}
        };

        motionComic.rpgConvoRoot.Show(c, () =>
        {
            wait = false;
        }, false);


        while (wait) yield return null;

        var elapsed = 0f;
        // Gives a running tram up to 6 s to finish before the boss leaves.
        while (tramActive && elapsed < 6f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        torinese.CharacterInput.EnableFootCollision(false);

        wait = true;
        // Walks the boss to a point one unit from the statue on his own side, with the camera
        // following him.
        GoTo(torinese, (Vector2)(scriptedObjects["statue"].transform.position + new Vector3(torinese.transform.position.x > 0 ? 1 : -1, 0)), false, 10, () => { wait = false; });
        mapEngine.DisableCameraBoundCheck = true;
        while (wait)
        {
            // Turns him to face his walking direction each frame.
            torinese.CharacterInput.SetLookingDirection(Mathf.Atan2(torinese.CharacterInput.currentAxis.y, torinese.CharacterInput.currentAxis.x));
            mapEngine.SetTarget(torinese.transform.position);
            yield return null;
        }

        torinese.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f);
        // The second walk is not awaited, because wait is already false; the next steps run while
        // he moves 3 units above the statue.
        GoTo(torinese, (Vector2)(scriptedObjects["statue"].transform.position + new Vector3(0, 3)), false, 10, () => { wait = false; });

        mapEngine.ChangeBorderBounds();
        EnableCameraCursorTarget(true);
        mapEngine.DisableCameraBoundCheck = false;
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        foreach (var e in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) if (e.GetComponent<CharacterInput>() != null && e != torinese.gameObject) e.GetComponent<CharacterInput>().RestoreFromScriptedMode();
        // The player gets 0.7 s of invulnerability right after control is given back.
        playerCharacter.Health.TempInvulnerabilityWindow(0.7f);

        yield return new WaitForSeconds(2.0f);

        // Two seconds later the boss is deactivated, whether or not he has reached the target.
        torinese.gameObject.SetActive(false);
    }

    private IEnumerator SpawnTram(int enemyCount)
    {
        // Set first, so BossFight starts no second tram while this one is running.
        tramActive = true;
        GameCharacter shootingPassenger = null;
        // The tram starts 10 units left of the background image at y -1.75 and is driven through
        // its speed, not its rigidbody velocity.
        var tram = Instantiate(tram_reinforcement, new Vector3(mapEngine.backgroundImage.bounds.min.x - 10, -1.75f, 0), Quaternion.identity, mapEngine.objectsRoot.transform);
        tram.GetComponent<Rigidbody2D>().velocity = Vector3.zero;

        while (tram == null) yield return null;
        // A count of 0 or less makes the passenger tram instead of a stop with reinforcements.
        if (enemyCount <= 0)
        {
            //special reinforcement
            var spawnIndex = 0;
            // Uses the last spawner whose weapon fires pistol bullets, or index 0 if none does.
            for (var i = 0; i < tramReinforcements.Length; i++)
            {
                if (tramReinforcements[i].characterData.weaponData.bulletType == BulletManager.BulletType.Pistol) spawnIndex = i;
            }
            shootingPassenger = tramReinforcements[spawnIndex].SpawnSingle();
            shootingPassenger.transform.position = tram.transform.position + new Vector3(-0.77f, -0.725f);
            shootingPassenger.CharacterInput.SwitchToScriptedMode();
            shootingPassenger.CharacterInput.DrawGun(null, true);
            shootingPassenger.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);
            shootingPassenger.CharacterInput.EnableFootCollision(false);
            // The passenger rides the tram: invulnerable, parented to it, with physics off, raised
            // one unit, tinted grey, and its shots pass through the tram body and the boss.
            shootingPassenger.Health.Invulnerable = true;
            shootingPassenger.GetComponent<MapObjectBehaviour>().heightOffset = 1;
            shootingPassenger.CharacterInput.SetOvelayColor(new Color(0.75f, 0.75f, 0.75f, 1));
            shootingPassenger.transform.SetParent(tram.transform);
            shootingPassenger.GetComponent<Rigidbody2D>().isKinematic = true;
            shootingPassenger.GetComponent<Rigidbody2D>().simulated = false;
            shootingPassenger.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
            shootingPassenger.CharacterInput.IgnoredCollidersWhenFiring.Add(tram.transform.Find("Body").GetComponent<Collider2D>());
            shootingPassenger.CharacterInput.IgnoredCollidersWhenFiring.Add(torinese.CharacterInput.coarseCollider);
            // The Driver sprite is hidden and replaced by a plain copy with the same sprite, flip
            // and transform before the tram's animator is enabled.
            if (tram.transform.Find("Driver") != null)
            {
                var toHide = tram.transform.Find("Driver").GetComponent<SpriteRenderer>();
                var copy = new GameObject("DriverCopy");
                copy.transform.SetParent(tram.transform.Find("Driver").transform.parent);
                copy.transform.localPosition = tram.transform.Find("Driver").transform.localPosition;
                copy.transform.localScale = tram.transform.Find("Driver").transform.localScale;
                var s = copy.AddComponent<SpriteRenderer>();
                toHide.enabled = false;
                s.sprite = toHide.sprite;
                s.flipX = toHide.flipX;
            }
            yield return null;
            var tramAnimator = tram.GetComponent<Animator>();
            tramAnimator.enabled = true;
            tramAnimator.SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
            tramAnimator.SetTrigger(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_DOORS_OPEN, tramAnimator.transform.position);
        }
        // Both tram kinds enter at speed 4 with foot collision off and drag 1.
        tram.speed = 4;
        tram.footCollider.enabled = false;
        AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TRAM_BRAKE, tram.gameObject);
        tram.GetComponent<Rigidbody2D>().drag = 1;

        if (!torinese.Health.Invulnerable && !stranglePlayer)
        {
            if (enemyCount > 0)
            {
                while (tram.transform.position.x < 1 && tram.speed > 0.01f && !torinese.Health.Invulnerable && !stranglePlayer)
                {
                    // From x -1 the speed falls linearly to zero at x 1: at x -1 it is 4, at x 0
                    // it is 2, at x 0.5 it is 1.
                    if (tram.transform.position.x >= -1) tram.speed = (1 - ((tram.transform.position.x - (-1)) / 2)) * 4;
                    yield return null;
                }

                // The door opens and enemies spawn only if the fight is still going; otherwise the
                // tram just speeds up and leaves.
                if (!torinese.Health.Invulnerable && !stranglePlayer)
                {
                    tram.speed = 0;
                    if (tram.transform.Find("Driver") != null)
                    {
                        var toHide = tram.transform.Find("Driver").GetComponent<SpriteRenderer>();
                        var copy = new GameObject("DriverCopy");
                        copy.transform.SetParent(tram.transform.Find("Driver").transform.parent);
                        copy.transform.localPosition = tram.transform.Find("Driver").transform.localPosition;
                        copy.transform.localScale = tram.transform.Find("Driver").transform.localScale;
                        var s = copy.AddComponent<SpriteRenderer>();
                        toHide.enabled = false;
                        s.sprite = toHide.sprite;
                        s.flipX = toHide.flipX;
                    }
                    var tramAnimator = tram.GetComponent<Animator>();
                    tramAnimator.enabled = true;
                    tramAnimator.SetLayerWeight(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor, 1f);
                    tramAnimator.SetTrigger(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front);

                    // Waits for the front door to be fully open, then turns the animator off
                    // before spawning enemies.
                    while (tramAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.VehicleAnimator.Layers.FrontDoor).shortNameHash != Globals.AnimatorHashes.VehicleAnimator.States.Door_Open)
                    {
                        yield return null;
                    }
                    tramAnimator.enabled = false;
                    // SpawnTram does not go on until every reinforcement has been released.
                    yield return StartCoroutine(TramReinforcements(tram, enemyCount));
                }
            }
            else
            {
                tram.speed = 3.2f;

                // The passenger tram runs at 3.2 until its body is fully past the right edge of
                // the background bounds.
                while (tram != null && tram.gameObject.activeSelf && tram.transform.position.x < mapEngine.backgroundBounds.bounds.max.x + tram.renderer_body.bounds.extents.x)
                {
                    // While inside the background's x range the passenger fires every 0.1 s at the
                    // bottom edge of the background, 0.2 units of random spread to either side.
                    if (shootingPassenger != null && shootingPassenger.transform.position.x >= mapEngine.backgroundBounds.bounds.min.x && shootingPassenger.transform.position.x <= mapEngine.backgroundBounds.bounds.max.x)
                        ShootToPoint(shootingPassenger.CharacterInput, shootingPassenger.gameObject, new Vector3(shootingPassenger.transform.position.x + UnityEngine.Random.Range(-0.2f, 0.2f), mapEngine.backgroundBounds.bounds.min.y), BulletManager.BulletType.Pistol, true);
                    yield return new WaitForSeconds(BOSS_SHOOT_INTERVAL);
                }
            }
        }

        // Speeds up by 1 per second back to 4, for example from 3.2 in about 0.8 s, and then the
        // tram is destroyed.
        while (tram.speed < 4 && tram != null && tram.gameObject.activeSelf)
        {
            tram.speed += Time.deltaTime;
            yield return null;
        }
        if (tram != null && tram.gameObject.activeSelf) Destroy(tram.gameObject);

        // Clearing the flag lets BossFight send the next tram.
        tramActive = false;
    }

    private IEnumerator TramReinforcements(VehicleInput tram, int count)
    {
        // One enemy every 0.5 s; spawning stops as soon as the boss is invulnerable or a strangle
        // starts.
        for (var i = 0; i < count && !torinese.Health.Invulnerable && !stranglePlayer; ++i)
        {
            // Clamped so that more enemies than spawners reuse the last one: with 4 spawners, the
            // fifth and sixth also use index 3.
            var index = Mathf.Clamp(i, 0, tramReinforcements.Length - 1);
            var chara = tramReinforcements[index].SpawnSingle();
            chara.transform.position = tram.transform.position + new Vector3(-0.85f, -0.9f, 0);
            chara.CharacterInput.SwitchToScriptedMode();
            chara.CharacterInput.DrawGun();
            // Each enemy knows about the player at once and walks straight down out of the door,
            // black-tinted, with a 0.2 s invulnerability window.
            chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1;
            chara.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f);
            chara.CharacterInput.EnableFootCollision(false);
            chara.CharacterInput.currentAxis = Vector2.down;
            chara.Health.TempInvulnerabilityWindow(0.2f);
            chara.GetComponent<MapObjectBehaviour>().heightOffset = 0.3f;
            chara.CharacterInput.SetOvelayColor(new Color(0, 0, 0, 1));
            chara.CharacterInput.SetOvelayColor(new Color(1, 1, 1, 1), true);
            // Each enemy gets its own entry coroutine, so several can step down at the same time.
            StartCoroutine(TramReinforcementEntry(chara));
            yield return new WaitForSeconds(0.5f);
        }
    }

    private IEnumerator TramReinforcementEntry(GameCharacter chara)
    {
        if (chara != null)
        {
            var startingHeight = chara.CharacterInput.FootPosition.y;
            // Scripted control lasts until the foot has dropped 4 units below where it spawned.
            while (chara.CharacterInput.FootPosition.y > startingHeight - 4)
            {
                yield return null;
            }

            chara.CharacterInput.currentAxis = Vector2.zero;
            if (chara.CharacterInput.AIBrain != null)
            {
                // On landing, awareness of the player and any sidekick is set again before AI
                // control is given back.
                chara.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1;
                if (FindSidekick() != null) chara.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1;
            }
            chara.CharacterInput.RestoreFromScriptedMode();
            chara.CharacterInput.EnableFootCollision(true);
            chara.GetComponent<MapObjectBehaviour>().heightOffset = 0;
            // When it dies the body is cleared by its own ClearBody coroutine.
            chara.OnDeath += delegate (GameCharacter c)
            {
                StartCoroutine(c.CharacterInput.ClearBody(true));
            };
            yield return new WaitForSeconds(1.5f);
        }
    }
}
