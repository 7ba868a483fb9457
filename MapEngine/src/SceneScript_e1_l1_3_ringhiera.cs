/*
 * Scripts the balcony level's boss sequence as one Unity coroutine chain. Start runs either a
 * forced ricochet tutorial and an approach wait, or a checkpoint resume; then the boss intro with
 * the van and the burning oil, a ricochet-only boss fight, the boss escape, and the pickup vehicle
 * that carries the player into the chase scene. The coroutines share state kept on the instance:
 * the van, the flames list, the boss collider, the respawn position and bossFightActive, which
 * ends the firing loops of the interceptor coroutines. Two static fields, bossRetries and
 * skipHint, survive scene reloads and decide whether tutorials and hint dialogue appear on later
 * attempts.
 */
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;
using FMODUnity;
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SceneScript_e1_l1_3_ringhiera : SceneScript
{
    private const float VAN_SPEED = 9f;

    private const float APECAR_SPEED = 5f;

    private const float VAN_BREAKING_DISTANCE = 2f;

    private const float BOSS_RECOVERING_TIME = 6f;

    private const float BOSS_HITS_TO_RECOVER = 1f;

    /// <summary>
    /// Ricochet hits that end the boss fight: the loop in BossFight stops at 5, and since the
    /// health bar loses 2 of its 10 points per hit, it reaches 0 exactly on the fifth.
    /// </summary>
    private const int BOSS_RICOCHET_HITS_TO_KILL = 5;

    /// <summary>
    /// Seconds of fight on the first retry before the companion's hint dialogue may play, and only
    /// while at most one ricochet hit has landed.
    /// </summary>
    private const float BOSS_ELAPSED_TIME_BEFORE_HINT = 35f;

    /// <summary>
    /// Computed in InitialSetup as exitWall_R's position minus (2.5, 0.5). It is the checkpoint
    /// position, the point the player is teleported to when too far away, and the height above
    /// which enemies are cleared in BossIntro.
    /// </summary>
    private Vector2 BossfightRespawnPosition;

    /// <summary>
    /// Intensity curve given to every flame light while the oil burns; it replaces the pooled
    /// effect's own curve until TurnOffFire puts the saved one back.
    /// </summary>
    public AnimationCurve persistentFlamesFXCurve;

    /// <summary>
    /// The first flame's own light curve, captured once in LightFire so TurnOffFire can restore it
    /// on pooled objects before they return to other uses.
    /// </summary>
    private AnimationCurve originalFlamesFXCurve;

    /// <summary>
    /// Seconds between interceptor spawns, copied into both interceptor spawners when the fight
    /// starts.
    /// </summary>
    private float difficulty_interceptorDelay = 2.5f;

    /// <summary>
    /// Seconds between spawns from the ladies spawner during the fight.
    /// </summary>
    private float difficulty_ladiesDelay = 4f;

    /// <summary>
    /// Seconds between shots for the interceptor whose turn it is; leftover time carries over
    /// between shots.
    /// </summary>
    private float difficulty_interceptorFireTimeout = 1.2f;

    /// <summary>
    /// Spawner and character keys for the four enemies that are made blind and deaf in InitialSetup
    /// so they stay passive.
    /// </summary>
    private string[] sidekickNames_Ducking = new string[]
    {
        "duckingEnemy_NE",
        "duckingEnemy_NW",
        "duckingEnemy_SW",
        "duckingEnemy_SE"
    };

    /// <summary>
    /// Spawner names for the two interceptor spawners on the west and east sides; each
    /// interceptor's side decides which sign it stands above.
    /// </summary>
    private string[] sidekickNames_Interceptors = new string[]
    {
        "interceptor_W",
        "interceptor_E"
    };

    /// <summary>
    /// Spawner name for the enemy type that is kept blind and ignored by both boss-fight ricochet
    /// signs.
    /// </summary>
    private string[] sidekickNames_Ladies = new string[]
    {
        "ladySpawner_W"
    };

    /// <summary>
    /// Character data assigned to the interceptor spawners when BossFight configures them.
    /// </summary>
    public CharacterData interceptorsData;
    /// <summary>
    /// Turn flag that makes the two interceptors fire alternately: only the interceptor whose
    /// leftPosition equals this value counts down to a shot, and it flips the flag after each shot.
    /// </summary>
    private bool interceptorShootSwitch;

    /// <summary>
    /// Characters whose awareness of the player is set every fight frame and who flee during the
    /// escape; the loops check health and null before use.
    /// </summary>
    private List<GameCharacter> spawnedSidekicks = new List<GameCharacter>();

    /// <summary>
    /// Fire effects spawned by LightFire over the oil; TurnOffFire walks this list to let them
    /// fade.
    /// </summary>
    private List<PooledObject> flames = new List<PooledObject>();

    /// <summary>
    /// Static, so it persists across reloads of this scene. Start increments it on every checkpoint
    /// resume and resets it to 0 after a won fight. It enables the extra tutorial from 3 retries
    /// and picks the hint timing (retry 1 or 4).
    /// </summary>
    private static int bossRetries = 0;

    /// <summary>
    /// True only while the BossFight loop runs; InterceptorRoutine keeps firing only while it is
    /// set.
    /// </summary>
    private bool bossFightActive;

    /// <summary>
    /// Set through SpawnVehicle's callback; the boss fight, escape and interceptor side choice all
    /// read its position, so it must exist before BossFight runs.
    /// </summary>
    private VehicleInput van;

    /// <summary>
    /// Makes sure only the first fleeing interceptor says the police line.
    /// </summary>
    private bool policeQuoteSaid;

    /// <summary>
    /// Siren sound created by PoliceSirenSound; OnMapLeave stops it immediately if the scene is
    /// left mid-sweep.
    /// </summary>
    private FMOD.Studio.EventInstance sirenInstance;

    /// <summary>
    /// Static; set once any ricochet hit lands so retries skip the hint dialogue, and cleared after
    /// a won fight.
    /// </summary>
    private static bool skipHint;

    /// <summary>
    /// Edge collider spanning the oil, created in InitialSetup and disabled when the pickup vehicle
    /// arrives.
    /// </summary>
    private EdgeCollider2D bossCollider;

    /// <summary>
    /// Top-level flow. With no checkpoint it plays the tutorial and the approach, saves a
    /// checkpoint at the fight spot, then plays the full intro. With a checkpoint it counts a retry
    /// and runs the intro in setup-only mode. After the fight, the escape and the pickup run only
    /// while the player is alive; if the player died, the coroutine just ends.
    /// </summary>
    private IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.FootScene);
        // No stored checkpoint position means this is a fresh arrival rather than a reload after
        // dying in the boss fight.
        if (FootSceneInitializer.LastLoadedLevel_CheckpointPosition == null)
        {
            // Restarts the level music at part 2 if a later part is still playing, so the
            // pre-fight section has the calmer music.
            if (SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() > 2)
            {
                SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic("mus_level_01", 2);
            }
            yield return base.StartCoroutine(this.ForcedRicochetTutorial());
            // The tutorial locks movement while it waits; this releases it in case it is still
            // set.
            if (this.playerCharacter.CharacterInput.LockMovement)
            {
                this.playerCharacter.CharacterInput.LockMovement = false;
            }
            SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3, false);
            base.ForbidSidekick(false);
            yield return base.StartCoroutine(this.WaitBossApproach());
            // The checkpoint is saved before the intro, so a death in the fight reloads into the
            // else branch, which skips the cutscene and goes straight to setup-only mode.
            FootSceneInitializer.SaveCheckpoint(this.BossfightRespawnPosition, 1);
            yield return base.StartCoroutine(this.BossIntro(false));
        }
        else
        {
            // On resume, moves the music forward to at least part 3 so it matches the point
            // reached.
            if (SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() < 3)
            {
                SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic("mus_level_01", 3);
            }
            base.ForbidSidekick(false);
            bossRetries++;
            yield return base.StartCoroutine(this.BossIntro(true));
        }
        // From the third retry on, an extra ricochet tutorial points at sign_SE for 10 seconds
        // while the fight starts.
        if (bossRetries >= 3)
        {
            base.StartCoroutine(SingletonMonoBehaviour<Tutorial>.instance.RicochetTutorial(this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>(), this.playerCharacter, 10f, null, null, true, false));
        }
        yield return base.StartCoroutine(this.BossFight());
        // BossFight also ends when the player dies; in that case the escape is skipped and the
        // retry and hint counters keep their values for the reload.
        if (this.playerCharacter.Health.HitPoints > 0)
        {
            yield return base.StartCoroutine(this.BossEscape());
            // A won fight resets the static retry count and the hint flag, so a later play of the
            // level starts fresh.
            bossRetries = 0;
            skipHint = false;
        }
        if (this.playerCharacter.Health.HitPoints > 0)
        {
            yield return base.StartCoroutine(this.ApeCarArrive());
            SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
            yield return new WaitForSeconds(1f);
            // After the one-second fade to black, loads the chase scene; this only happens when
            // the player survived both the fight and the escape.
            UnityEngine.SceneManagement.SceneManager.LoadScene("ChaseScene_1_Ringhiera");
        }
        yield break;
    }

    /// <summary>
    /// Fades the oil sprite in at 0.8 alpha per second, so it is fully opaque after about 1.25
    /// seconds (for example, 0.8 × 1.25 = 1).
    /// </summary>
    private IEnumerator OilAppear()
    {
        float progress = 0f;
        while (progress < 1f)
        {
            progress += Time.deltaTime * 0.8f;
            this.scriptedObjects["oil"].GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, progress);
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Fades the oil sprite out at the same rate; the loop ends on the first frame where alpha goes
    /// below 0.
    /// </summary>
    private IEnumerator OilDisappear()
    {
        float progress = 1f;
        while (progress >= 0f)
        {
            progress -= Time.deltaTime * 0.8f;
            this.scriptedObjects["oil"].GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, progress);
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Spawns twelve small fire floor effects spread over the oil, with slight random vertical
    /// jitter on the first nine, and makes them persistent. Can run in the setup-only intro as well
    /// as after the explosion.
    /// </summary>
    private void LightFire()
    {
        // Registers the oil object if an earlier lookup did not, since every flame position is an
        // offset from it.
        if (!this.scriptedObjects.ContainsKey("oil"))
        {
            base.FindObjectByName("oil", "oil");
        }
        if (this.scriptedObjects.ContainsKey("oil"))
        {
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(-0.7f, UnityEngine.Random.Range(0f, -0.15f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(-0.625f, UnityEngine.Random.Range(-0.2f, -0.3f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(-0.5f, UnityEngine.Random.Range(0f, -0.15f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(-0.25f, UnityEngine.Random.Range(-0.1f, -0.2f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0f, UnityEngine.Random.Range(0f, -0.15f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.25f, UnityEngine.Random.Range(-0.2f, -0.3f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.5f, UnityEngine.Random.Range(0f, -0.15f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.625f, UnityEngine.Random.Range(-0.2f, -0.3f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.65f, UnityEngine.Random.Range(0f, -0.15f), 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(-0.25f, 0.18f, 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.02f, 0.2f, 0f), 0f));
            this.flames.Add(SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_SmallFire, base.gameObject, this.scriptedObjects["oil"].transform.position + new Vector3(0.25f, 0.16f, 0f), 0f));
        }
        // DontFade keeps each flame burning instead of playing its normal fade, and the persistent
        // curve keeps its light steady. The original curve is saved from the first flame only.
        foreach (PooledObject pooledObject in this.flames)
        {
            pooledObject.GetComponent<Animator>().SetBool("DontFade", true);
            if (this.originalFlamesFXCurve == null)
            {
                this.originalFlamesFXCurve = pooledObject.GetComponentInChildren<LightSource_FX>().IntensityCurve;
            }
            pooledObject.GetComponentInChildren<LightSource_FX>().IntensityCurve = this.persistentFlamesFXCurve;
        }
    }

    /// <summary>
    /// Stops the fire: both leaking barrels play their second one-shot and stay in that pose, each
    /// flame may fade again with its original light curve, and the oil sprite fades out. Runs at
    /// the end of BossFight and again in OnMapLeave.
    /// </summary>
    private void TurnOffFire()
    {
        // The indexer on scriptedObjects is used directly here, so both barrel keys must have been
        // registered by InitialSetup before this runs.
        if (this.scriptedObjects["leakingBarrel_L"] != null && this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>() != null)
        {
            this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
        }
        if (this.scriptedObjects["leakingBarrel_R"] != null && this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>() != null)
        {
            this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
        }
        foreach (PooledObject pooledObject in this.flames)
        {
            // Pooled flames may already be gone or reused by the time this runs, hence the null
            // checks before touching their components.
            if (pooledObject != null)
            {
                if (pooledObject.GetComponent<Animator>() != null)
                {
                    pooledObject.GetComponent<Animator>().SetBool("DontFade", false);
                }
                if (this.originalFlamesFXCurve != null)
                {
                    pooledObject.GetComponentInChildren<LightSource_FX>().IntensityCurve = this.originalFlamesFXCurve;
                }
            }
        }
        base.StartCoroutine(this.OilDisappear());
    }

    /// <summary>
    /// Spawn hook for the interceptor spawners: gives each interceptor 2 hit points and turns off
    /// collisions between its body and bumper colliders and the player's (all four pairs), so it
    /// can walk through the player to its post. Then it starts the interceptor's own coroutine.
    /// </summary>
    private void HandleInterceptorSpawn(GameCharacter spawnedInterceptor)
    {
        spawnedInterceptor.Health.HitPoints = 2;
        Physics2D.IgnoreCollision(spawnedInterceptor.GetComponent<CircleCollider2D>(), this.playerCharacter.GetComponent<CircleCollider2D>());
        Physics2D.IgnoreCollision(spawnedInterceptor.CharacterInput.movementBumper, this.playerCharacter.GetComponent<CircleCollider2D>());
        Physics2D.IgnoreCollision(spawnedInterceptor.GetComponent<CircleCollider2D>(), this.playerCharacter.CharacterInput.movementBumper);
        Physics2D.IgnoreCollision(spawnedInterceptor.CharacterInput.movementBumper, this.playerCharacter.CharacterInput.movementBumper);
        base.StartCoroutine(this.InterceptorRoutine(spawnedInterceptor));
    }

    /// <summary>
    /// Cleans up when leaving the map: stops the siren without fade and returns the flames to
    /// normal fading so pooled effects do not keep burning.
    /// </summary>
    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        if (this.sirenInstance != null)
        {
            this.sirenInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
        this.TurnOffFire();
    }

    /// <summary>
    /// Scene preparation before Start continues. It registers every named object the coroutines
    /// index later, makes the tutorial and ducking enemies passive, and computes the respawn
    /// position. It also spawns the boss in scripted, invulnerable mode and creates the oil
    /// collider with the oil sprite hidden.
    /// </summary>
    protected override IEnumerator InitialSetup()
    {
        // Links the building-front prop to the hideArea override area so its disappearing part
        // reacts there; skipped if the prop has no such component.
        GameObject propObj = this.mapEngine.propsRoot.transform.Find("object_casaringhiera-buildingfront").gameObject;
        if (propObj != null && propObj.GetComponent<MapObjectDisappearingPart>() != null)
        {
            propObj.GetComponent<MapObjectDisappearingPart>().LinkToOverrideArea("hideArea");
        }
        // Registers these objects in scriptedObjects under their own names. Later code indexes
        // them directly, so a renamed map object fails at first use rather than here.
        base.FindObjectsByName(new string[]
        {
            "vanSpawner",
            "bossSpawner",
            "exitWall_L",
            "exitWall_R",
            "oil",
            "sign_SE",
            "sign_SW",
            "luciaSpawner",
            "ricochetTutorialEnemySpawner_1",
            "sign_tutorial_1",
            "sign_tutorial_3",
            "ricochetTutorialCover",
            "leakingBarrel_L",
            "leakingBarrel_R"
        });
        for (int i = 0; i < this.sidekickNames_Ducking.Length; i++)
        {
            base.FindObjectByName(this.sidekickNames_Ducking[i], this.sidekickNames_Ducking[i]);
        }
        for (int j = 0; j < this.sidekickNames_Interceptors.Length; j++)
        {
            base.FindObjectByName(this.sidekickNames_Interceptors[j], this.sidekickNames_Interceptors[j]);
        }
        // The tutorial enemy is spawned here if the map did not already provide it, then made
        // instantly killable with its awareness cleared and vision cone hidden.
        if (!this.scriptedCharacters.ContainsKey("ricochetTutorialEnemy_1"))
        {
            base.SpawnSingleCharacter("ricochetTutorialEnemySpawner_1", "ricochetTutorialEnemy_1", null);
        }
        if (this.scriptedCharacters.ContainsKey("ricochetTutorialEnemy_1"))
        {
            this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.AllowInstantKill = true;
            this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput.AIBrain.AwarnessMap.Clear();
            this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput.DisableVisionCone = true;
        }
        if (this.scriptedCharacters.ContainsKey("ricochetTutorialEnemy_3"))
        {
            this.scriptedCharacters["ricochetTutorialEnemy_3"].Health.AllowInstantKill = true;
            this.scriptedCharacters["ricochetTutorialEnemy_3"].CharacterInput.AIBrain.AwarnessMap.Clear();
            this.scriptedCharacters["ricochetTutorialEnemy_3"].CharacterInput.DisableVisionCone = true;
        }
        // Each ducking enemy is looked up again if not yet known, then made blind and deaf with no
        // vision cone and empty awareness.
        for (int k = 0; k < this.sidekickNames_Ducking.Length; k++)
        {
            if (!this.scriptedCharacters.ContainsKey(this.sidekickNames_Ducking[k]))
            {
                base.FindObjectByName(this.sidekickNames_Ducking[k], this.sidekickNames_Ducking[k]);
            }
            if (this.scriptedCharacters.ContainsKey(this.sidekickNames_Ducking[k]))
            {
                this.scriptedCharacters[this.sidekickNames_Ducking[k]].CharacterInput.Blind = true;
                this.scriptedCharacters[this.sidekickNames_Ducking[k]].CharacterInput.Deaf = true;
                this.scriptedCharacters[this.sidekickNames_Ducking[k]].CharacterInput.DisableVisionCone = true;
                this.scriptedCharacters[this.sidekickNames_Ducking[k]].CharacterInput.AIBrain.AwarnessMap.Clear();
            }
        }
        // Example: exitWall_R at (20, 4) gives a respawn point of (17.5, 3.5), left of and below
        // the wall.
        this.BossfightRespawnPosition = new Vector2(this.scriptedObjects["exitWall_R"].transform.position.x - 2.5f, this.scriptedObjects["exitWall_R"].transform.position.y - 0.5f);
        // Border bounds are first set with these margins here; BossIntro sets them again after
        // clearing enemies and then tightens them once the camera has framed the fight.
        this.mapEngine.ChangeBorderBounds(1f, 1f, 0.5f, 0.5f);
        GameCharacter boss = base.SpawnSingleCharacter("bossSpawner", "boss", null);
        boss.CharacterInput.SwitchToScriptedMode();
        boss.Health.Invulnerable = true;
        // The boss ignores collisions with the player and, if one exists, the sidekick, so the
        // scripted walks in the intro and escape are not blocked.
        boss.CharacterInput.IgnoreCollision(this.playerCharacter.CharacterInput, true);
        if (this.FindSidekick() != null)
        {
            boss.CharacterInput.IgnoreCollision(this.FindSidekick().CharacterInput, true);
        }
        // Edge from 1 unit left to 1 unit right of the oil at 0.18 above it; kept in bossCollider
        // so ApeCarArrive can disable it.
        bossCollider = this.CreateCollider(this.scriptedObjects["oil"].transform.position + new Vector3(-1f, 0.18f), this.scriptedObjects["oil"].transform.position + new Vector3(1f, 0.18f));
        // Oil starts fully transparent; OilAppear fades it in when the boss shoots the barrels.
        this.scriptedObjects["oil"].GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0f);
        yield return null;
    }

    /// <summary>
    /// Opens the border to the whole background (bottom 4 units above the image's lower edge), then
    /// waits frame by frame for the player to reach the fight area.
    /// </summary>
    private IEnumerator WaitBossApproach()
    {
        this.mapEngine.ChangeBorderBoundsBySides(this.mapEngine.backgroundBounds.bounds.min.x, this.mapEngine.backgroundBounds.bounds.max.x, this.mapEngine.backgroundBounds.bounds.max.y, this.mapEngine.backgroundImage.bounds.min.y + 4f);
        // Keeps waiting while the player is left of exitWall_L's right edge plus the foot radius,
        // right of exitWall_R's left edge minus the foot radius, or above exitWall_R's y minus
        // 0.5. It returns once the player is between the walls and at or below that line.
        while (this.playerObject.transform.position.x < this.scriptedObjects["exitWall_L"].GetComponent<SpriteRenderer>().bounds.max.x + this.playerCharacter.CharacterInput.FootRadius || (this.playerObject.transform.position.x > this.scriptedObjects["exitWall_R"].GetComponent<SpriteRenderer>().bounds.min.x - this.playerCharacter.CharacterInput.FootRadius || this.playerObject.transform.position.y > this.scriptedObjects["exitWall_R"].transform.position.y - 0.5f))
        {
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Brings the boss fight on stage. setupOnly true is the checkpoint path: the van is placed
    /// already stopped and the fire is lit at once. false plays the cutscene: dialogue, shots at
    /// the barrels and oil, the explosion, and the van braking into place. Both paths frame the
    /// camera, fix the player's position and end with the boss made vulnerable.
    /// </summary>
    private IEnumerator BossIntro(bool setupOnly)
    {
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4, true);
        // Clears still-living enemies whose spawner lies above the respawn height: they are muted,
        // killed and deactivated so none follow into the fight area.
        GameObject[] array = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
        for (int i = 0; i < array.Length; i++)
        {
            if (array[i].GetComponent<GameCharacter>() != null)
            {
                if (array[i].GetComponent<GameCharacter>().spawnerPosition.y > this.BossfightRespawnPosition.y && array[i].GetComponent<GameCharacter>().Health.HitPoints > 0)
                {
                    array[i].GetComponent<GameCharacter>().CharacterInput.Mute = true;
                    array[i].GetComponent<GameCharacter>().CharacterInput.KillCharacter();
                    array[i].gameObject.SetActive(false);
                }
            }
        }
        this.mapEngine.ChangeBorderBounds(1f, 1f, 0.5f, 0.5f);
        if (setupOnly)
        {
            // Setup-only path: the van is spawned and its reference arrives through the callback,
            // so the loop waits for it before teleporting the van to 0.1 right of bossSpawner and
            // stopping it.
            base.SpawnVehicle("vanSpawner", "van", delegate(VehicleInput v)
            {
                this.van = v;
            }, true);
            while (this.van == null)
            {
                yield return null;
            }
            float stopTarget = this.scriptedObjects["bossSpawner"].transform.position.x + 0.1f;
            this.van.transform.position = new Vector3(stopTarget, this.van.transform.position.y, this.van.transform.position.z);
            this.van.speed = 0f;
            this.van.currentMode = VehicleInput.ControllerMode.Idle;
            this.van.currentAxis = Vector2.zero;
            this.LightFire();
        }
        this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        bool waitCamera = true;
        // Camera target puts the view flush with the background's left and bottom edges (minimum
        // plus half the view size), then 0.9 units higher.
        Vector2 cameraTarget = new Vector2(this.mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.x, this.mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.y + 0.9f);
        base.MoveCamera(cameraTarget, 0.3f, delegate ()
        {
            waitCamera = false;
        }, 2f, true);
        while (waitCamera)
        {
            yield return null;
        }
        // If the camera move finished more than 1 unit short of the target, the camera is snapped
        // there so the fight framing is exact.
        if (((Vector2)this.mapEngine.MapCamera.transform.position - cameraTarget).magnitude > 1f)
        {
            this.mapEngine.SnapToPosition(cameraTarget, false, false);
        }
        // Tighter border margins, applied after the camera is framed, for the fight itself.
        this.mapEngine.ChangeBorderBounds(0.45f, 0.18f, 0.225f, 0.1f);
        // The player is teleported to the respawn point if more than 2 units away from it or
        // standing above the background's top bound.
        if (((Vector2)this.playerCharacter.transform.position - this.BossfightRespawnPosition).magnitude > 2f || this.playerCharacter.CharacterInput.FootPosition.y > this.mapEngine.backgroundBounds.bounds.max.y)
        {
            this.playerCharacter.transform.position = this.BossfightRespawnPosition;
        }
        // The boss is read from scriptedCharacters, so the "boss" key must already exist;
        // InitialSetup spawned it under that key.
        GameCharacter boss = this.scriptedCharacters["boss"];
        while (boss == null)
        {
            yield return null;
        }
        boss.CharacterInput.currentMode = CharacterInput.ControllerMode.ScriptControlled;
        boss.Health.Invulnerable = true;
        // Shadow casters under the boss crates are turned off.
        GameObject[] crates = base.FindObjectsByName("bossCrates", "bossCrate");
        for (int i = 0; i < crates.Length; i++)
        {
            if (crates[i].GetComponentInChildren<ShadowCaster>() != null)
            {
                crates[i].GetComponentInChildren<ShadowCaster>().gameObject.SetActive(false);
            }
        }
        bool waitConvo = true;
        // Cutscene path: waits for the boss dialogue to close before any shots.
        if (!setupOnly)
        {
            base.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {
                new MotionComicRPGConvo.RPGCOnvoData
                {
                    left = false,
                    portraitID = "africana",
                    localizedTextID = "sceneScript_e1_l1_3_ringhiera-06"
                }
            }, delegate ()
            {
                waitConvo = false;
            }, false, false, 0f);
            while (waitConvo)
            {
                yield return null;
            }
            // A temporary edge collider across the oil on the solid-objects layer exists only
            // while the boss fires the four shots into the oil, and is destroyed right after them.
            EdgeCollider2D oilCollider = this.CreateCollider(this.scriptedObjects["oil"].transform.position + new Vector3(-1f, 0.05f, 0f), this.scriptedObjects["oil"].transform.position + new Vector3(1f, 0f, 0f));
            oilCollider.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            // Target is 0.15 above the left barrel. The shot, hit effect, animator trigger and
            // sound play together; after one frame LoopSelector 1 puts the barrel into its leaking
            // loop, and the oil starts fading in.
            Vector2 targetPos = this.scriptedObjects["leakingBarrel_L"].transform.position + new Vector3(0f, 0.15f, 0f);
            this.ShootToPoint(boss.CharacterInput, null, targetPos, global::BulletManager.BulletType.Pistol, true);
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, base.gameObject, targetPos, 0f);
            this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>().enabled = true;
            this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            yield return null;
            this.scriptedObjects["leakingBarrel_L"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
            base.StartCoroutine(this.OilAppear());
            AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, targetPos, "Material", 1f);
            yield return new WaitForSeconds(0.25f);
            targetPos = this.scriptedObjects["leakingBarrel_R"].transform.position + new Vector3(0f, 0f, 0f);
            this.ShootToPoint(boss.CharacterInput, null, targetPos, global::BulletManager.BulletType.Pistol, true);
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, base.gameObject, targetPos, 0f);
            AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, targetPos, "Material", 1f);
            this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>().enabled = true;
            this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            yield return null;
            this.scriptedObjects["leakingBarrel_R"].GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
            yield return new WaitForSeconds(0.75f);
            // Four shots land at random x within 0.25 of the oil centre, 0.2 seconds apart; total
            // about 0.8 seconds.
            for (int i = 0; i < 4; i++)
            {
                targetPos = this.scriptedObjects["oil"].transform.position + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f, 0f);
                this.ShootToPoint(boss.CharacterInput, null, targetPos, global::BulletManager.BulletType.Pistol, true);
                SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, base.gameObject, targetPos, 0f);
                AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, targetPos, "Material", 0f);
                yield return new WaitForSeconds(0.2f);
            }
            UnityEngine.Object.Destroy(oilCollider.gameObject);
        }
        if (!setupOnly)
        {
            // The explosion effect and sound at the oil, followed by the persistent fire, replace
            // the shots as the ignition.
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MolotovExplosion, base.gameObject, this.scriptedObjects["oil"].transform.position, 0f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, this.scriptedObjects["oil"].transform.position);
            this.LightFire();
        }
        if (!setupOnly)
        {
            // Cutscene van arrival: spawned off to the side, it drives left at speed 9 until it is
            // 2 units past the stop point, then brakes with a tyre screech.
            base.SpawnVehicle("vanSpawner", "van", delegate(VehicleInput v)
            {
                this.van = v;
            }, true);
            while (this.van == null)
            {
                yield return null;
            }
            float stopTarget = this.scriptedObjects["bossSpawner"].transform.position.x + 0.1f;
            StudioEventEmitter vanEmitter = this.van.GetComponent<StudioEventEmitter>();
            while (this.van.transform.position.x > stopTarget + 2f)
            {
                this.van.speed = 9f;
                this.van.currentAxis = Vector2.left;
                yield return null;
            }
            FMOD.Studio.EventInstance screechFXInstance = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_TYRESCREECH);
            if (screechFXInstance != null)
            {
                screechFXInstance.start();
            }
            // Braking also ends once speed falls to 0.05 or below, so the van can stop slightly
            // right of the target.
            while (this.van.transform.position.x > stopTarget && this.van.speed > 0.05f)
            {
                // brakeProgress goes from 0 to 1 over the last 2 units. With stopTarget s: at x =
                // s + 2 it is 1 − |1 + 0| = 0 (speed 9); at x = s + 1 it is 1 − |1 − 0.5| = 0.5
                // (speed 4.5); at x = s it is 1 (speed 0). The same value drives the screech's
                // torque parameter.
                float brakeProgress = 1f - Mathf.Abs(1f + (this.van.transform.position.x - stopTarget - 2f) / 2f);
                this.van.speed = 9f * (1f - brakeProgress);
                this.van.currentAxis = Vector2.left;
                if (screechFXInstance != null)
                {
                    screechFXInstance.setParameterValue("torque", brakeProgress);
                    screechFXInstance.set3DAttributes(new FMOD.ATTRIBUTES_3D
                    {
                        position = new FMOD.VECTOR
                        {
                            x = this.van.transform.position.x,
                            y = this.van.transform.position.y
                        }
                    });
                }
                yield return null;
            }
            if (vanEmitter != null)
            {
                // Engine RPM parameter is set to an idle value of 0.48 once the van has stopped.
                vanEmitter.SetParameter(AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.48f);
            }
            if (screechFXInstance != null)
            {
                screechFXInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
            this.van.speed = 0f;
            this.van.currentMode = VehicleInput.ControllerMode.Idle;
            this.van.currentAxis = Vector2.zero;
        }
        // In both paths the boss becomes damageable only now, after it is in position.
        boss.Health.Invulnerable = false;
        yield break;
    }

    /// <summary>
    /// Runs the fight loop until 5 ricochet hits or the player's death. The boss has a 100 HP
    /// buffer and is reset after each exchange. Any direct damage sends it to Recover: it walks to
    /// the van and crouches while vulnerable, and a second hit in that window counts as a ricochet
    /// hit. A separate 10-point health bar shows progress. Interceptor and ladies spawners feed
    /// pressure, and signs are reactivated when both are spent.
    /// </summary>
    private IEnumerator BossFight()
    {
        GameCharacter boss;
        // Respawns the boss with its gun drawn if it is not registered; otherwise uses the
        // registered one.
        if (!this.scriptedCharacters.ContainsKey("boss"))
        {
            boss = base.SpawnSingleCharacter("bossSpawner", "boss", null);
            if (boss != null && !boss.CharacterInput.GunDrawn)
            {
                boss.CharacterInput.DrawGun(null, true);
            }
        }
        else
        {
            boss = this.scriptedCharacters["boss"];
        }
        if (boss != null)
        {
            // An inactive character with 10 hit points exists only to drive the boss health bar,
            // so the bar shows ricochet progress rather than the real 100-point buffer.
            GameCharacter dummyHealthCharacter = new GameObject("bossDummyHealth").AddComponent<GameCharacter>();
            dummyHealthCharacter.CharacterInput.enabled = false;
            dummyHealthCharacter.gameObject.SetActive(false);
            dummyHealthCharacter.LoadData(new CharacterData
            {
                hitPoints = 10
            });
            dummyHealthCharacter.transform.SetParent(this.mapEngine.objectsRoot.transform);
            UI_HealthBar bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("africana", dummyHealthCharacter);
            this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
            boss.CharacterInput.RestoreFromScriptedMode();
            boss.Health.Invulnerable = false;
            // The boss's shots ignore the van body collider so it can fire while standing at the
            // van.
            boss.CharacterInput.IgnoredCollidersWhenFiring = new List<Collider2D>();
            boss.CharacterInput.IgnoredCollidersWhenFiring.Add(this.van.transform.Find("Body").GetComponent<Collider2D>());
            if (((Vector2)this.playerCharacter.transform.position - this.BossfightRespawnPosition).magnitude > 2f)
            {
                this.playerCharacter.transform.position = this.BossfightRespawnPosition;
            }
            // Child object of the boss used as a neutral aim target: placed one unit along the
            // boss's horizontal movement, it makes the boss aim where it walks when it is not
            // attacking.
            GameObject nullTarget = new GameObject("nullTarget");
            nullTarget.transform.SetParent(boss.transform);
            boss.CharacterInput.SetAimTarget(nullTarget.transform);
            boss.CharacterInput.Blind = true;
            boss.CharacterInput.Deaf = true;
            // Each interceptor spawner is set to 100 spawns with the difficulty delay, waits for
            // the previous spawn's death, spawns in scripted mode and calls
            // HandleInterceptorSpawn. triggered is reset so the spawner can start again.
            for (int i = 0; i < this.sidekickNames_Interceptors.Length; i++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[i]))
                {
                    base.FindObjectByName(this.sidekickNames_Interceptors[i], this.sidekickNames_Interceptors[i]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[i]))
                {
                    CharacterSpawner character = this.scriptedObjects[this.sidekickNames_Interceptors[i]].GetComponent<CharacterSpawner>();
                    if (character != null)
                    {
                        character.characterData = this.interceptorsData;
                        character.spawnCount = 100;
                        character.spawnDelay = this.difficulty_interceptorDelay;
                        character.waitDeath = true;
                        character.controllerMode = CharacterInput.ControllerMode.ScriptControlled;
                        character.OnSpawn += new Action<GameCharacter>(this.HandleInterceptorSpawn);
                        character.triggered = false;
                    }
                }
            }
            for (int j = 0; j < this.sidekickNames_Ladies.Length; j++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[j]))
                {
                    base.FindObjectByName(this.sidekickNames_Ladies[j], this.sidekickNames_Ladies[j]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[j]))
                {
                    CharacterSpawner character2 = this.scriptedObjects[this.sidekickNames_Ladies[j]].GetComponent<CharacterSpawner>();
                    if (character2 != null)
                    {
                        character2.spawnCount = 100;
                        character2.spawnDelay = this.difficulty_ladiesDelay;
                        character2.waitDeath = true;
                        // Spawned ladies are blind and ignored by both fight signs, so ricochets
                        // off those signs do not hit them; the spawner also gets out-of-bounds
                        // handling with a 3 value.
                        character2.OnSpawn += new Action<GameCharacter>(delegate (GameCharacter s)
                        {
                            s.CharacterInput.Blind = true;
                            this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(s);
                            this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(s);
                        });
                        base.HandleOutOfBoundsCharacterSpawner(character2, 3f);
                    }
                }
            }
            this.bossFightActive = true;
            SceneScript_e1_l1_3_ringhiera.BossMode currentBossMode = SceneScript_e1_l1_3_ringhiera.BossMode.Fight;
            // Boss HP is a buffer, not a real health pool: lastHealthValue records 100, and a drop
            // of 1 or more is a hit, a further drop of 1 or more during recovery is a ricochet
            // hit.
            boss.Health.HitPoints = 100;
            int lastHealthValue = boss.Health.HitPoints;
            float recoverTime = 0f;
            int ricochetHits = 0;
            bool forceSignReactivate = false;
            bool spawnBlood = false;
            float elapsed = 0f;
            bool hintShown = false;
            while (ricochetHits < 5 && this.playerCharacter.Health.HitPoints > 0)
            {
                switch (currentBossMode)
                {
                    case SceneScript_e1_l1_3_ringhiera.BossMode.Fight:
                        // nullTarget follows the sign of the horizontal input; with no horizontal
                        // movement it keeps its last offset.
                        if (boss.CharacterInput.currentAxis.x != 0f)
                        {
                            nullTarget.transform.localPosition = new Vector2(boss.CharacterInput.currentAxis.x, 0f);
                        }
                        // While attacking, a leftover aim target that is not the player is cleared
                        // so the AI can pick its own; in any other behaviour the boss aims at
                        // nullTarget.
                        if (boss.CharacterInput.AIBrain.MovementBehaviour == ArtificialIntelligence.DataStructures.MovementBehaviours.AttackStance)
                        {
                            if (boss.CharacterInput.GetAimTarget() != null && !boss.CharacterInput.GetAimTarget().CompareTag(Globals.TagDictionary.PLAYER))
                            {
                                boss.CharacterInput.SetAimTarget(null);
                            }
                        }
                        else
                        {
                            boss.CharacterInput.SetAimTarget(nullTarget.transform);
                        }
                        // Any damage in Fight mode starts recovery. The bar shows one point below
                        // the next even value, e.g. with 0 ricochet hits: 10 − 1×2 + 1 = 9. The
                        // boss is scripted, invulnerable, holsters and speaks; a blood puddle is
                        // queued.
                        if (boss.Health.HitPoints <= lastHealthValue - 1f)
                        {
                            currentBossMode = SceneScript_e1_l1_3_ringhiera.BossMode.Recover;
                            dummyHealthCharacter.Health.HitPoints = 10 - (ricochetHits + 1) * 2 + 1;
                            bossBar.UpdateHit(0f, dummyHealthCharacter.Health.HitPoints);
                            boss.CharacterInput.SwitchToScriptedMode();
                            boss.Health.Invulnerable = true;
                            boss.CharacterInput.HolsterGun(null, true);
                            recoverTime = 0f;
                            boss.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-07"), 4f, true);
                            spawnBlood = true;
                        }
                        break;
                    case SceneScript_e1_l1_3_ringhiera.BossMode.Recover:
                        {
                            boss.CharacterInput.EnableFootCollision(false);
                            // Recovery spot is 0.25 right of the van's centre at the bottom of its
                            // body sprite. The boss walks there at 0.375 input (0.5 × 0.75) with
                            // foot collision off. While it is more than half a foot radius away,
                            // the rest of the case is skipped, so it stays invulnerable while
                            // walking.
                            Vector2 movementVector = new Vector2(this.van.transform.position.x + 0.25f, this.van.renderer_body.bounds.min.y) - (Vector2)boss.CharacterInput.FootPosition;
                            if (movementVector.magnitude > boss.CharacterInput.FootRadius * 0.5f)
                            {
                                boss.CharacterInput.currentAxis = movementVector.normalized * 0.5f * 0.75f;
                                break;
                            }
                            boss.CharacterInput.currentAxis = Vector2.zero;
                            // recoverTime only counts once the boss is at the van; the blood
                            // puddle is spawned once on arrival.
                            recoverTime += Time.deltaTime;
                            if (spawnBlood)
                            {
                                SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, boss.gameObject, boss.transform.position, 0f);
                                spawnBlood = false;
                            }
                            float torsoOffset = 0f;
                            int pixelStep;
                            // Crouching bob: in the second half of every second the torso drops
                            // one pixel. For example, with 32 pixels per unit the offset is −1/32
                            // = −0.03125 below the 0.52 base height; with 0 pixels per unit it
                            // stays at 0.52.
                            if (recoverTime % 1f > 0.5f)
                            {
                                pixelStep = -1;
                            }
                            else
                            {
                                pixelStep = 0;
                            }
                            int pixelsPerUnit = GraphicsHelper.CalculatePixelsPerUnit(boss.CharacterInput.renderer_Torso);
                            if (pixelsPerUnit != 0)
                            {
                                torsoOffset = (float)pixelStep * (1f / (float)pixelsPerUnit);
                            }
                            boss.CharacterInput.renderer_Torso.transform.localPosition = new Vector3(boss.CharacterInput.renderer_Torso.transform.localPosition.x, 0.52f + torsoOffset, boss.CharacterInput.renderer_Torso.transform.localPosition.z);
                            // Vulnerable only while crouched at the van, which is when ricochet
                            // shots can land.
                            boss.Health.Invulnerable = false;
                            // Recovery ends after 6 seconds or when HP falls to 2 below
                            // lastHealthValue (100 → 98). The threshold is measured from
                            // lastHealthValue, so damage from the first hit also counts toward it.
                            if (recoverTime >= 6f || boss.Health.HitPoints <= lastHealthValue - 1f - 1f)
                            {
                                if (boss.Health.HitPoints <= lastHealthValue - 1f - 1f)
                                {
                                    // Ricochet hit: count goes up, future hints are suppressed,
                                    // and the camera shake and red flash play except on the final
                                    // hit. The bar shows 10 − 2 × hits, e.g. 3 hits → 4, 5 hits →
                                    // 0.
                                    ricochetHits++;
                                    SceneScript_e1_l1_3_ringhiera.skipHint = true;
                                    boss.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-08"), 2f, true);
                                    if (ricochetHits < 5)
                                    {
                                        this.mapEngine.ShakeCamera(8, 2f);
                                        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(new Color(1f, 0.5f, 0.5f), 5f);
                                    }
                                    dummyHealthCharacter.Health.HitPoints = 10 - ricochetHits * 2;
                                    bossBar.UpdateHit(0f, dummyHealthCharacter.Health.HitPoints);
                                }
                                else
                                {
                                    // Timed out without a ricochet hit: the boss taunts and both
                                    // signs are flagged to be reactivated once it is back in
                                    // attack stance.
                                    boss.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-09"), 2f, false);
                                    forceSignReactivate = true;
                                }
                                // Back to Fight either way: scripted mode off, gun drawn, HP
                                // buffer refilled to 100 and recorded. The bar is restored to 10 −
                                // 2 × hits, which undoes the odd value shown during recovery. Any
                                // tutorial popup is closed.
                                currentBossMode = SceneScript_e1_l1_3_ringhiera.BossMode.Fight;
                                boss.CharacterInput.RestoreFromScriptedMode();
                                boss.CharacterInput.DrawGun(null, true);
                                boss.Health.HitPoints = 100;
                                dummyHealthCharacter.Health.HitPoints = 10 - ricochetHits * 2;
                                bossBar.UpdateRestore(0f, dummyHealthCharacter.Health.HitPoints);
                                lastHealthValue = boss.Health.HitPoints;
                                SingletonMonoBehaviour<Tutorial>.instance.StopAllCoroutines();
                                SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup(false);
                            }
                            else if (SingletonMonoBehaviour<Tutorial>.instance.GetActivePopup() == null)
                            {
                                if (((this.playerObject.transform.position - this.scriptedObjects["sign_SE"].transform.position).magnitude < (this.playerObject.transform.position - this.scriptedObjects["sign_SW"].transform.position).magnitude && this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf) || !this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf)
                                {
                                    SingletonMonoBehaviour<Tutorial>.instance.StartCoroutine(SingletonMonoBehaviour<Tutorial>.instance.RicochetTutorial(this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>(), this.playerCharacter, 15f, null, null, true, false));
                                }
                            }
                            break;
                        }
                }
                // Living sidekicks in spawnedSidekicks get full awareness of the player when the
                // player is lower on screen than them, or at or below the van's y; otherwise their
                // awareness is zeroed.
                for (int i = 0; i < this.spawnedSidekicks.Count; i++)
                {
                    if (this.spawnedSidekicks[i].Health.HitPoints > 0)
                    {
                        if (this.playerObject.transform.position.y < this.spawnedSidekicks[i].transform.position.y || this.playerCharacter.transform.position.y <= this.van.transform.position.y)
                        {
                            this.spawnedSidekicks[i].CharacterInput.AIBrain.AwarnessMap[this.playerCharacter.GetInstanceID()] = 1f;
                        }
                        else
                        {
                            this.spawnedSidekicks[i].CharacterInput.AIBrain.AwarnessMap[this.playerCharacter.GetInstanceID()] = 0f;
                        }
                    }
                }
                // Both signs are reactivated with 1 hit when flagged after a timeout and the boss
                // is attacking. They are also reactivated when both ricochet areas are inactive
                // and both sign animators rest in PermanentSprite, as long as the fight is still
                // running (fewer than 5 hits).
                if ((forceSignReactivate && boss.CharacterInput.AIBrain.MovementBehaviour == ArtificialIntelligence.DataStructures.MovementBehaviours.AttackStance) || (!this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf && !this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf && this.scriptedObjects["sign_SE"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && this.scriptedObjects["sign_SW"].GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite && ricochetHits < 5))
                {
                    if (!this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf)
                    {
                        this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().Reactivate(1);
                    }
                    if (!this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.gameObject.activeSelf)
                    {
                        this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().Reactivate(1);
                    }
                    forceSignReactivate = false;
                }
                // elapsed counts all fight time, including frames spent waiting on the hint
                // dialogue.
                elapsed += Time.deltaTime;
                if (!hintShown && !SceneScript_e1_l1_3_ringhiera.skipHint)
                {
                    // Hint dialogue plays at most once per attempt and never after a ricochet hit
                    // has set skipHint. On the first retry it appears after 35 s if there is at
                    // most 1 hit; on the fourth retry it appears after 5 s. The loop pauses until
                    // the dialogue closes.
                    if (((elapsed > BOSS_ELAPSED_TIME_BEFORE_HINT && ricochetHits <= 1 && bossRetries == 1) || (elapsed >= 5f && bossRetries == 4)))
                    {
                        bool waitConvo = true;
                        base.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                        {
                            new MotionComicRPGConvo.RPGCOnvoData
                            {
                                left = true,
                                portraitID = "piero",
                                localizedTextID = "sceneScript_e1_l1_3_ringhiera-10"
                            }
                        }, delegate ()
                        {
                            waitConvo = false;
                        }, true, false, 0f);
                        while (waitConvo)
                        {
                            yield return null;
                        }
                        hintShown = true;
                    }
                }
                yield return null;
            }
            // If the player died, the boss stops walking so it does not keep moving during the
            // death sequence.
            if (this.playerCharacter.Health.HitPoints <= 0)
            {
                boss.CharacterInput.currentAxis = Vector2.zero;
            }
            // Shared cleanup for win and loss: bar hidden, both sides invulnerable, interceptor
            // firing loops released via bossFightActive, fire put out, and the boss crates made
            // vaultable.
            bossBar.gameObject.SetActive(false);
            boss.Health.Invulnerable = true;
            this.playerCharacter.Health.Invulnerable = true;
            this.bossFightActive = false;
            this.TurnOffFire();
            GameObject[] array = base.FindObjectsByName("bossCrates", "bossCrate");
            for (int i = 0; i < array.Length; i++)
            {
                array[i].GetComponent<CoverObject>().canVault = true;
            }
        }
        yield break;
    }

    /// <summary>
    /// Boss escape cutscene. It freezes everyone, zooms onto the boss for its line and weapon drop,
    /// then zooms back and sends all enemies off. The boss walks into the van through its door, and
    /// the van drives off left while the police cars appear. Boss and van are rebuilt first if
    /// missing, since the fight may have been skipped or reloaded.
    /// </summary>
    private IEnumerator BossEscape()
    {
        GameCharacter boss;
        if (!this.scriptedCharacters.ContainsKey("boss"))
        {
            boss = base.SpawnSingleCharacter("bossSpawner", "boss", null);
            if (boss != null && !boss.CharacterInput.GunDrawn)
            {
                boss.CharacterInput.DrawGun(null, true);
            }
        }
        else
        {
            boss = this.scriptedCharacters["boss"];
        }
        // Recreates the van stopped at bossSpawner's x when it is missing.
        if (this.van == null)
        {
            base.SpawnVehicle("vanSpawner", "van", delegate(VehicleInput v)
            {
                this.van = v;
            }, true);
            while (this.van == null)
            {
                yield return null;
            }
            this.van.transform.position = new Vector3(this.scriptedObjects["bossSpawner"].transform.position.x, this.van.transform.position.y, this.van.transform.position.z);
            this.van.currentAxis = Vector2.zero;
            this.van.currentMode = VehicleInput.ControllerMode.Idle;
        }
        if (boss != null)
        {
            // The player is teleported to the respawn point if not visible in the camera view.
            if (!GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).Contains((Vector2)this.playerCharacter.transform.position))
            {
                this.playerCharacter.transform.position = this.BossfightRespawnPosition;
            }
            boss.Health.Invulnerable = true;
            this.playerCharacter.CharacterInput.SwitchToScriptedMode();
            boss.CharacterInput.SwitchToScriptedMode();
            boss.CharacterInput.HolsterGun(null, true);
            // Living sidekicks, spawners and already spawned characters are frozen in scripted
            // mode with zero input; the spawners are deactivated so no new enemies appear during
            // the cutscene.
            for (int i = 0; i < this.spawnedSidekicks.Count; i++)
            {
                if (this.spawnedSidekicks[i] != null && this.spawnedSidekicks[i].Health.HitPoints > 0)
                {
                    this.spawnedSidekicks[i].CharacterInput.SwitchToScriptedMode();
                }
            }
            for (int j = 0; j < this.sidekickNames_Interceptors.Length; j++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[j]))
                {
                    base.FindObjectByName(this.sidekickNames_Interceptors[j], this.sidekickNames_Interceptors[j]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[j]))
                {
                    CharacterSpawner robotSpawner = this.scriptedObjects[this.sidekickNames_Interceptors[j]].GetComponent<CharacterSpawner>();
                    if (robotSpawner != null)
                    {
                        robotSpawner.gameObject.SetActive(false);
                        foreach (GameCharacter currentRobot in robotSpawner.SpawnedCharacters)
                        {
                            currentRobot.CharacterInput.SwitchToScriptedMode();
                            currentRobot.CharacterInput.currentAxis = Vector2.zero;
                        }
                    }
                }
            }
            for (int k = 0; k < this.sidekickNames_Ladies.Length; k++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[k]))
                {
                    base.FindObjectByName(this.sidekickNames_Ladies[k], this.sidekickNames_Ladies[k]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[k]))
                {
                    CharacterSpawner advSpawner = this.scriptedObjects[this.sidekickNames_Ladies[k]].GetComponent<CharacterSpawner>();
                    if (advSpawner != null)
                    {
                        advSpawner.gameObject.SetActive(false);
                        foreach (GameCharacter currentAdv in advSpawner.SpawnedCharacters)
                        {
                            currentAdv.CharacterInput.SwitchToScriptedMode();
                            currentAdv.CharacterInput.currentAxis = Vector2.zero;
                        }
                    }
                }
            }
            SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 2f);
            bool waitCamera = true;
            // Zoom follows the pan: progress is distance moved divided by total distance. For
            // example, 2 of 4 units travelled gives 0.5, halfway between the native orthographic
            // size and the X2 size read right after switching.
            Vector2 cameraStartingPosition = this.mapEngine.MapCamera.transform.position;
            Vector2 cameraTarget = boss.transform.position;
            float cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
            base.MoveCamera(cameraTarget, 0.65f, delegate ()
            {
                waitCamera = false;
            }, 2f, true);
            float cameraSize_from = this.mapEngine.MapCamera.orthographicSize;
            // Switching zoom mode is used only to read the target size; the loop then sets
            // intermediate sizes each frame.
            this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
            float cameraSize_to = this.mapEngine.MapCamera.orthographicSize;
            while (waitCamera)
            {
                float progress = ((Vector2)this.mapEngine.MapCamera.transform.position - cameraStartingPosition).magnitude / cameraDistance;
                this.mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
                yield return null;
            }
            boss.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-00"), 2f, true);
            // Weapon drop effect spawned at the boss as it speaks its surrender line; the camera
            // holds for 2 seconds.
            SpriteFX.SpawnEffect(SpriteFX.FXType.WeaponDrop_Uzi, boss.gameObject, boss.transform.position, 0f);
            yield return new WaitForSeconds(2f);
            waitCamera = true;
            // Pans back to where the camera started, zooming back to native the same way.
            cameraTarget = cameraStartingPosition;
            cameraStartingPosition = this.mapEngine.MapCamera.transform.position;
            cameraDistance = (cameraTarget - cameraStartingPosition).magnitude;
            base.MoveCamera(cameraTarget, 0.65f, delegate ()
            {
                waitCamera = false;
            }, 2f, true);
            cameraSize_from = this.mapEngine.MapCamera.orthographicSize;
            this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
            cameraSize_to = this.mapEngine.MapCamera.orthographicSize;
            while (waitCamera)
            {
                float progress = ((Vector2)this.mapEngine.MapCamera.transform.position - cameraStartingPosition).magnitude / cameraDistance;
                this.mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
                // Stops the camera from going left of the background image: the centre is held at
                // the left edge plus half the view width.
                if (this.mapEngine.MapCamera.transform.position.x < this.mapEngine.backgroundImage.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.x)
                {
                    this.mapEngine.SetTarget(new Vector2(this.mapEngine.backgroundImage.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.x, this.mapEngine.MapCamera.transform.position.y));
                }
                yield return null;
            }
            // Final settle: native zoom and the camera held at the left edge clamp.
            this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
            this.mapEngine.SetTarget(new Vector2(this.mapEngine.backgroundImage.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.x, this.mapEngine.MapCamera.transform.position.y));
            // Each spawned interceptor escapes along the direction from its position back to its
            // spawner.
            for (int i = 0; i < this.sidekickNames_Interceptors.Length; i++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[i]))
                {
                    base.FindObjectByName(this.sidekickNames_Interceptors[i], this.sidekickNames_Interceptors[i]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Interceptors[i]))
                {
                    CharacterSpawner interceptorSpawner = this.scriptedObjects[this.sidekickNames_Interceptors[i]].GetComponent<CharacterSpawner>();
                    if (interceptorSpawner != null)
                    {
                        interceptorSpawner.gameObject.SetActive(false);
                        foreach (GameCharacter interceptor in interceptorSpawner.SpawnedCharacters)
                        {
                            base.StartCoroutine(this.EnemyEscape(interceptor, interceptor.spawnerPosition - interceptor.transform.position));
                        }
                    }
                }
            }
            // Siren sweeps from 1.5 to −3 background widths in x at the boss's height. Example: a
            // 20-unit background gives 30 → −60. At speed 0.075 the sweep takes about 13.3
            // seconds.
            base.StartCoroutine(this.PoliceSirenSound(this.mapEngine.backgroundBounds.size.x * 1.5f, -this.mapEngine.backgroundBounds.size.x * 3f, boss.transform.position.y, 0.075f));
            for (int i = 0; i < this.spawnedSidekicks.Count; i++)
            {
                if (this.spawnedSidekicks[i] != null && this.spawnedSidekicks[i].Health.HitPoints > 0)
                {
                    base.StartCoroutine(this.EnemyEscape(this.spawnedSidekicks[i], this.spawnedSidekicks[i].spawnerPosition - this.spawnedSidekicks[i].transform.position));
                }
            }
            for (int i = 0; i < this.sidekickNames_Ladies.Length; i++)
            {
                if (!this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[i]))
                {
                    base.FindObjectByName(this.sidekickNames_Ladies[i], this.sidekickNames_Ladies[i]);
                }
                if (this.scriptedObjects.ContainsKey(this.sidekickNames_Ladies[i]))
                {
                    CharacterSpawner hexSpawner = this.scriptedObjects[this.sidekickNames_Ladies[i]].GetComponent<CharacterSpawner>();
                    if (hexSpawner != null)
                    {
                        hexSpawner.gameObject.SetActive(false);
                        // Living ladies get a fresh idle brain sent to their spawner, registered
                        // with the AI executor when one exists, and are released from scripted
                        // mode to walk there. Dead ones are deactivated.
                        foreach (GameCharacter hex in hexSpawner.SpawnedCharacters)
                        {
                            if (hex.Health.HitPoints > 0)
                            {
                                hex.CharacterInput.EnableFootCollision(false);
                                hex.CharacterInput.AIBrain.Alive = false;
                                hex.CharacterInput.ImplantBrain(new ArtificialIntelligence.Core.IdleBrain(0, 1, hex.GetInstanceID(), new Position
                                {
                                    x = hex.CharacterInput.FootPosition.x,
                                    y = hex.CharacterInput.FootPosition.y
                                }, null));
                                ((ArtificialIntelligence.Core.IdleBrain)hex.CharacterInput.AIBrain).Goto(new Position
                                {
                                    x = hexSpawner.transform.position.x,
                                    y = hexSpawner.transform.position.y
                                });
                                if (SingletonMonoBehaviour<AIExecutor>.instance != null)
                                {
                                    SingletonMonoBehaviour<AIExecutor>.instance.RegisterBrain(new AIExecutor.RegisteredBrain
                                    {
                                        brain = hex.CharacterInput.AIBrain,
                                        instanceID = ((hex.CharacterInput.AIBrain != null) ? hex.CharacterInput.AIBrain.instanceID : hex.GetInstanceID()),
                                        character = hex
                                    });
                                }
                                hex.CharacterInput.RestoreFromScriptedMode();
                            }
                            else
                            {
                                hex.gameObject.SetActive(false);
                            }
                        }
                    }
                }
            }
            // Boss foot collision off so it can walk to and into the van without being blocked.
            boss.CharacterInput.EnableFootCollision(false);
            yield return new WaitForSeconds(0.6f);
            Vector2 movementVector;
            do
            {
                // First walk: to 0.25 right of the van's centre at the body's bottom edge at 0.375
                // input, stopping within one foot radius.
                movementVector = new Vector2(this.van.transform.position.x + 0.25f, this.van.renderer_body.bounds.min.y) - (Vector2)boss.CharacterInput.FootPosition;
                boss.CharacterInput.currentAxis = movementVector.normalized * 0.5f * 0.75f;
                yield return null;
            }
            while (movementVector.magnitude > boss.CharacterInput.FootRadius);
            boss.CharacterInput.currentAxis = Vector2.zero;
            // Front door opens; the wait ends when layer 1's animation reaches 99% or after 2
            // seconds.
            this.van.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, true);
            yield return null;
            float elapsed = 0f;
            while (this.van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(1).normalizedTime < 0.99f && elapsed < 2f)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
            float originalDoorZCoordinate = this.van.doorFront.transform.localPosition.z;
            // The door's local z is multiplied by 20 while the boss enters and restored from
            // originalDoorZCoordinate before the van leaves.
            this.van.doorFront.transform.localPosition = new Vector3(this.van.doorFront.transform.localPosition.x, this.van.doorFront.transform.localPosition.y, this.van.doorFront.transform.localPosition.z * 20f);
            do
            {
                // Second walk: to 0.15 left of the van's centre, i.e. in front of the door.
                movementVector = new Vector2(this.van.transform.position.x - 0.15f, this.van.renderer_body.bounds.min.y) - (Vector2)boss.CharacterInput.FootPosition;
                boss.CharacterInput.currentAxis = movementVector.normalized * 0.5f * 0.75f;
                yield return null;
            }
            while (movementVector.magnitude > boss.CharacterInput.FootRadius);
            boss.CharacterInput.currentAxis = Vector2.zero;
            yield return null;
            // The boss stops colliding with the van's foot collider so the roll can move it into
            // the van.
            Physics2D.IgnoreCollision(boss.CharacterInput.GetComponent<CircleCollider2D>(), this.van.footCollider, true);
            Physics2D.IgnoreCollision(boss.CharacterInput.movementBumper, this.van.footCollider, true);
            // The roll is played on both animator layers; over it the boss's y is lerped by the
            // roll's normalized time from its start to 0.4 below the van's y. The door closes at
            // 40% and the legs are hidden at 90%.
            boss.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Rolling, 0);
            boss.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Rolling, 1);
            yield return null;
            float startingY = boss.transform.position.y;
            while (boss.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.Rolling && boss.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
            {
                boss.transform.position = new Vector3(boss.transform.position.x, Mathf.Lerp(startingY, this.van.transform.position.y - 0.4f, boss.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime), boss.transform.position.z);
                if (this.van.GetComponent<Animator>().GetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front) && boss.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.4f)
                {
                    this.van.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.VehicleAnimator.Parameters.OpenDoor_Front, false);
                }
                if (boss.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.9f)
                {
                    boss.CharacterInput.renderer_Legs.enabled = false;
                }
                yield return null;
            }
            boss.CharacterInput.currentAxis = Vector2.zero;
            // The boss is removed by being killed and deactivated, leaving it inside the van.
            boss.CharacterInput.KillCharacter();
            boss.gameObject.SetActive(false);
            yield return null;
            elapsed = 0f;
            // If the player stands left of the van body and low enough to touch its foot collider
            // (two foot radii above the foot), the player is walked up for at most 2 seconds so
            // the departing van does not hit them.
            if (this.playerCharacter.transform.position.x < this.van.renderer_body.bounds.min.x && this.playerCharacter.CharacterInput.FootPosition.y - this.playerCharacter.CharacterInput.FootRadius * 2f < this.van.footCollider.bounds.max.y)
            {
                while (this.playerCharacter.CharacterInput.FootPosition.y - this.playerCharacter.CharacterInput.FootRadius * 2f < this.van.footCollider.bounds.max.y && elapsed < 2f)
                {
                    this.playerCharacter.CharacterInput.currentAxis = Vector2.up;
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
            }
            this.van.doorFront.transform.localPosition = new Vector3(this.van.doorFront.transform.localPosition.x, this.van.doorFront.transform.localPosition.y, originalDoorZCoordinate);
            this.van.currentMode = VehicleInput.ControllerMode.StraightMove;
            // The van ignores the background's left bound collider so it can drive out of the map.
            Physics2D.IgnoreCollision(this.van.footCollider, this.mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>());
            StudioEventEmitter vanEmitter = this.van.GetComponent<StudioEventEmitter>();
            // The van accelerates by 1.25 per second up to 9 (7.2 seconds from rest) or until its
            // body leaves the background on the left. From speed 4.5 on (3.6 seconds), police
            // spawns are requested every frame. Engine RPM stays between 0.48 and 0.5.
            while (this.van.speed < 9f && this.van.renderer_body.bounds.max.x > this.mapEngine.backgroundBounds.bounds.min.x)
            {
                this.van.speed += Time.deltaTime * 1.25f;
                this.van.currentAxis = Vector2.left;
                if (this.van.speed >= 4.5f)
                {
                    base.SpawnVehicle("policeSpawner_1", "policeCar1", null, true);
                    base.SpawnVehicle("policeSpawner_2", "policeCar1", null, true);
                }
                if (vanEmitter != null)
                {
                    vanEmitter.SetParameter(AudioHelper.PARAMETER_NAME_ENGINE_RPM, Mathf.Clamp(this.van.speed / 9f, 0.48f, 0.5f));
                }
                yield return null;
            }
            // Makes sure the police cars appear even if the van left the map before reaching speed
            // 4.5.
            if (!this.scriptedObjects.ContainsKey("policeCar1"))
            {
                base.SpawnVehicle("policeSpawner_1", "policeCar1", null, true);
                base.SpawnVehicle("policeSpawner_2", "policeCar2", null, true);
            }
            // The player is left invulnerable with exactly 3 hit points for the pickup sequence
            // and the next scene.
            this.playerCharacter.Health.Invulnerable = true;
            this.playerCharacter.Health.HitPoints = 3;
            yield return new WaitForSeconds(2f);
        }
        yield break;
    }

    /// <summary>
    /// Pickup sequence: holster, frame the camera bottom-left, and limit the border to that view.
    /// The pickup vehicle drives in and brakes, and its passenger climbs into the back. The player
    /// walks to it freely and is then scripted into the vehicle from below or above, and it drives
    /// away.
    /// </summary>
    private IEnumerator ApeCarArrive()
    {
        bool waitHolsterFinish = false;
        float elapsed = 0f;
        // Gun draw lock is lifted just for the holster call and set again; the wait for the
        // holster callback is capped at 3 seconds.
        if (this.playerCharacter.CharacterInput.GunDrawn)
        {
            waitHolsterFinish = true;
            this.playerCharacter.CharacterInput.LockGunDraw = false;
            this.playerCharacter.CharacterInput.HolsterGun(delegate ()
            {
                waitHolsterFinish = false;
            }, false);
            this.playerCharacter.CharacterInput.LockGunDraw = true;
        }
        while (waitHolsterFinish && elapsed < 3f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
        this.playerCharacter.CharacterInput.LockGunDraw = true;
        this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        this.playerCharacter.Health.Invulnerable = true;
        this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        bool waitCamera = true;
        elapsed = 0f;
        // Same corner framing as the intro but 1.1 units higher; the camera wait is capped at 3
        // seconds.
        base.MoveCamera(new Vector2(this.mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.x, this.mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).extents.y + 1.1f), 0.3f, delegate ()
        {
            waitCamera = false;
        }, 2f, true);
        while (waitCamera && elapsed < 3f)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
        // Border bounds become exactly the current view, from the background image's left edge
        // across one view width and down to the view's bottom, so the player cannot walk off
        // screen.
        this.mapEngine.ChangeBorderBoundsBySides(this.mapEngine.backgroundImage.bounds.min.x, this.mapEngine.backgroundImage.bounds.min.x + GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).size.x, this.mapEngine.backgroundBounds.bounds.max.y, GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).min.y);
        if (!GraphicsHelper.OrthographicBounds(this.mapEngine.MapCamera).Contains((Vector2)this.playerCharacter.transform.position))
        {
            this.playerCharacter.transform.position = this.BossfightRespawnPosition;
        }
        VehicleInput apecar = null;
        base.SpawnVehicle("apecar", "apecarVehicle", delegate(VehicleInput v)
        {
            apecar = v;
        }, true);
        while (apecar == null)
        {
            yield return null;
        }
        // If no crate is registered under bossCrate_0, the crates are found again and made
        // vaultable.
        if (!this.scriptedObjects.ContainsKey("bossCrate_0"))
        {
            GameObject[] array = base.FindObjectsByName("bossCrates", "bossCrate");
            for (int i = 0; i < array.Length; i++)
            {
                array[i].GetComponent<CoverObject>().canVault = true;
            }
        }
        // The oil edge collider is disabled before the vehicle drives over the oil.
        this.bossCollider.gameObject.SetActive(false);
        elapsed = 0f;
        float stopTarget = this.scriptedObjects["luciaSpawner"].transform.position.x;
        // Drives left at speed 5 until 2 units past luciaSpawner, then brakes: speed = 5 × |1 + (x
        // − s − 2)/2|. That gives 5 at s + 2, 2.5 at s + 1 and 0 at s. RPM follows speed/5,
        // clamped to 0.35–0.5.
        while (apecar.transform.position.x > stopTarget + 2f)
        {
            elapsed += Time.deltaTime;
            apecar.speed = 5f;
            apecar.currentAxis = Vector2.left;
            yield return null;
        }
        StudioEventEmitter apecarEmitter = apecar.GetComponent<StudioEventEmitter>();
        while (apecar.transform.position.x > stopTarget && apecar.speed > 0.05f)
        {
            apecar.speed = 5f * Mathf.Abs(1f + (apecar.transform.position.x - stopTarget - 2f) / 2f);
            apecar.currentAxis = Vector2.left;
            if (apecarEmitter != null)
            {
                apecarEmitter.SetParameter(AudioHelper.PARAMETER_NAME_ENGINE_RPM, Mathf.Clamp(apecar.speed / 5f, 0.35f, 0.5f));
            }
            yield return null;
        }
        apecar.speed = 0f;
        apecar.currentMode = VehicleInput.ControllerMode.Idle;
        apecar.currentAxis = Vector2.zero;
        // The passenger spawns in scripted mode so the code below can drive it; the dialogue then
        // plays before it moves.
        this.scriptedObjects["luciaSpawner"].GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;
        GameCharacter lucia = base.SpawnSingleCharacter("luciaSpawner", "lucia", null);
        yield return new WaitForSeconds(0.5f);
        bool waitConvo = true;
        base.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID = "lucia",
                localizedTextID = "sceneScript_e1_l1_3_ringhiera-01"
            }
        }, delegate ()
        {
            waitConvo = false;
        }, false, false, 0f);
        while (waitConvo)
        {
            yield return null;
        }
        if (lucia != null)
        {
            lucia.CharacterInput.EnableFootCollision(false);
            lucia.Health.Invulnerable = true;
            lucia.CharacterInput.LockGunDraw = true;
            lucia.tag = Globals.TagDictionary.UNTAGGED;
            // Passenger walks right to 0.7 inside the vehicle's right edge, then vaults. Position
            // is lerped by the vault's normalized time to 0.35 above the vehicle's y and 0.25
            // closer in z. Height offset rises from 0 to 0.4. The vault is capped at 2 seconds.
            while (lucia.transform.position.x < apecar.renderer_body.bounds.max.x - 0.7f)
            {
                lucia.CharacterInput.currentAxis = Vector2.right * 0.5f;
                yield return null;
            }
            lucia.CharacterInput.currentAxis = Vector2.down * 0.5f;
            yield return null;
            lucia.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 0);
            lucia.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Vaulting, 1);
            lucia.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
            lucia.CharacterInput.currentAxis = Vector2.zero;
            float progress = 0f;
            elapsed = 0f;
            Vector3 startingPos = lucia.transform.position;
            while (progress < 1f && elapsed < 2f)
            {
                yield return null;
                progress = lucia.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                lucia.transform.position = Vector3.Lerp(startingPos, new Vector3(apecar.renderer_body.bounds.max.x - 0.7f, apecar.transform.position.y + 0.35f, startingPos.z - 0.25f), progress);
                lucia.GetComponent<MapObjectBehaviour>().heightOffset = Mathf.Lerp(0f, 0.4f, progress);
                elapsed += Time.deltaTime;
            }
            lucia.CharacterInput.currentAxis = Vector2.right * 0.5f;
            yield return null;
            lucia.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
            lucia.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
            lucia.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Ducking, 0);
            lucia.CharacterInput.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Ducking, 1);
            lucia.CharacterInput.currentAxis = Vector2.zero;
            // After ducking, physics and input are turned off and the passenger is parented to the
            // vehicle so it rides along.
            lucia.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            lucia.GetComponent<Rigidbody2D>().isKinematic = true;
            lucia.GetComponent<Rigidbody2D>().interpolation = RigidbodyInterpolation2D.None;
            lucia.CharacterInput.enabled = false;
            lucia.transform.SetParent(apecar.transform);
        }
        this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
        bool bottomSide = false;
        bool upperSide = false;
        float hurryQuoteTimeout = 3f;
        elapsed = 0f;
        // Player control is restored until the player's foot enters one of two bands within the
        // vehicle's x span. One is below the body's bottom edge, down to 4 foot radii. The other
        // is above the foot collider's top, up to 4 foot radii.
        while (!bottomSide && !upperSide)
        {
            if (this.playerCharacter.CharacterInput.FootPosition.x >= apecar.renderer_body.bounds.min.x && this.playerCharacter.CharacterInput.FootPosition.x < apecar.renderer_body.bounds.max.x && this.playerCharacter.CharacterInput.FootPosition.y <= apecar.renderer_body.bounds.min.y && this.playerCharacter.CharacterInput.FootPosition.y >= apecar.renderer_body.bounds.min.y - this.playerCharacter.CharacterInput.FootRadius * 4f)
            {
                bottomSide = true;
            }
            else if (this.playerCharacter.CharacterInput.FootPosition.x >= apecar.renderer_body.bounds.min.x && this.playerCharacter.CharacterInput.FootPosition.x < apecar.renderer_body.bounds.max.x && this.playerCharacter.CharacterInput.FootPosition.y >= apecar.footCollider.bounds.max.y && this.playerCharacter.CharacterInput.FootPosition.y <= apecar.footCollider.bounds.max.y + this.playerCharacter.CharacterInput.FootRadius * 4f)
            {
                upperSide = true;
            }
            // A random one of two hurry lines plays every 7 seconds after an initial 3. Overshoot
            // carries over: a timer at −0.01 becomes 6.99.
            hurryQuoteTimeout -= Time.deltaTime;
            if (hurryQuoteTimeout <= 0f)
            {
                if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                {
                    lucia.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-02"), 2f, true);
                }
                else
                {
                    lucia.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-03"), 2f, true);
                }
                hurryQuoteTimeout = 7f + hurryQuoteTimeout;
            }
            yield return null;
        }
        this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        if (this.playerCharacter.CharacterInput.GunDrawn)
        {
            this.playerCharacter.CharacterInput.HolsterGun(null, false);
        }
        // From below, the player is walked left past the body's left edge by 2 foot radii, then up
        // above the foot collider by 2 foot radii, and continues as if arriving from above.
        if (bottomSide)
        {
            while (this.playerCharacter.CharacterInput.FootPosition.x >= apecar.renderer_body.bounds.min.x - this.playerCharacter.CharacterInput.FootRadius * 2f)
            {
                this.playerCharacter.CharacterInput.currentAxis = Vector2.left * 0.5f;
                yield return null;
            }
            while (this.playerCharacter.CharacterInput.FootPosition.y < apecar.footCollider.bounds.max.y + this.playerCharacter.CharacterInput.FootRadius * 2f)
            {
                this.playerCharacter.CharacterInput.currentAxis = Vector2.up * 0.5f;
                yield return null;
            }
            upperSide = true;
        }
        if (upperSide)
        {
            // With foot collision off, the player walks to 0.75 inside the body's left edge at the
            // foot collider's top. Then the player walks down until the foot is at or below the
            // vehicle's y, and is hidden.
            this.playerCharacter.CharacterInput.EnableFootCollision(false);
            Vector2 target = new Vector2(apecar.renderer_body.bounds.min.x + 0.75f, apecar.footCollider.bounds.max.y);
            while (((Vector2)this.playerCharacter.CharacterInput.FootPosition - target).magnitude > this.playerCharacter.CharacterInput.FootRadius)
            {
                this.playerCharacter.CharacterInput.currentAxis = (target - (Vector2)this.playerCharacter.CharacterInput.FootPosition).normalized * 0.5f;
                yield return null;
            }
        }
        this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        yield return null;
        while (this.playerCharacter.CharacterInput.FootPosition.y > apecar.transform.position.y)
        {
            this.playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
            yield return null;
        }
        this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        this.playerCharacter.CharacterInput.renderer_Legs.enabled = false;
        this.playerCharacter.CharacterInput.renderer_Torso.enabled = false;
        // The vehicle accelerates by 1 per second back to speed 5, taking 5 seconds from rest,
        // with RPM following.
        apecar.currentMode = VehicleInput.ControllerMode.StraightMove;
        while (apecar != null && apecar.speed < 5f)
        {
            apecar.speed += Time.deltaTime;
            apecar.currentAxis = Vector2.left;
            if (apecarEmitter != null)
            {
                apecarEmitter.SetParameter(AudioHelper.PARAMETER_NAME_ENGINE_RPM, Mathf.Clamp(apecar.speed / 5f, 0.35f, 0.5f));
            }
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Drives one interceptor. It walks invulnerable and untagged to a post above the sign on its
    /// side, becomes a normal enemy there, and fires at the player or sidekick in turns with the
    /// other interceptor until it dies or the fight ends.
    /// </summary>
    private IEnumerator InterceptorRoutine(GameCharacter interceptor)
    {
        interceptor.tag = Globals.TagDictionary.UNTAGGED;
        // On death the body is cleared by the character's own coroutine.
        interceptor.OnDeath += new Action<GameCharacter>(delegate (GameCharacter c2)
        {
            c2.CharacterInput.StartCoroutine(c2.CharacterInput.ClearBody(false));
        });
        // Side is chosen by comparing x with the van. The post is the sign's position shifted 0.15
        // toward the centre and 1.5 up: SW at (3, 1) gives (3.15, 2.5), SE gives x − 0.15.
        bool leftPosition = interceptor.transform.position.x < this.van.transform.position.x;
        Vector2 target = (!leftPosition) ? this.scriptedObjects["sign_SE"].transform.position : this.scriptedObjects["sign_SW"].transform.position;
        target += new Vector2((!leftPosition) ? -0.15f : 0.15f, 1.5f);
        // The interceptor ignores the van's foot collider and is ignored by its own side's sign,
        // so ricochets from that sign do not hit it.
        Physics2D.IgnoreCollision(interceptor.GetComponent<CircleCollider2D>(), this.van.footCollider);
        Physics2D.IgnoreCollision(interceptor.CharacterInput.movementBumper, this.van.footCollider);
        float fireTimeout = this.difficulty_interceptorFireTimeout;
        if (leftPosition)
        {
            this.scriptedObjects["sign_SW"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(interceptor);
        }
        else
        {
            this.scriptedObjects["sign_SE"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(interceptor);
        }
        // Walks at full input toward the post until within 0.2 or dead; foot collision is turned
        // off after the first frame as long as it is alive.
        while (interceptor.Health.HitPoints > 0 && ((Vector2)interceptor.transform.position - target).magnitude > 0.2f)
        {
            if (!interceptor.CharacterInput.GunDrawn)
            {
                interceptor.CharacterInput.DrawGun(null, false);
            }
            interceptor.CharacterInput.currentAxis = (target - (Vector2)interceptor.transform.position).normalized;
            interceptor.Health.Invulnerable = true;
            yield return null;
            if (interceptor.Health.HitPoints > 0)
            {
                interceptor.CharacterInput.EnableFootCollision(false);
            }
        }
        // It is snapped exactly onto the post and its coarse collider is made three times wider.
        interceptor.transform.position = new Vector3(target.x, target.y, interceptor.transform.position.z);
        interceptor.CharacterInput.ChangeCoarseColliderSize(new Vector2(interceptor.CharacterInput.coarseCollider.size.x * 3f, interceptor.CharacterInput.coarseCollider.size.y));
        if (interceptor.Health.HitPoints > 0)
        {
            interceptor.Health.Invulnerable = false;
            interceptor.CharacterInput.currentAxis = Vector2.zero;
            interceptor.tag = Globals.TagDictionary.ENEMY;
            interceptor.CharacterInput.EnableFootCollision(true);
        }
        while (interceptor.Health.HitPoints > 0 && this.bossFightActive)
        {
            // Only the interceptor whose side matches interceptorShootSwitch counts down. When its
            // timer expires it aims at whichever of player or sidekick is nearer by squared
            // distance. It fires and hands the turn over, or reloads and keeps the turn if out of
            // ammo. Timer overshoot carries over, e.g. 1.2 + (−0.02) = 1.18.
            if (leftPosition == this.interceptorShootSwitch)
            {
                fireTimeout -= Time.deltaTime;
                if (fireTimeout <= 0f)
                {
                    fireTimeout = this.difficulty_interceptorFireTimeout + fireTimeout;
                    Vector3 aimtarget = this.playerObject.transform.position;
                    if (this.FindSidekick() != null)
                    {
                        if ((interceptor.transform.position - this.FindSidekick().transform.position).sqrMagnitude < (interceptor.transform.position - aimtarget).sqrMagnitude)
                        {
                            aimtarget = this.FindSidekick().transform.position;
                        }
                    }
                    interceptor.CharacterInput.SetAimTarget((Vector2)aimtarget);
                    if (interceptor.CharacterInput.AmmoCount > 0)
                    {
                        interceptor.CharacterInput.FireGun();
                        this.interceptorShootSwitch = !this.interceptorShootSwitch;
                    }
                    else
                    {
                        interceptor.CharacterInput.ReloadGun(0);
                    }
                }
            }
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Makes one character leave the map after a random delay of 0.1–2.3 seconds. It holsters and
    /// locks its gun, walks with foot collision off along the given direction until outside the
    /// background bounds, and is then killed and deactivated. If it dies on the way it is
    /// deactivated straight away.
    /// </summary>
    private IEnumerator EnemyEscape(GameCharacter character, Vector2 direction)
    {
        bool arrived = false;
        yield return new WaitForSeconds(UnityEngine.Random.Range(0.1f, 2.3f));
        character.CharacterInput.SwitchToScriptedMode();
        // Only the first living interceptor to start escaping says the police line.
        if (!this.policeQuoteSaid && character.Health.HitPoints > 0 && character.name.StartsWith("interceptor"))
        {
            character.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_3_ringhiera-04"), 2f, true);
            this.policeQuoteSaid = true;
        }
        if (character.CharacterInput.GunDrawn)
        {
            character.CharacterInput.HolsterGun(null, true);
            character.CharacterInput.LockGunDraw = true;
        }
        while (character.Health.HitPoints > 0 && !arrived)
        {
            character.CharacterInput.EnableFootCollision(false);
            character.CharacterInput.currentAxis = direction.normalized;
            if (!this.mapEngine.backgroundBounds.bounds.Contains((Vector2)character.transform.position))
            {
                arrived = true;
            }
            yield return null;
        }
        character.CharacterInput.KillCharacter();
        character.gameObject.SetActive(false);
        yield break;
    }

    /// <summary>
    /// Forced ricochet lesson. A pinned, ducking enemy sits behind a cover. When the player comes
    /// near, the game pauses for an intro card. The ricochet tutorial then points at the nearer
    /// tutorial sign, and depleted signs are refilled until the enemy dies or the player walks past
    /// it. Movement is locked during the lesson and released at the end.
    /// </summary>
    private IEnumerator ForcedRicochetTutorial()
    {
        if (!this.scriptedCharacters.ContainsKey("ricochetTutorialEnemy_1"))
        {
            base.SpawnSingleCharacter("ricochetTutorialEnemySpawner_1", "ricochetTutorialEnemy_1", null);
        }
        // The enemy is forced to duck with its input disabled, made invulnerable until the lesson
        // starts, and given a mass of 1000 so the player cannot push it.
        this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
        this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput.enabled = false;
        this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.Invulnerable = true;
        this.scriptedCharacters["ricochetTutorialEnemy_1"].GetComponent<Rigidbody2D>().mass = 1000f;
        // Enemies more than 1 unit left of the tutorial enemy are ignored by both tutorial signs,
        // so ricochets only reach the intended target.
        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            if (enemy.transform.position.x < this.scriptedCharacters["ricochetTutorialEnemy_1"].transform.position.x - 1f && enemy.GetComponent<GameCharacter>() != null)
            {
                this.scriptedObjects["sign_tutorial_1"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(enemy.GetComponent<GameCharacter>());
                this.scriptedObjects["sign_tutorial_3"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().AddIgnoredCharacter(enemy.GetComponent<GameCharacter>());
            }
        }
        while (!this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput.IsDucking)
        {
            yield return null;
        }
        // Once the enemy ducks, the cover's solid area is enabled and the enemy is registered with
        // the cover. The cover component itself is then disabled.
        this.scriptedObjects["ricochetTutorialCover"].GetComponent<CoverObject>().solidArea.enabled = true;
        if (!this.scriptedObjects["ricochetTutorialCover"].GetComponent<CoverObject>().RegisteredCharacters.Contains(this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput))
        {
            this.scriptedObjects["ricochetTutorialCover"].GetComponent<CoverObject>().RegisteredCharacters.Add(this.scriptedCharacters["ricochetTutorialEnemy_1"].CharacterInput);
        }
        this.scriptedObjects["ricochetTutorialCover"].GetComponent<CoverObject>().enabled = false;
        // Waits while the player is both right of x 8.3 and above y 3.75; crossing either line
        // starts the lesson.
        while (this.playerObject.transform.position.x > 8.3f && this.playerObject.transform.position.y > 3.75f)
        {
            yield return null;
        }
        this.playerCharacter.CharacterInput.LockMovement = true;
        bool wait = true;
        // Time is paused while the intro card is shown; coroutines yielding null still run each
        // frame, so this loop can see the callback. Time resumes when the card closes.
        Time.timeScale = 0f;
        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.OverlayIntro, base.gameObject, default(Vector3), delegate ()
        {
            wait = false;
        }, "sign_basic");
        while (wait)
        {
            yield return null;
        }
        Time.timeScale = 1f;
        wait = true;
        this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.Invulnerable = false;
        // The tutorial points at whichever tutorial sign is nearer the player's foot; ties go to
        // sign_tutorial_1.
        if (((Vector2)this.playerCharacter.CharacterInput.FootPosition - (Vector2)this.scriptedObjects["sign_tutorial_1"].transform.position).sqrMagnitude <= ((Vector2)this.playerCharacter.CharacterInput.FootPosition - (Vector2)this.scriptedObjects["sign_tutorial_3"].transform.position).sqrMagnitude)
        {
            base.StartCoroutine(SingletonMonoBehaviour<Tutorial>.instance.RicochetTutorial(this.scriptedObjects["sign_tutorial_1"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>(), this.playerCharacter, 10f, null, null, true, false));
        }
        else
        {
            base.StartCoroutine(SingletonMonoBehaviour<Tutorial>.instance.RicochetTutorial(this.scriptedObjects["sign_tutorial_3"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>(), this.playerCharacter, 10f, null, null, true, false));
        }
        while (wait)
        {
            Vector2 position = this.playerObject.transform.position;
            // The lesson ends when the player passes left of the enemy or the enemy dies; until
            // then any sign with 0 or fewer hit points is reactivated with 1.
            if (position.x < this.scriptedCharacters["ricochetTutorialEnemy_1"].transform.position.x || this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.HitPoints <= 0)
            {
                wait = false;
            }
            else
            {
                if (this.scriptedObjects["sign_tutorial_1"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().HitPoints <= 0 && this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.HitPoints > 0)
                {
                    this.scriptedObjects["sign_tutorial_1"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().Reactivate(1);
                }
                if (this.scriptedObjects["sign_tutorial_3"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().HitPoints <= 0 && this.scriptedCharacters["ricochetTutorialEnemy_1"].Health.HitPoints > 0)
                {
                    this.scriptedObjects["sign_tutorial_3"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().Reactivate(1);
                }
            }
            yield return null;
        }
        this.playerCharacter.CharacterInput.LockMovement = false;
        // Both tutorial signs' ignore lists are cleared, which also removes the enemies added
        // before the lesson.
        this.scriptedObjects["sign_tutorial_1"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().IgnoreList.Clear();
        this.scriptedObjects["sign_tutorial_3"].GetComponent<MapObject>().ricochetArea.GetComponent<RicochetSurface>().IgnoreList.Clear();
        yield break;
    }

    /// <summary>
    /// Moves a 3D siren sound along x from startX to endX at a fixed height. It starts on the first
    /// frame and stops with fade-out once progress reaches 1, taking 1/speed seconds. The instance
    /// is kept in sirenInstance so OnMapLeave can stop it.
    /// </summary>
    private IEnumerator PoliceSirenSound(float startX, float endX, float yCoord, float speed)
    {
        this.sirenInstance = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_POLICE_SIREN);
        if (this.sirenInstance != null)
        {
            float progress = 0f;
            FMOD.ATTRIBUTES_3D attr = default(FMOD.ATTRIBUTES_3D);
            attr.position.y = yCoord;
            do
            {
                attr.position.x = Mathf.Lerp(startX, endX, progress);
                this.sirenInstance.set3DAttributes(attr);
                if (progress == 0f)
                {
                    this.sirenInstance.start();
                }
                progress += Time.deltaTime * speed;
                yield return null;

            }
            while (progress < 1f);
            this.sirenInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }
        yield break;
    }

    /// <summary>
    /// Boss states in the BossFight loop: Fight is normal AI combat, Recover is the scripted walk
    /// to the van and the vulnerable crouch.
    /// </summary>
    private enum BossMode
    {
        Fight,
        Recover
    }
}
