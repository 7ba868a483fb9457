/*
 * Runs a boss level as one chain of coroutines: Start goes through the intro, four arena stages,
 * the final fight, a slow-motion kill effect, the epilogue and the exit, then loads the next
 * level. A checkpoint is saved after the fourth stage, so a reload that has a checkpoint goes
 * straight to the final fight. Each stage in BlockPoint pins the camera and the map borders to one
 * strip of the map. It then starts BossFight alongside, which moves the boss between shooting
 * points through TorineseGoTo until a health threshold ends the stage. The boss, its AI brain, the
 * health bar and the two sidekick slots are fields that these coroutines share, and OnBossHit and
 * the Invulnerable flag link the boss's health to the stage flow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.DataStructures;
using StatsAndAchievements;

public class SceneScript_e1_l7_1_duomo : SceneScript
{
    #region Area_Constants
    /// <summary>
    /// Horizontal edge of the stage borders and the X position of the left row of spot lights.
    /// </summary>
    private const float LEFT_SIDE = -10.1f;
    /// <summary>
    /// Horizontal edge of the stage borders and the X position of the right row of spot lights.
    /// </summary>
    private const float RIGHT_SIDE = 10.22f;

    /// <summary>
    /// One pair of spot lights is built per entry, at this height. SetupLights reads the four
    /// arrays below with the same index, so each of them needs at least as many entries as this
    /// one.
    /// </summary>
    private readonly float[] LIGHT_HEIGHTS = new float[]
    {
        -7.45f,
        -4.55f,
        -1.05f,
        2.55f
    };

    /// <summary>
    /// Vertical offset from each left light's base to the far end of its cone; SetupLights adds it
    /// to the cone end point.
    /// </summary>
    private readonly float[] LIGHT_INCLINATION_LEFT = new float[]
    {
        -1.5f,
        -1.1f,
        -1.1f,
        -1.1f
    };

    private readonly float[] LIGHT_INCLINATION_RIGHT = new float[]
    {
        -1.5f,
        -1.1f,
        -1.1f,
        -1.1f
    };

    /// <summary>
    /// Horizontal reach of each left cone, measured rightwards from LEFT_SIDE. For entry 0 the cone
    /// runs from (-10.1, -7.45) to (-6.7, -8.95).
    /// </summary>
    private readonly float[] LIGHT_DISTANCE_LEFT = new float[]
    {
        3.4f,
        3.5f,
        3.5f,
        3.5f
    };

    /// <summary>
    /// Horizontal reach of each right cone, subtracted from RIGHT_SIDE so the cone points left. For
    /// entry 0 it runs from (10.22, -7.45) to (6.82, -8.95).
    /// </summary>
    private readonly float[] LIGHT_DISTANCE_RIGHT = new float[]
    {
        3.4f,
        3.6f,
        3.5f,
        3.5f
    };

    /// <summary>
    /// Y of the top border for each arena stage, walked from the lowest value to the highest. The
    /// index also keys BOSS_SHOOTING_POINTS and sets that stage's health threshold in BlockPoint.
    /// </summary>
    private readonly float[] BLOCKING_POINTS = new float[]
    {
        -5.5f,
        -2.3f,
        0.2f,
        3.65f
    };
    #endregion

    #region Boss_Constants
    /// <summary>
    /// Pause in seconds after the boss reaches a shooting point and before it enters AttackStance.
    /// </summary>
    private const float PRE_SHOOT_WAIT = 0.3f;
    /// <summary>
    /// Pause in seconds after the boss returns to StandStill and before it moves to the next point.
    /// </summary>
    private const float POST_SHOOT_WAIT = 0.3f;

    /// <summary>
    /// Spot the boss climbs to after the last stage, where the final fight takes place. The
    /// epilogue places its props near it as well.
    /// </summary>
    private readonly Vector3 BOSS_FINAL_POSITION = new Vector3(0f, 8.8f, 0f);
    /// <summary>
    /// Base boss health, which GetStartingHitPoints scales by difficulty and clamps to between 100
    /// and 180.
    /// </summary>
    private const int BOSS_HIT_POINTS = 100;

    /// <summary>
    /// Standing spots for the two final-fight sidekicks. SpawnFinalSidekick drops each one 0.5
    /// outward and 0.5 above its spot, then walks it here.
    /// </summary>
    private readonly Vector3 BOSS_SIDEKICK_POS_L = new Vector3(-3.3f, 9.3f, 0f);
    private readonly Vector3 BOSS_SIDEKICK_POS_R = new Vector3(3.3f, 9.3f, 0f);
    /// <summary>
    /// Longest interval in seconds between sidekick respawn checks in the final fight;
    /// FinalBossFight divides it by the difficulty factor.
    /// </summary>
    private const float BOSS_SIDEKICK_SPAWN_TIME = 6;

    private struct BossShootingPointInfo
    {
        /// <summary>
        /// Map point the boss walks to before it shoots.
        /// </summary>
        public Vector2 position;
        /// <summary>
        /// Seconds the boss stays in AttackStance at this point.
        /// </summary>
        public float shootingTime;
    }

    /// <summary>
    /// Per-stage loop of shooting points, keyed by the BlockPoint index. BossFight cycles each
    /// array with wrap-around, so the order of entries is the order the boss visits. Later stages
    /// have longer shooting times: 1, 1.2, 1.4 and then 1.6 seconds.
    /// </summary>
    private Dictionary<int, BossShootingPointInfo[]> BOSS_SHOOTING_POINTS = new Dictionary<int, BossShootingPointInfo[]>()
    {
        {
            0,
            new BossShootingPointInfo[]
            {
                new BossShootingPointInfo() { position = new Vector2(-6.54f, -7.7f), shootingTime = 1f },
                new BossShootingPointInfo() { position = new Vector2(-6f, -9.6f), shootingTime = 1f },
                new BossShootingPointInfo() { position = new Vector2(-2.33f, -8f), shootingTime = 1f },

                new BossShootingPointInfo() { position = new Vector2(2.23f, -8f), shootingTime = 1f },
                new BossShootingPointInfo() { position = new Vector2(6.2f, -9.57f), shootingTime = 1f },

                new BossShootingPointInfo() { position = new Vector2(0f, -8f), shootingTime = 1f }
            }
        },
        {
            1,
            new BossShootingPointInfo[]
            {
                new BossShootingPointInfo() { position = new Vector2(-2.79f, -4.72f), shootingTime = 1.2f },
                new BossShootingPointInfo() { position = new Vector2(-6.16f, -5.85f), shootingTime = 1.2f },
                new BossShootingPointInfo() { position = new Vector2(-1.52f, -4.75f), shootingTime = 1.2f },

                new BossShootingPointInfo() { position = new Vector2(2.77f, -4.72f), shootingTime = 1.2f },
                new BossShootingPointInfo() { position = new Vector2(6.16f, -5.85f), shootingTime = 1.2f },
                new BossShootingPointInfo() { position = new Vector2(1.59f, -4.8f), shootingTime = 1.2f },
            }
        },
        {
            2,
            new BossShootingPointInfo[]
            {
                new BossShootingPointInfo() { position = new Vector2(-3.45f, -2.7f), shootingTime = 1.4f },
                new BossShootingPointInfo() { position = new Vector2(-7f, -2.7f), shootingTime = 1.4f },
                new BossShootingPointInfo() { position = new Vector2(-1.5f, -2.7f), shootingTime = 1.4f },

                new BossShootingPointInfo() { position = new Vector2(1.5f, -2.7f), shootingTime = 1.4f },
                new BossShootingPointInfo() { position = new Vector2(3.45f, -2.7f), shootingTime = 1.4f },
                new BossShootingPointInfo() { position = new Vector2(7f, -2.7f), shootingTime = 1.4f },

                new BossShootingPointInfo() { position = new Vector2(1.5f, -2.7f), shootingTime = 1.4f },
            }
        },
        {
            3,
            new BossShootingPointInfo[]
            {
                new BossShootingPointInfo() { position = new Vector2(-3.4f, 0.8f), shootingTime = 1.6f },
                new BossShootingPointInfo() { position = new Vector2(-6.45f, 1.1f), shootingTime = 1.6f },
                new BossShootingPointInfo() { position = new Vector2(-5.5f, -1.1f), shootingTime = 1.6f },

                new BossShootingPointInfo() { position = new Vector2(-1.55f, -1.23f), shootingTime = 1.6f },
                new BossShootingPointInfo() { position = new Vector2(1.55f, -1.23f), shootingTime = 1.6f },
                new BossShootingPointInfo() { position = new Vector2(5.5f, -1.1f), shootingTime = 1.6f },

                new BossShootingPointInfo() { position = new Vector2(6.45f, 1.1f), shootingTime = 1.6f },
                new BossShootingPointInfo() { position = new Vector2(3.5f, 0.8f), shootingTime = 1.6f },
            }
        }
    };

    #endregion


    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    /// <summary>
    /// Template that SetupLights clones twice for every entry of LIGHT_HEIGHTS.
    /// </summary>
    public LightSource_SpotCone spotLight;
    public MotionComic.MotionComicData epilogueMotionComicData;

    /// <summary>
    /// Cloned in the epilogue in place of the boss, which is deactivated. Its Animator drives the
    /// execution sequence.
    /// </summary>
    public GameObject prop_boss03_executionProp;
    /// <summary>
    /// Cloned over the player in the epilogue while the player object is hidden. Once its one-shot
    /// ends, its Torso and Legs children are turned off.
    /// </summary>
    public GameObject prop_pieroDropGlasses;

    public AnimatorOverrideController char01Animator_gun;
    public AnimatorOverrideController char01Animator_noGlasses;

    /// <summary>
    /// Spawner 0 is used while the boss has more than a quarter of its starting health, and spawner
    /// 1 after that.
    /// </summary>
    public CharacterSpawner[] bossSidekicks;

    /// <summary>
    /// Asset cloned in FinalBossFight and then edited, so the changes apply only to the clone and
    /// not to the shared asset.
    /// </summary>
    public CharacterData boss_finalFightData;

    private int currentBossIndex = 0;

    /// <summary>
    /// The boss's AI brain, cast once in InitialSetup. Clearing its path and watching its path
    /// version is how the stage coroutines stop and steer the boss.
    /// </summary>
    private IdleBrain torineseAIBrain;

    private GameCharacter torinese;

    /// <summary>
    /// Shared health bar. BossFight creates it when it is null, the last BlockPoint stage hides it
    /// and sets it to null, and FinalBossFight shows it again.
    /// </summary>
    private UI_HealthBar bossBar;

    /// <summary>
    /// Slot 0 holds the left final-fight sidekick and slot 1 the right one. A null slot means the
    /// next spawn check fills it.
    /// </summary>
    private GameCharacter[] sidekicks = new GameCharacter[2];

    IEnumerator Start()
    {
        // The base setup has to finish first, because the steps below use the boss, the brain and
        // the lights that InitialSetup creates.
        yield return Initialize(Globals.SceneType.FootScene);

        // With no checkpoint, the whole approach runs. With one, the four stages are skipped and
        // the boss starts the final fight at its full starting health.
        if(FootSceneInitializer.LastLoadedLevel_CheckpointPosition == null)
        {    
            yield return BossIntro();

            yield return BlockPoint(0);
            yield return BlockPoint(1);
            yield return BlockPoint(2);
            yield return BlockPoint(3);

            // Saved only after the fourth stage, so dying during the final fight resumes at this
            // point and not at the intro.
            FootSceneInitializer.SaveCheckpoint(new Vector3(0f, 4.8f, 0f), 1);
        }

        yield return FinalBossFight();
        yield return BossKillEffect();
        yield return Epilogue();
        yield return Leave();

        // Runs only after Leave has faded the screen and waited its two seconds.
        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
    }

    /// <summary>
    /// Handler for each hit on the boss. Once the remaining health drops below 10% of the starting
    /// value (below 10 of 100), the boss is made invulnerable. It only ever sets the flag;
    /// BossFight and FinalBossFight clear it again.
    /// </summary>
    private void OnBossHit(float damage, float remaining)
    {
        if(remaining < torinese.Health.StartingValue * .1f)
        {
            torinese.Health.Invulnerable = true;
        }
    }

    /// <summary>
    /// Spawns and prepares the boss, makes its shots pass through columns and the top bound, tints
    /// the camera and builds the lights. The scene steps in Start depend on all of this.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        // Epilogue later reads scriptedObjects["altar"], so that entry has to exist by then.
        FindObjectsByName("altar");

        torinese = SpawnSingleCharacter("torineseSpawner", "torinese");
        // Subscribed once here, so the 10% invulnerability rule applies in every stage and in the
        // final fight.
        torinese.Health.OnHit += OnBossHit;
        torinese.gameObject.AddComponent<CharacterLightTrigger>();
        // A fresh list, filled below with the solid areas of the columns.
        torinese.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
        // Stops the boss from colliding with the map's top bound collider, so it can move past the
        // current top border.
        torinese.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>(), true);
        torinese.Health.HitPoints = GetStartingHitPoints();

        // Only direct children of objectsRoot whose names contain "column" and that have a solid
        // area are added. This lets the boss's shots pass through those pillars.
        foreach (Transform item in mapEngine.objectsRoot.transform)
        {
            if(item.GetComponent<MapObject>() != null)
            {
                if(item.name.Contains("column") && item.GetComponent<MapObject>().solidArea != null)
                {
                    torinese.CharacterInput.IgnoredCollidersWhenFiring.Add(item.GetComponent<MapObject>().solidArea);
                }
            }
        }

        // Direct cast, which throws InvalidCastException if the spawned boss uses any other brain
        // type.
        torineseAIBrain = (IdleBrain)torinese.CharacterInput.AIBrain;

        // OnMapLeave sets this post-process value back to 0.7.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 1.1f);

        SetupLights();

        yield return null;
    }

    private IEnumerator BossIntro()
    {
        // Both characters stay under script control until the boss is back at its spawn point.
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        torinese.CharacterInput.SwitchToScriptedMode();

        Vector3 torineseStartingPos = torinese.transform.position;
        // Moves the boss 2.5 units below its spawn point. The fade loop below measures its
        // progress against that same offset.
        torinese.transform.position = torineseStartingPos + Vector3.down * 2.5f;

        bool wait = true;
        // The player walks to a point 2 units below the lowered boss. The callback clears wait
        // when the walk ends.
        GoTo(playerCharacter, torinese.transform.position + Vector3.down * 2f, true, 4f, delegate
        {
            wait = false;
        });

        while(wait)
        {
            yield return null;
        }

        wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = false,
                    portraitID = "torinese",
                    localizedTextID = "sceneScript_e1_l7_1_duomo-00"
                }
            },
            delegate
            {
                wait = false;
            },
            false,
            false,
            0f);

        while(wait)
        {
            yield return null;
        }

        wait = true;
        // Sends the boss back up to its spawn point. Setting the looking direction afterwards
        // keeps it at 270 degrees while it moves.
        GoTo(torinese, torineseStartingPos, true, 4f, delegate
        {
            wait = false;
        });

        torinese.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270);

        float progress = 0f;
        while (wait)
        {
            // Share of the 2.5-unit climb still remaining, applied as a grey overlay. At the start
            // this is 1 (white), halfway it is 0.5, and at the spawn point it is 0 (black), which
            // matches the black overlay BossFight uses.
            progress = (torineseStartingPos.y - torinese.transform.position.y) / 2.5f;
            torinese.CharacterInput.SetOvelayColor(new Color(progress, progress, progress, 1f));

            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        // Aims the player 2 units above itself, toward the boss's spawn point, when control
        // returns.
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.up * 2f);
        torinese.CharacterInput.RestoreFromScriptedMode();
    }

    /// <summary>
    /// One arena stage. It waits for the player, scrolls the camera so its top edge sits on
    /// BLOCKING_POINTS[index], and fixes the borders to that strip. Then it runs BossFight(index)
    /// until health drops below the stage threshold, and finally moves the boss to the next strip
    /// or, after the last stage, up to BOSS_FINAL_POSITION.
    /// </summary>
    private IEnumerator BlockPoint(int index)
    {
        // Waits until the player's feet are within 1.1 camera heights below the blocking line.
        // With a camera 10 units tall and index 0 (-5.5), that means at or above y = -16.5.
        while(playerCharacter.CharacterInput.FootPosition.y < BLOCKING_POINTS[index] - mapEngine.MapCamera.OrthographicBounds().size.y * 1.1f)
        {
            yield return null;
        }

        // Cursor targeting and the border check are turned off so that the scripted camera target
        // below is not overridden or clamped.
        EnableCameraCursorTarget(false, false);
        mapEngine.DisableCameraBoundCheck = true;

        bool wait = true;
        while(wait)
        {
            // A camera centre of blocking line minus half the view height puts the top edge of the
            // view on the line. The loop ends once the centre is within 0.5 of that Y.
            mapEngine.SetTarget(new Vector2(
                mapEngine.MapCamera.transform.position.x, 
                BLOCKING_POINTS[index] - mapEngine.MapCamera.OrthographicBounds().extents.y));

            if(Mathf.Abs(mapEngine.MapCamera.transform.position.y - BLOCKING_POINTS[index] + mapEngine.MapCamera.OrthographicBounds().extents.y) < .5f)
            {
                wait = false;
            }

            yield return null;
        }

        // Borders are the fixed left and right sides, with the top on the blocking line and the
        // bottom 1.25 camera heights below it.
        mapEngine.ChangeBorderBoundsBySides(
            LEFT_SIDE, 
            RIGHT_SIDE, 
            BLOCKING_POINTS[index], 
            BLOCKING_POINTS[index] - mapEngine.MapCamera.OrthographicBounds().size.y * 1.25f);

        mapEngine.DisableCameraBoundCheck = false;

        EnableCameraCursorTarget(true, true);

        bool goNext = false;

        currentBossIndex = index;
        // Started alongside and not awaited. BossFight stops on its own when the Invulnerable flag
        // is set below.
        StartCoroutine(BossFight(index));

        while(!goNext)
        {
            // Health threshold for the stage: half the starting health plus the unused stages'
            // share of the other half. With 100 starting health the thresholds are 87.5, 75, 62.5
            // and 50 for index 0 to 3.
            if(torinese.Health.HitPoints < torinese.Health.StartingValue/2f + (torinese.Health.StartingValue / 2f)/(BLOCKING_POINTS.Length) * (BLOCKING_POINTS.Length - index - 1))
            {
                goNext = true;
            }

            yield return null;
        }

        // Setting this also ends the BossFight loop at its next check, and the player can no
        // longer damage the boss while it moves.
        torinese.Health.Invulnerable = true;
        torinese.CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, true);

        float elapsed = 0f;
        bool? arrived = null;

        // Clears the path again every frame until the brain reports none, so a path from BossFight
        // is not followed during the move.
        do
        {
            torineseAIBrain.ClearCurrentPath();
            yield return null;
        }
        while(torineseAIBrain.CurrentMovementPath != null);

        // X = 0 at the centre Y of the current strip, which is where the camera was centred.
        Vector2 target = new Vector2(0f, BLOCKING_POINTS[index] - mapEngine.MapCamera.OrthographicBounds().extents.y);

        StartCoroutine(TorineseGoTo(target, delegate(bool a)
        {
            arrived = a;
        }));

        // Waits at most 6 seconds. If the callback never fires, the script goes on anyway.
        while(arrived == null && elapsed < 6f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if(index < BLOCKING_POINTS.Length - 1)
        {
            // Centre of the next strip, where the next BlockPoint call will find the boss.
            target = new Vector2(0f, BLOCKING_POINTS[index + 1] - mapEngine.MapCamera.OrthographicBounds().extents.y);

            arrived = null;
            elapsed = 0f;

            do
            {
                torineseAIBrain.ClearCurrentPath();
                yield return null;
            }
            while(torineseAIBrain.CurrentMovementPath != null);

            StartCoroutine(TorineseGoTo(target, delegate(bool a)
            {
                arrived = a;
            }));
                
            while(arrived == null && elapsed < 6f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // If the walk timed out or ended more than 0.75 from the target, the boss is
            // teleported. The transform-to-foot offset is kept so that the feet, not the pivot,
            // land on the target.
            if(arrived == null || ((Vector2)torinese.CharacterInput.FootPosition - target).magnitude > .75f)
            {
                torinese.transform.position = (Vector3)target + (torinese.transform.position - (Vector3)torinese.CharacterInput.FootPosition);
            }

            torinese.CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, false);
        }
        else
        {
            // Hidden and set to null so FinalBossFight creates a new bar for the new health data.
            bossBar.gameObject.SetActive(false);
            bossBar = null;

            target = new Vector2(0f, BLOCKING_POINTS[BLOCKING_POINTS.Length - 1] - mapEngine.MapCamera.OrthographicBounds().extents.y);

            arrived = null;
            elapsed = 0f;

            do
            {
                torineseAIBrain.ClearCurrentPath();
                yield return null;
            }
            while(torineseAIBrain.CurrentMovementPath != null);

            StartCoroutine(TorineseGoTo(target, delegate(bool a)
            {
                arrived = a;
            }));

            while(arrived == null && elapsed < 6f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            torinese.CharacterInput.SwitchToScriptedMode();
            // Foot collision is off for the climb, which lets the scripted walk to
            // BOSS_FINAL_POSITION pass over the map.
            torinese.CharacterInput.EnableFootCollision(false);
            wait = true;
            GoTo(torinese, BOSS_FINAL_POSITION, false, 6f, delegate
            {
                wait = false;
            });

            while(wait)
            {
                // The player is frozen when they get above the boss's feet. Control comes back
                // once they are more than 3 units below it, so the player cannot overtake the
                // climbing boss.
                if(playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer)
                {
                    if(playerCharacter.CharacterInput.FootPosition.y > torinese.CharacterInput.FootPosition.y)
                    {
                        playerCharacter.CharacterInput.SwitchToScriptedMode();
                        playerCharacter.CharacterInput.currentAxis = Vector2.zero;
                    }
                }
                else if(playerCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled)
                {
                    if(playerCharacter.CharacterInput.FootPosition.y < torinese.CharacterInput.FootPosition.y - 3f)
                    {
                        playerCharacter.CharacterInput.RestoreFromScriptedMode();
                    }
                }

                // Each frame, the top border is raised to the boss's height whenever that is above
                // the background image, so the camera can follow the boss upward.
                mapEngine.ChangeBorderBoundsBySides(
                    mapEngine.backgroundBounds.bounds.min.x, 
                    mapEngine.backgroundBounds.bounds.max.x, 
                    Mathf.Max(mapEngine.backgroundImage.bounds.max.y, torinese.transform.position.y), 
                    mapEngine.backgroundBounds.bounds.min.y);

                yield return null;
            }

            torinese.CharacterInput.EnableFootCollision(true);
            torinese.CharacterInput.RestoreFromScriptedMode();
            playerCharacter.CharacterInput.RestoreFromScriptedMode();
            torinese.CharacterInput.IgnoreCollision(playerCharacter.CharacterInput, false);
        }
    }

    /// <summary>
    /// Moves the boss through the stage's shooting points in order and shoots at each one it
    /// reaches. It keeps going until health reaches zero or the boss becomes invulnerable. The
    /// condition is checked only between points, so the waits at the current point still run to the
    /// end.
    /// </summary>
    private IEnumerator BossFight(int index)
    {
        int shootingPointIndex = 0;

        // The bar is made once and kept for the later stages, which only reach here with a
        // non-null bar.
        if(bossBar == null)
        {
            bossBar = GameUI.instance.root_BossHealthBars.ShowBar("torinese", torinese);
        }

        torinese.CharacterInput.SetOvelayColor(Color.black, true);
        torinese.CharacterInput.coarseCollider.enabled = false;

        // Each stage starts vulnerable, because the previous stage or OnBossHit set the flag.
        torinese.Health.Invulnerable = false;
        
        while(torinese.Health.HitPoints > 0 && !torinese.Health.Invulnerable)
        {
            Vector2 target = BOSS_SHOOTING_POINTS[index][shootingPointIndex].position;
            float shootingTime = BOSS_SHOOTING_POINTS[index][shootingPointIndex].shootingTime;
        
            bool? arrived = null;
            StartCoroutine(TorineseGoTo(target, delegate(bool a)
            {
                arrived = a;
            }));

            while(arrived == null)
            {
                yield return null;
            }

            // On a failed walk (the feet end more than two foot radii from the point), the boss
            // skips shooting and goes on to the next point.
            if(arrived.Value)
            {
                yield return new WaitForSeconds(PRE_SHOOT_WAIT);
                torinese.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.AttackStance;
                yield return new WaitForSeconds(shootingTime);
                torinese.CharacterInput.AIBrain.MovementBehaviour = MovementBehaviours.StandStill;
                yield return new WaitForSeconds(POST_SHOOT_WAIT);
            }

            // Wraps around the array. Stage 0 has 6 points, so after point 5 the boss goes back to
            // point 0.
            shootingPointIndex = (shootingPointIndex + 1) % BOSS_SHOOTING_POINTS[index].Length;
            yield return null;
        }
    }

    /// <summary>
    /// Asks the brain for a path to target and watches it. OnFinish gets true when the feet end
    /// within two foot radii of the target; with a foot radius of 0.3 that is 0.6 units.
    /// </summary>
    private IEnumerator TorineseGoTo(Vector2 target, System.Action<bool> OnFinish)
    {
        // Taken before the path is cleared. The watch loop below runs only while the brain's
        // counter equals this value, so any other value ends the watch early.
        uint pathVersion = torineseAIBrain.currentMovementPathVersion + 1;

        torineseAIBrain.ClearCurrentPath();

        // A new Goto is issued only after the old path is gone.
        while(torineseAIBrain.CurrentMovementPath != null)
        {
            yield return null;
        }

        torineseAIBrain.Goto(target.ToPositionClass());

        float elapsed = 0f;
        // Allows up to 3 seconds for a path to appear. If none appears, the next loop finds a null
        // path and ends at once.
        while(torineseAIBrain.CurrentMovementPath == null && elapsed < 3f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        bool arrived = false;

        while(!arrived && torineseAIBrain.currentMovementPathVersion == pathVersion)
        {
            // Counts as finished when there is no path, when the path has at most one node, or
            // when the execution point has gone past the last node.
            if(torineseAIBrain.CurrentMovementPath == null || 
               torineseAIBrain.CurrentMovementPath.Count <= 1 || 
               torinese.CharacterInput.AIPathExecutionPoint >= torineseAIBrain.CurrentMovementPath.Count)
            {
                arrived = true;
            }

            yield return null;
        }

        if(OnFinish != null)
        {
            OnFinish(((Vector2)torinese.CharacterInput.FootPosition - target).magnitude <= torinese.CharacterInput.FootRadius * 2f);
        }
    }

    /// <summary>
    /// Swaps the boss to its final-fight data, walks the player into place, and sets the boss's
    /// health from what was left after the stages. It then spawns sidekicks on a timer until the
    /// boss dies and kills any sidekicks still alive.
    /// </summary>
    private IEnumerator FinalBossFight()
    {
        // Health at the end of the stages, or the full starting health when the level was resumed
        // from the checkpoint.
        int currentHitPoints = torinese.Health.HitPoints;

        CharacterData torineseData = Object.Instantiate(boss_finalFightData);
        torineseData.animatorControllers = null;
        torineseData.allowInstantKill = false;
        torineseData.allowPush = false;
        // LoadData gets a fresh starting health. The two Hit calls further down bring it back
        // down.
        torineseData.hitPoints = GetStartingHitPoints();
        torinese.LoadData(torineseData);
        torinese.CharacterInput.SetOvelayColor(Color.white);

        if(torinese.GetComponent<CharacterLightTrigger>() != null)
        {
            torinese.GetComponent<CharacterLightTrigger>().enabled = false;
        }

        torinese.CharacterInput.SwitchToScriptedMode();
        torinese.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270);
        torinese.CharacterInput.coarseCollider.enabled  = true;

        // Borders open to the whole background while the player walks up from the last strip.
        mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, 
                                            mapEngine.backgroundBounds.bounds.max.x, 
                                            mapEngine.backgroundImage.bounds.max.y, 
                                            mapEngine.backgroundBounds.bounds.min.y);

        torinese.Health.Invulnerable = true;

        // Waits until the player's feet are within one camera height, minus 1, below the final
        // spot. With a camera 10 units tall that is y >= -0.2.
        while(playerCharacter.CharacterInput.FootPosition.y < BOSS_FINAL_POSITION.y - mapEngine.MapCamera.OrthographicBounds().size.y + 1f)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 90);

        bool wait = true;
        GoTo(playerCharacter, new Vector2(0f, BOSS_FINAL_POSITION.y - mapEngine.MapCamera.OrthographicBounds().size.y + 2.5f), true, 4f, delegate
        {
            wait = false;
        });

        while(wait)
        {
            yield return null;
        }

        // The arena is 2 units narrower on each side than LEFT_SIDE and RIGHT_SIDE. Each vertical
        // edge takes the lower of its two candidates, so the top never goes past the background
        // image.
        mapEngine.ChangeBorderBoundsBySides(
            -8.1f, 8.22f, 
            Mathf.Min(BOSS_FINAL_POSITION.y + mapEngine.MapCamera.OrthographicBounds().size.y, mapEngine.backgroundImage.bounds.max.y), 
            Mathf.Min(BOSS_FINAL_POSITION.y - mapEngine.MapCamera.OrthographicBounds().extents.y * 1.25f, mapEngine.MapCamera.OrthographicBounds().min.y));

        torinese.Health.Invulnerable = false;

        // Hit removes points and does not set them. If the fresh data starts at 100 of 100, this
        // removes 50 and leaves 50.
        if(torinese.Health.HitPoints > GetStartingHitPoints()/2)
        {
            torinese.Health.Hit(GetStartingHitPoints()/2, Time.timeSinceLevelLoad, true);
        }

        // If the stages left the boss at 40% or more but below the current value, the boss is
        // lowered to that value. Ending the stages at 48 gives 50 → 48. At 30 it stays at 50, and
        // after a checkpoint load (100) it also stays at 50.
        if(torinese.Health.HitPoints > currentHitPoints && currentHitPoints >= GetStartingHitPoints()*.4f)
        {
            torinese.Health.Hit(torinese.Health.HitPoints - currentHitPoints, Time.timeSinceLevelLoad, true);
        }
   
        if(bossBar == null)
        {
            bossBar = GameUI.instance.root_BossHealthBars.ShowBar("torinese", torinese);
        }

        // The boss is snapped to the final spot if it is more than 2 units away.
        if(((Vector2)torinese.transform.position - (Vector2)BOSS_FINAL_POSITION).magnitude > 2)
        {
            torinese.transform.position = BOSS_FINAL_POSITION;
        }

        // Awareness is set to full for the player and the player's sidekick. With Blind set, the
        // boss does not need to see them.
        torinese.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
        if(FindSidekick() != null)
        {
            torinese.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;
        }

        torinese.CharacterInput.Blind = true;

        // Starts at 3 so the first spawn check comes sooner than a full interval.
        float spawnTimer = 3f;
        // Clamped to between 4 and 6 seconds: factor 1 gives 6, 1.2 gives 5, 2 gives 3, which is
        // raised to 4, and 0.5 gives 12, which is lowered to 6.
        float spawnTimer_target = Mathf.Clamp(BOSS_SIDEKICK_SPAWN_TIME / GameSettings.GetDifficultyFactor(), 4f, BOSS_SIDEKICK_SPAWN_TIME);

        yield return new WaitForSeconds(.5f);
        torinese.Health.Invulnerable = false;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        torinese.CharacterInput.RestoreFromScriptedMode();

        while(torinese.Health.HitPoints > 0)
        {
            spawnTimer += Time.deltaTime;

            if(spawnTimer >= spawnTimer_target)
            {
                spawnTimer = 0f;

                for(int i = 0; i < 2; i++)
                {
                    if(sidekicks[i] == null)
                    {
                        // StartCoroutine runs SpawnFinalSidekick up to its first yield right away,
                        // and that fills the slot, so the next check will not spawn a second
                        // sidekick there. With 100 starting health, spawner 0 is used above 25 and
                        // spawner 1 at 25 or below.
                        StartCoroutine(SpawnFinalSidekick(i == 0, torinese.Health.HitPoints > torinese.Health.StartingValue/4f ? 0 : 1));
                    }
                }
            }

            yield return null;
        }

        for(int i = 0; i < 2; i++)
        {
            if(sidekicks[i] != null)
            {
                // Deals 1000 damage to any sidekick still alive, so its SpawnFinalSidekick
                // coroutine ends and frees the slot.
                sidekicks[i].HitHealth(1000, Vector2.zero, Vector2.zero, true, false);
            }
        }
    }

    private IEnumerator BossKillEffect()
    {
        // Red flash, followed by a slowdown measured in real time.
        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.red, .5f);

        yield return new WaitForSeconds(.75f);

        float progress = 0f;
        while(progress < 1f)
        {
            progress += Time.unscaledDeltaTime;
            // Time scale drops by 2 per real second and stops at 0.25. From 1 it reaches 0.25
            // after about 0.375 s, and the loop lasts 1 real second.
            Time.timeScale = Mathf.Max(.25f, Time.timeScale - Time.unscaledDeltaTime * 2f);
            yield return null;
        }

        // This wait is in scaled time, so at a time scale of 0.25 it lasts about one real second.
        yield return new WaitForSeconds(.25f);

        Time.timeScale = 1f;
        GameUI.instance.root_Overlay.HideOverlay(1f);
    }

    /// <summary>
    /// Replaces the boss with the execution prop and waits for the player to press fire. It then
    /// zooms in, plays the motion comic and the prop's second one-shot, swaps the player's animator
    /// through the glasses prop, and hands control back with gun drawing locked.
    /// </summary>
    private IEnumerator Epilogue()
    {
        // The player's sidekick is forbidden from here on. GetStartingHitPoints checks
        // FindSidekick, so calls from this point could see no sidekick.
        ForbidSidekick(true);
        playerCharacter.ChangeAnimatorController(char01Animator_gun);

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        torinese.CharacterInput.SwitchToScriptedMode();
        torinese.gameObject.SetActive(false);

        var bossExecutionProp = Object.Instantiate(prop_boss03_executionProp, 
                                                   new Vector3(-.5f, 9.8f, 0f), 
                                                   Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 45);
        // Puts the player 0.5 left of and 1.5 below the prop, at (-1, 8.3).
        playerCharacter.transform.position = bossExecutionProp.transform.position + new Vector3(-.5f, -1.5f, 0f);
        
        if(!playerCharacter.CharacterInput.GunDrawn)
        {
            playerCharacter.CharacterInput.DrawGun(null, true);
        }

        bossExecutionProp.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        bossExecutionProp.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        // Waits until the prop's layer 0 is in the PermanentSprite state before switching it to
        // loop 1.
        while(bossExecutionProp.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }

        bossExecutionProp.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
        bossExecutionProp.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);

        bool wait = true;
        MoveCamera(new Vector2(0f, 8f), 1f, delegate 
        {
            wait = false;
        });

        while(wait)
        {
            yield return null;
        }

        wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = false,
                    portraitID = "torinese_wounded",
                    localizedTextID = "sceneScript_e1_l7_1_duomo-02"
                },
                new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "piero_wounded",
                    localizedTextID = "sceneScript_e1_l7_1_duomo-03"
                }
            },
            delegate
            {
                wait = false;
            },
            false,
            false,
            0f);
        
        while(wait)
        {
            yield return null;
        }

        // The loop ends only when the fire button is held or its axis is above zero. Movement is
        // locked while it runs.
        bool gun = false;
        // Starting at 3 makes the first quote appear after 2 s. After each quote the timer is set
        // to -3, so the next one comes 8 s later (3 s of display plus 5 s).
        float quoteTimer = 3f;

        playerCharacter.CharacterInput.LockMovement = true;

        playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);

        int quoteIndex = 0;
        while(!gun)
        {
            if(playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) ||
                playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0)
            {
                gun = true;
            }

            quoteTimer += Time.deltaTime;
            if(quoteTimer > 5f)
            {
                // Cycles through the dialogue keys ending in 05, 06 and 07 as quoteIndex goes 0,
                // 1, 2 and back to 0.
                GameUI.instance.root_Conversations.ShowCharacterQuote(
                    bossExecutionProp.gameObject, 
                    new Vector2(.5f, .15f), 
                    new Vector2(.5f, 0f), 
                    I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l7_1_duomo-0" + (5 + quoteIndex)), 
                    3f);

                quoteTimer = -3;
                quoteIndex++;

                if(quoteIndex >= 3)
                {
                    quoteIndex = 0;
                }
            }

            // Set again every frame so the player keeps aiming at the boss's last position and
            // facing 45 degrees while waiting for fire.
            playerCharacter.CharacterInput.SetAimTarget(torinese.transform.position + new Vector3(0f, 0f));
            playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 45);

            yield return null;
        }


        // Reads the size before and after the X2 zoom, then animates between them. The loop
        // overwrites the size set by the X2 call starting from its first frame, and the blend
        // takes about 1/4.5 ≈ 0.22 s.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;

        float progress = 0f;
        while(progress < 1f)
        {
            mapEngine.SetTarget(
                bossExecutionProp.transform.position + new Vector3(.5f, -.6f, 0f));
        
            progress += Time.deltaTime * 4.5f;

            // Lerp clamps progress to 1, so the last frame stops exactly at the zoomed size.
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

            yield return null;
        }

        wait = true;
        ShowMotionComic_InGame(epilogueMotionComicData, mapEngine.MapCamera.transform.position, new Color(0f, 0f, 0f, .4f), delegate(int choice)
            {
                wait = false;
            });
        
        while(wait)
        {
            yield return null;
        }

        bossExecutionProp.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        bossExecutionProp.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);

        // Enabled here so the altar's one-shot starts at the same time as the prop's second one.
        scriptedObjects["altar"].GetComponent<Animator>().enabled = true;
        scriptedObjects["altar"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        scriptedObjects["altar"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        EnableCameraCursorTarget(false, false);

        yield return new WaitForSeconds(1f);
        // Awarded one second after the execution one-shot has started.
        StatsManager.SetAchievementStatus(AchievementDictionary.IDs.BOSS_KILL_TORINESE, true);

        wait = true;
        MoveCamera(playerCharacter.transform.position, .4f, delegate 
        {
            wait = false;
        });

        while(wait)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.HolsterGun();
        playerCharacter.CharacterInput.ForceWalk = true;
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270);

        yield return new WaitForSeconds(1f);

        var pieroDroppingGlassesProp = Object.Instantiate(prop_pieroDropGlasses, 
                                                          playerCharacter.transform.position + new Vector3(-.5f, .5f, 0f), 
                                                         Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();

        // The player is hidden while the glasses prop plays. It comes back with the no-glasses
        // animator once the prop's layer 0 reaches PermanentSprite.
        playerCharacter.gameObject.SetActive(false);

        pieroDroppingGlassesProp.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        pieroDroppingGlassesProp.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        while(pieroDroppingGlassesProp.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }


        playerCharacter.ChangeAnimatorController(char01Animator_noGlasses);
        playerCharacter.gameObject.SetActive(true);

        // Only the prop's Torso and Legs are hidden, and the rest of the prop stays in the scene.
        pieroDroppingGlassesProp.gameObject.transform.Find("Torso").gameObject.SetActive(false);
        pieroDroppingGlassesProp.gameObject.transform.Find("Legs").gameObject.SetActive(false);

        playerCharacter.CharacterInput.SetLookingDirection(0f);
        // Locking for float.MaxValue seconds keeps ducking disabled for the rest of the level.
        playerCharacter.CharacterInput.LockDuckingAction(float.MaxValue);

        wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
			    new MotionComicRPGConvo.RPGCOnvoData()
                {
                    left = true,
                    portraitID = "piero_noGlasses_wounded",
                    localizedTextID = "sceneScript_e1_l7_1_duomo-04"
                }
            },
            delegate
            {
                wait = false;
            },
            false,
            false,
            0f);

        while(wait)
        {
            yield return null;
        }

        // Gun drawing stays locked while the player walks to the exit.
        playerCharacter.CharacterInput.LockGunDraw = true;
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.LockMovement = false;
        EnableCameraCursorTarget(true, true);
    }

    /// <summary>
    /// Waits for the player to reach the exit zone at the top of the background. A hint arrow
    /// appears after 5 seconds, then the player is walked out while the screen fades to black.
    /// </summary>
    private IEnumerator Leave()
    {
        float elapsed = 0f;
        
        // Size has to be set before center, because the center setter uses the current width and
        // height. A 4 × 2.5 box centred 1.25 below the background top puts its top edge on that
        // top.
        Rect activationArea = new Rect()
        {
            size = new Vector2(4f, 2.5f),
            center = new Vector2(0f, mapEngine.backgroundBounds.bounds.max.y - 1.25f)
        };
        debugArea = activationArea;

        PooledObject arrow = null;
        while(!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            // The arrow is shown once, after 5 seconds, and only if the player is still outside
            // the zone.
            if(elapsed > 5f && arrow == null)
            {
                arrow = Tutorial.instance.ShowTempArrow(activationArea.center + default(Vector2), WarpZone.FixedOutboundDirection.North);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 90);
        // Not awaited. Start loads the next level after the 2-second wait whether or not the walk
        // has finished.
        GoTo(playerCharacter, new Vector2(activationArea.center.x, activationArea.max.y), true, 10f);

        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, .75f);

        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Fills one sidekick slot, walks the new sidekick into place as a blind, stationary shooter,
    /// and empties the slot after the sidekick dies so FinalBossFight can refill it.
    /// </summary>
    private IEnumerator SpawnFinalSidekick(bool left, int sidekickIndex)
    {
        var spawned = bossSidekicks[sidekickIndex].SpawnSingle();
        // Stored before the first yield, so the slot is already filled when StartCoroutine returns
        // to FinalBossFight.
        sidekicks[left ? 0 : 1] = spawned;

        spawned.transform.position = left ? BOSS_SIDEKICK_POS_L + new Vector3(-.5f, .5f, 0f) : BOSS_SIDEKICK_POS_R + new Vector3(.5f, .5f, 0f);
        spawned.GetComponent<MapObjectBehaviour>().heightOffset = 2f;

        // Black with no flag, then white with the flag, as BossFight and FinalBossFight do for the
        // boss.
        spawned.CharacterInput.SetOvelayColor(Color.black);
        spawned.CharacterInput.SetOvelayColor(Color.white, true);
        spawned.CharacterInput.Mute = true;

        spawned.CharacterInput.SwitchToScriptedMode();

        bool wait = true;
        GoTo(spawned, left ? BOSS_SIDEKICK_POS_L : BOSS_SIDEKICK_POS_R, false, 4f, delegate
        {
            wait = false;
        });

        while(wait)
        {
            yield return null;
        }

        spawned.CharacterInput.RestoreFromScriptedMode();

        // Full awareness of the player and the player's sidekick. With Blind and LockMovement set
        // afterwards, the sidekick shoots from its spot without needing to see them.
        spawned.CharacterInput.AIBrain.AwarnessMap[playerCharacter.GetInstanceID()] = 1f;
        if(FindSidekick() != null)
        {
            spawned.CharacterInput.AIBrain.AwarnessMap[FindSidekick().GetInstanceID()] = 1f;
        }

        spawned.CharacterInput.Blind = true;
        spawned.CharacterInput.LockMovement = true;

        while(spawned.Health.HitPoints > 0)
        {
            yield return null;
        }

        // The slot is cleared only after health reaches zero, either from the player or from the
        // 1000-damage call in FinalBossFight.
        StartCoroutine(spawned.CharacterInput.ClearBody(false));
        sidekicks[left ? 0 : 1] = null;
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // Sets the post-process value back from the 1.1 set in InitialSetup.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", .7f);
    }



    /// <summary>
    /// Builds one left and one right spot cone per LIGHT_HEIGHTS entry, giving 8 cones for 4
    /// heights. Each cone gets a trigger circle on the foot-collider layer, centred on the cone's
    /// renderer.
    /// </summary>
    private void SetupLights()
    {
        int index = 0;

        foreach (float height in LIGHT_HEIGHTS)
        {
            // Implicit conversion to Vector2 drops the z of 0.
            Vector2 lightBasePos = new Vector3(LEFT_SIDE, height, 0f);
            LightSource_SpotCone spot = Object.Instantiate(spotLight.gameObject, 
                                                           Vector2.zero, 
                                                           Quaternion.identity, 
                                                           mapEngine.lightSourcesRoot.transform).GetComponent<LightSource_SpotCone>();

            spot.UpdateMesh(lightBasePos, 
                            lightBasePos + new Vector2(LIGHT_DISTANCE_LEFT[index], 
                                                       LIGHT_INCLINATION_LEFT[index]), 
                            1f);

            spot.SetIntensity(.85f);

            GameObject collider = new GameObject("collider");
            // Parented to the spot renderer at local zero, so the trigger moves with the cone's
            // renderer.
            collider.transform.SetParent(spot.spotRenderer.transform);
            collider.transform.localPosition = Vector3.zero;

            CircleCollider2D col = collider.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 1f;
            // Foot-collider layer, so the trigger reacts to foot colliders and not to other
            // physics layers.
            collider.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);

            lightBasePos = new Vector3(RIGHT_SIDE, height, 0f);
            spot = Object.Instantiate(spotLight.gameObject, 
                                      new Vector3(RIGHT_SIDE, height, 0f), 
                                      Quaternion.identity, mapEngine.lightSourcesRoot.transform).GetComponent<LightSource_SpotCone>();

            // Faces left so the right-hand cone points into the room. Its end point is offset by
            // the negative distance.
            spot.direction = LightSource_SpotCone.ConeDirection.Left;
            spot.UpdateMesh(lightBasePos, 
                            lightBasePos + new Vector2(-LIGHT_DISTANCE_RIGHT[index], 
                                                       LIGHT_INCLINATION_RIGHT[index]), 
                            1f);

            spot.SetIntensity(.95f);

            collider = new GameObject("collider");
            collider.transform.SetParent(spot.spotRenderer.transform);
            collider.transform.localPosition = Vector3.zero;

            col = collider.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 1f;
            collider.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);

            index++;
        }
    }

    private int GetStartingHitPoints()
    {
        // Starting value = 100 × difficulty factor, doubled if the player has a sidekick, clamped
        // to 100–180 and truncated to int. Factor 1 alone gives 100, factor 1.25 alone gives 125,
        // factor 1 with a sidekick gives 200, lowered to 180, and factor 0.8 alone gives 80,
        // raised to 100.
        int hitPoints = (int)Mathf.Clamp(BOSS_HIT_POINTS * GameSettings.GetDifficultyFactor() * (FindSidekick() != null ? 2 : 1),
                  BOSS_HIT_POINTS, BOSS_HIT_POINTS * 1.8f);

        return hitPoints;
    }
}
