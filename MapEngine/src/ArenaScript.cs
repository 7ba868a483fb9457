/*
 * Runs a timed arena scene that scores kills, spawns enemies from pattern data and ends the run on
 * a player death or when time runs out. Initialize builds the pattern runner and score, then runs
 * the base scene setup. It then optionally fixes the camera, hooks death events, plays the intro,
 * and only after that starts the timer and pattern coroutines. GetSpawner creates and caches
 * spawners on demand for the pattern runner. Each spawned character gets the same kill-scoring and
 * body-clearing hooks. God mode is switched off for the arena and given back in OnDestroy.
 */
using UnityEngine;
using System.Collections; 
using System.Collections.Generic;
using ArtificialIntelligence.Runtime;

public abstract class ArenaScript : SceneScript
{

    /// <summary>
    /// Rate at which intro progress grows per second. At 1.25 the intro filter fades from 1 to 0 in
    /// about 0.8 seconds.
    /// </summary>
    private const float INTRO_SPEED = 1.25f;

    /// <summary>
    /// Cache of pattern-spawned spawners keyed by ArenaPatternData.GetSpawnerUniqueID. It is
    /// created in Initialize after the base setup, so GetSpawner must not run before that.
    /// </summary>
    public Dictionary<string, CharacterSpawner> SpawnerDictionary
    {
        get;
        private set;
    }

    protected ArenaPatterns arenaPattern;
    protected ArenaScore arenaScore;

    public ArenaPatternData patternData;
    public float startingTime;
    public Material introFilterMaterial;

    /// <summary>
    /// Set when god mode was on at arena start, so OnDestroy can turn it back on.
    /// </summary>
    bool restoreGodModeOnLeave;

    /// <summary>
    /// Ricochet surfaces of map objects, collected in Initialize so RestoreSigns can reactivate
    /// them.
    /// </summary>
    List<RicochetSurface> signs = new List<RicochetSurface>();

    public bool fixedCameraPositon = true;
    public Vector2 cameraPosition;

    protected override IEnumerator Initialize(Globals.SceneType sceneType)
    {
        arenaPattern = new ArenaPatterns(this); //must be before base.Initialize because SceneScript.InitializeCoroutine use the pattern
        arenaScore = new ArenaScore(startingTime);

        SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.SetTimer(arenaScore.RemainingSeconds);
        SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.SetScore(0);

        // The base setup always receives FootScene, whatever scene type was passed in.
        yield return base.Initialize(Globals.SceneType.FootScene);

        SpawnerDictionary = new Dictionary<string, CharacterSpawner>();

        // Captured before the camera and border changes so the spawn positions below can be
        // compared against the map's original edges.
        var originalMapBounds = mapEngine.backgroundBounds.bounds;
        if (fixedCameraPositon)
        {
            EnableCameraCursorTarget(false, false);
            mapEngine.SnapToPosition(cameraPosition, true, true);
            // Sets the border bounds to the camera's orthographic view, so the playable area
            // matches the fixed view.
            mapEngine.ChangeBorderBoundsDirect(GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).center.x, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).center.y, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x, GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.y);

        }


        // Spawners already placed in the map get the same two hooks that GetSpawner adds: each
        // spawned character's death scores a kill and schedules its body for removal.
        CharacterSpawner[] inMapSpawners = mapEngine.objectsRoot.GetComponentsInChildren<CharacterSpawner>();

        foreach (CharacterSpawner spawner in inMapSpawners)
        {
            spawner.OnSpawn += (GameCharacter chara) =>
            {
                chara.OnDeath += arenaScore.RegisterKill;
            };

            spawner.OnSpawn += (GameCharacter chara) =>
            {
                chara.OnDeath += (GameCharacter chara2) =>
                {
                    StartCoroutine(ClearBody(chara2));
                };
            };
        }

        // The player's death shows the game-over screen, then sends the score to the leaderboard
        // and an analytics event.
        playerCharacter.OnDeath += (GameCharacter chara) =>
        {
            chara.StopCoroutine("Restart");
            // The run ends once: a death after time up or after the other player's death sends
            // nothing more.
            if (SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.activeSelf)
                return;
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.ShowGameOverScreen(arenaScore, UI_ArenaHUD.ArenaGameOverReason.Dead);
            int arenaIndex = ArenaScript.GetCurrentArenaIndex();

            if (arenaIndex != -1)
            {
                // The key combines the arena index with "2p" when an object tagged as the sidekick
                // exists, or "1p" otherwise. For example, arena 2 played alone gives "arena_2_1p".
                string lbEntry = string.Format("arena_{0}_{1}", arenaIndex, (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null)? "2p" : "1p") ;
                Leaderboard.LeaderboardManager.Connector.SendScore(lbEntry, arenaScore.TotalScore); 
            }
            // Analytics is still sent when the index is -1; only the leaderboard send is skipped.
            AnalyticsManager.SendMilanoirEvent_PlayerDeath_Arena(arenaIndex, chara.CharacterInput.FootPosition, chara.tag, arenaScore.TotalScore, "dead");
        };

        // Mirrors the player's handler for the sidekick, with the same once-only guard on the
        // game-over screen.
        if (FindSidekick() != null)
        {
            FindSidekick().OnDeath += (GameCharacter chara) =>
            {
                FindSidekick().StopCoroutine("Restart");
                if (SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.activeSelf)
                    return;
                SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.ShowGameOverScreen(arenaScore, UI_ArenaHUD.ArenaGameOverReason.Dead);
                int arenaIndex = ArenaScript.GetCurrentArenaIndex();


                if (arenaIndex != -1)
                {
                    string lbEntry = string.Format("arena_{0}_{1}", arenaIndex, (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null) ? "2p" : "1p");
                    Leaderboard.LeaderboardManager.Connector.SendScore(lbEntry, arenaScore.TotalScore);
                }
                AnalyticsManager.SendMilanoirEvent_PlayerDeath_Arena(arenaIndex, chara.CharacterInput.FootPosition, chara.tag, arenaScore.TotalScore, "dead");
            };
        }

        // The intro finishes before the timer and the patterns start.
        yield return StartCoroutine(ArenaIntro());

        // Not awaited, so the timer runs alongside the pattern loop started below.
        StartCoroutine(UpdateArenaTime());

        if(patternData != null)
        {
            // Works on a copy of the pattern asset, so the position edits below do not touch the
            // shared asset.
            patternData = UnityEngine.Object.Instantiate(patternData);

            // A position beyond an original edge keeps its distance past that edge, measured from
            // the current background edge. Example: original max.x 10, current max.x 6, position x
            // 12 becomes 6 + 2 = 8.
            if (fixedCameraPositon)
            {
                for (int i = 0; i < patternData.namedSpawnPositions.Length; i++)
                {
                    if (patternData.namedSpawnPositions[i].position.x > originalMapBounds.max.x)
                    {
                        patternData.namedSpawnPositions[i].position.x = mapEngine.backgroundBounds.bounds.max.x + (patternData.namedSpawnPositions[i].position.x - originalMapBounds.max.x);
                    }
                    if (patternData.namedSpawnPositions[i].position.x < originalMapBounds.min.x)
                    {
                        patternData.namedSpawnPositions[i].position.x = mapEngine.backgroundBounds.bounds.min.x - Mathf.Abs(patternData.namedSpawnPositions[i].position.x - originalMapBounds.min.x);
                    }
                    if (patternData.namedSpawnPositions[i].position.y > originalMapBounds.max.y)
                    {
                        patternData.namedSpawnPositions[i].position.y = mapEngine.backgroundBounds.bounds.max.y + (patternData.namedSpawnPositions[i].position.y - originalMapBounds.max.y);
                    }
                    // The bottom check adds the same 0.4 foot margin that GetSpawner uses. With
                    // min.y 0, a position at y 0.2 is already caught and moved to the current
                    // min.y minus 0.2.
                    if ((patternData.namedSpawnPositions[i].position.y - 0.4f) < originalMapBounds.min.y)
                    {
                        patternData.namedSpawnPositions[i].position.y = mapEngine.backgroundBounds.bounds.min.y - Mathf.Abs(patternData.namedSpawnPositions[i].position.y - originalMapBounds.min.y);
                    }
                }
            }
            StartCoroutine(ExecutePattern(patternData));
        }

        foreach (Transform t in mapEngine.objectsRoot.transform)
        {
            if (t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None)
            {
                signs.Add(t.GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>());
            }
        }

        foreach (Transform t in mapEngine.areasRoot.transform)
        {
            WarpZone wz = t.GetComponent<WarpZone>();
            if (wz!=null)
            {
                // Only Local warp zones switch to arena mode. Other modes keep their behaviour.
                if (wz.mode == WarpZone.WarpMode.Local) 
                    wz.arenaMode = true;
            }            
        }

        if(PlayerSidekickSpawner.CurrentSidekick!=null)
        {
            PlayerSidekickSpawner.CurrentSidekick.CharacterInput.MirrorCharacterFlags(null);
        }
        // Both characters enter the arena with guns drawn.
        if (!playerCharacter.CharacterInput.GunDrawn)
            playerCharacter.CharacterInput.DrawGun(null, false);
        if (FindSidekick()!=null && !FindSidekick().CharacterInput.GunDrawn)
            FindSidekick().CharacterInput.DrawGun(null, false);

        // God mode is disabled for the arena run. The flag lets OnDestroy restore it.
        if (SingletonMonoBehaviour<GameCheats>.instance != null && SingletonMonoBehaviour<GameCheats>.instance.godMode)
        {
            SingletonMonoBehaviour<GameCheats>.instance.godMode = false;
            restoreGodModeOnLeave = true;
        }
    }

    /// <summary>
    /// Returns the cached spawner for this spawn info, or creates one on the first request. The
    /// position comes from the entry in namedSpawnPositions whose name matches. The last match
    /// wins, and the position stays at zero if nothing matches.
    /// </summary>
    public CharacterSpawner GetSpawner(ArenaPatternData patternData, ArenaPatternData.ArenaSpawnInfo spawnInfo)
    {
        CharacterSpawner spawner = null;
        string spawnerUniqueId = ArenaPatternData.GetSpawnerUniqueID(spawnInfo);
        if (SpawnerDictionary.ContainsKey(spawnerUniqueId) == false)
        {
            Vector2 spawnerPosition = Vector2.zero;
            Vector2 forcedEntryDistance = Vector2.zero;

            for (int i = 0; i < patternData.namedSpawnPositions.Length; i++)
            {
                if (patternData.namedSpawnPositions[i].spawnerName == spawnInfo.namedSpawner)
                {
                    spawnerPosition = patternData.namedSpawnPositions[i].position;
                    forcedEntryDistance = patternData.namedSpawnPositions[i].forcedEntryDistance;
                }
            }
            spawner = GameObject.Instantiate(spawnInfo.spawner, spawnerPosition, Quaternion.identity, mapEngine.objectsRoot.transform);
            spawner.triggered = true; //niente intro per gli spawn della arena
            spawner.alreadyAwareOfPlayer = true;
            spawner.gunAlreadyDrawn = true;

            // A forced entry distance makes the enemy walk in. Otherwise a spawner outside the
            // background, or with its foot less than 0.4 above the bottom edge, is handled as out
            // of bounds.
            if (forcedEntryDistance != Vector2.zero)
            {
                HandleForcedEnemyWalkEntrance(spawner, forcedEntryDistance);
            }
            else if (!mapEngine.backgroundBounds.bounds.Contains(spawner.transform.position) || spawner.transform.position.y - 0.4f < mapEngine.backgroundBounds.bounds.min.y)
            {
                //workaround - teleports the spawned character if foot radius is not completely inside background.
                HandleOutOfBoundsCharacterSpawner(spawner, 1f);
            }

            // Registered before the hooks are added, so later calls with the same id reuse this
            // spawner and do not add a second set of hooks.
            SpawnerDictionary.Add(spawnerUniqueId, spawner);

            spawner.OnSpawn += (GameCharacter chara) =>
            {
                chara.OnDeath += arenaScore.RegisterKill;
            };

            spawner.OnSpawn += (GameCharacter chara) =>
            {
                chara.OnDeath += (GameCharacter chara2) =>
                {
                    StartCoroutine(ClearBody(chara2));
                };
            };
        }
        else
        {
            spawner = SpawnerDictionary[spawnerUniqueId];
        }
        return spawner;
    }

    /// <summary>
    /// Calls Reactivate(1) on every ricochet surface collected during Initialize.
    /// </summary>
    public void RestoreSigns()
    {
        foreach(RicochetSurface rs in signs)
        {
            rs.Reactivate(1);
        }
    }

    /// <summary>
    /// Maps the five arena level names to indices 0 through 4, and any other level to -1. Callers
    /// skip the leaderboard send on -1.
    /// </summary>
    public static int GetCurrentArenaIndex()
    {
        if (FootSceneInitializer.lastLoadedLevel.levelName == "e1_a1_ringhiera")
        {
            return 0;
        }
        if (FootSceneInitializer.lastLoadedLevel.levelName == "e1_a2_carcere")
        {
            return 1;
        }
        if (FootSceneInitializer.lastLoadedLevel.levelName == "e1_a3_darsena")
        {
            return 2;
        }
        if (FootSceneInitializer.lastLoadedLevel.levelName == "e1_a4_metro")
        {
            return 3;
        }
        if (FootSceneInitializer.lastLoadedLevel.levelName == "e1_a5_metro")
        {
            return 4;
        }
        return -1;
    }

    /// <summary>
    /// Gives god mode back only if Initialize was the one that turned it off.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (restoreGodModeOnLeave && SingletonMonoBehaviour<GameCheats>.instance != null)
        {
            SingletonMonoBehaviour<GameCheats>.instance.godMode = true;
        }
    }

    /// <summary>
    /// Adds an image post-process to the map camera and drives its shader each frame. The offsets
    /// follow progress modulo 1 and alpha falls from 1 to 0. At 60 fps progress grows by about
    /// 0.021 per frame, so the fade lasts about 48 frames. The filter is disabled afterwards, and a
    /// fixed one-second pause follows whether or not a material was set.
    /// </summary>
    IEnumerator ArenaIntro()
    {
        if (introFilterMaterial != null)
        {

            ImagePostProcess introFilter = mapEngine.MapCamera.gameObject.AddComponent<ImagePostProcess>();
            if (introFilter != null)
            {
                introFilter.material = introFilterMaterial;
                introFilter.enabled = true;
                float progress = 0.0f;
                while (progress < 1f)
                {
                    progress += Time.deltaTime * INTRO_SPEED;
                    float aValue = 0.0f;
                    aValue = progress;
                    introFilter.material.SetFloat("_ScreenOffset", aValue % 1f);
                    introFilter.material.SetFloat("_OverlayOffset", aValue % 1f);
                    introFilter.material.SetFloat("_Alpha", 1f - progress);
                    yield return null;
                }
                introFilter.enabled = false;
            }

        }
        yield return new WaitForSeconds(1f);

    }

    /// <summary>
    /// Counts down the arena timer and refreshes the HUD each frame.
    /// </summary>
    IEnumerator UpdateArenaTime()
    {
        // The loop ends when UpdateTimer reports that time has run out, or once a death has
        // shown the game-over screen.
        while (!SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.activeSelf && !arenaScore.UpdateTimer(Time.deltaTime))
        {
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.SetTimer(arenaScore.RemainingSeconds);
            yield return null;
        }
    }

    /// <summary>
    /// Runs pattern blocks one after another for as long as this object is active and the player
    /// has hit points. A block with no nextBlocks advances to the following index, and the last
    /// block repeats. A block with nextBlocks picks one by weighted roll.
    /// </summary>
    IEnumerator ExecutePattern(ArenaPatternData patternData)
    {
        int currentPatternBlock = 0;

        while (this.gameObject.activeSelf && playerCharacter.Health.HitPoints > 0)
        {
            Debug.Log(string.Format("[Arena] Starting block {0} ", patternData.blocks[currentPatternBlock].blockName));
            if (patternData.blocks[currentPatternBlock].musicPartChange != 0)
            {
                SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(patternData.blocks[currentPatternBlock].musicPartChange, false);
            }
            // Waits for the whole block's patterns to finish. It then waits one more frame before
            // dead AI brains are cleaned.
            yield return StartCoroutine(arenaPattern.ExecutePatterns(patternData, patternData.blocks[currentPatternBlock].patterns));

            yield return null;
            SingletonMonoBehaviour<AIExecutor>.instance.CleanDeadBrains();

            if (patternData.blocks[currentPatternBlock].nextBlocks.Length > 0)
            {
                float probabilityTarget = 0f;
                float dice = UnityEngine.Random.Range(0f, 1f);

                // Example: probabilities 0.3 and 0.5 with a roll of 0.6 give running sums of 0.3
                // and 0.8, so the second entry is chosen. A roll of 0.9 picks nothing, and the
                // current block runs again.
                string nextBlockName = string.Empty;
                // Each entry takes the next slice of [0, 1] as wide as its probability; the first
                // slice holding the dice roll wins, and a roll past them all picks none.
                for (int i = 0; i < patternData.blocks[currentPatternBlock].nextBlocks.Length && string.IsNullOrEmpty(nextBlockName); i++)
                {
                    probabilityTarget += patternData.blocks[currentPatternBlock].nextBlocks[i].probability;
                    if (dice <= probabilityTarget)
                    {
                        nextBlockName = patternData.blocks[currentPatternBlock].nextBlocks[i].blockName;
                    }
                }

                if (!string.IsNullOrEmpty(nextBlockName))
                {
                    // The last block with the chosen name wins. If no block has that name, the
                    // index is left unchanged.
                    for (int i = 0; i < patternData.blocks.Length; i++)
                    {
                        if (patternData.blocks[i].blockName == nextBlockName)
                        {
                            currentPatternBlock = i;
                        }
                    }
                }
            }
            else
            {
                if (currentPatternBlock < patternData.blocks.Length - 1)
                    currentPatternBlock++;
            }
        }
    }

    /// <summary>
    /// Polls each frame until the character's layer-0 animator state is Dead. After a further five
    /// seconds it destroys the character's object.
    /// </summary>
    IEnumerator ClearBody(GameCharacter chara)
    {
        while (chara.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.CharacterAnimator.States.Dead)
        {
            yield return null;
        }
        yield return new WaitForSeconds(5f);
        Destroy(chara.gameObject);
    }

    /// <summary>
    /// Adds an OnSpawn handler that puts each spawned character into scripted mode, facing and
    /// moving along the walk direction.
    /// </summary>
    protected void HandleForcedEnemyWalkEntrance(CharacterSpawner spawner, Vector2 walkAmount)
    {
        Vector2 dir = walkAmount.normalized;

        spawner.OnSpawn += (spawnedChar) =>
        {
            spawnedChar.CharacterInput.SwitchToScriptedMode();

            // facing the walk direction
            spawnedChar.CharacterInput.SetLookingDirection(Mathf.Atan2(dir.y, dir.x), false);

            // move him to walk direction at normal speed
            spawnedChar.CharacterInput.currentAxis = dir;

            // The walk coroutine only starts while this arena object exists and is active, since
            // OnSpawn can fire from the spawner on its own.
            if (this != null && this.gameObject.activeSelf)
            {
                StartCoroutine(HandleForcedEnemyWalkEntrance_(spawnedChar, walkAmount));
            }
        };
    }

    /// <summary>
    /// Steers the character toward its start position plus amount, re-aiming every frame. It stops
    /// once the distance walked reaches the length of amount, or after 0.5 seconds in which the
    /// foot position has not changed. For example, with amount (3, 0) it stops after about 3 units,
    /// or earlier if blocked.
    /// </summary>
    IEnumerator HandleForcedEnemyWalkEntrance_(GameCharacter spawnedCharacter, Vector2 amount)
    {
        float stuckTime = 0f;
        Vector2 lastPos = spawnedCharacter.CharacterInput.FootPosition;

        Vector2 startPos = spawnedCharacter.CharacterInput.FootPosition;
        Vector2 target = startPos + amount;
        yield return null;
        // Foot collision is turned off one frame after spawn for the duration of the walk, and
        // turned back on once the loop ends.
        spawnedCharacter.CharacterInput.EnableFootCollision(false);
        while (((Vector2)spawnedCharacter.CharacterInput.FootPosition - startPos).sqrMagnitude < amount.sqrMagnitude && stuckTime < 0.5f)
        {
            yield return null;
            spawnedCharacter.CharacterInput.currentAxis = ((target - (Vector2)spawnedCharacter.CharacterInput.FootPosition)).normalized;
            if ((Vector2)spawnedCharacter.CharacterInput.FootPosition == lastPos)
            {
                stuckTime += Time.deltaTime;
            }
            else
            {
                stuckTime = 0f;
            }
            lastPos = spawnedCharacter.CharacterInput.FootPosition;
        }

        // Gives control back and clears the movement axis, so the character does not keep drifting
        // after the scripted walk.
        spawnedCharacter.CharacterInput.RestoreFromScriptedMode();
        spawnedCharacter.CharacterInput.currentAxis = Vector2.zero;
        spawnedCharacter.CharacterInput.EnableFootCollision(true);
    }

}
