/*
 * Runs a timed chase level in a car scene, where the player, and a sidekick bike when one is
 * configured, fight enemy vehicles until the street has scrolled far enough. Start waits for the
 * base setup, which runs InitialSetup, then holds fire for 1.5 seconds, starts SpawnSequence and
 * waits in GoalReach for the distance goal. GoalReach sets the goalReached flag, which stops
 * SpawnSequence, and clears the remaining enemies. FadeOut then takes control of the vehicles,
 * plays a short conversation, drives off screen to a black overlay and loads nextLevelDescriptor.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using MotionComic;

public class SceneScript_e1_l5_c0_colonne : SceneScript
{
    public string music_name;
    public int music_part;

    public GameObject comicController;

    public CarInput sidekickBikePrefab;

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    /// <summary>
    /// Scroll distance to reach before the level ends; Start scales it by the difficulty factor.
    /// </summary>
    private const int TARGET_DISTANCE_BASE = 700;

    private const int ENEMY_CARS_HITPOINTS = 5;

    #region Unity
    /// <summary>
    /// The second spawn delay adds to this one, so the first enemy appears about 3.5 seconds after
    /// setup ends: 1.5 here and 2 in SpawnSequence.
    /// </summary>
    IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.CarScene);
        yield return ActivateInterface();

        StartCoroutine(SpawnSequence());

        // Factor 1 gives 700; factor 0.4 gives 280, raised to 350; factor 2 gives 1400, cut to
        // 1050. Only factors between 0.5 and 1.5 escape the clamp.
        float targetDistance = Mathf.Clamp(TARGET_DISTANCE_BASE * GameSettings.GetDifficultyFactor(), 350f, 1050f);

        yield return GoalReach(targetDistance);

        yield return FadeOut();
    }

    #endregion

    protected override IEnumerator InitialSetup()
    {
        // The track is restarted only when the current one differs in name or part, so a matching
        // track carries on from the previous scene without a restart.
        if (!string.IsNullOrEmpty(music_name))
        {
            if (string.IsNullOrEmpty(MusicPlayer.CurrentMusicName) || SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != music_part || MusicPlayer.CurrentMusicName != music_name)
                SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(music_name, music_part);
        }


        // The comic is kept on a depth-only camera with its root hidden, so FadeOut can draw the
        // conversation over the game view.
        motionComic = ((GameObject)Instantiate(comicController)).GetComponentInChildren<MotionComicController>();
        motionComic.comicCamera.clearFlags = CameraClearFlags.Depth;
        motionComic.rootObject.SetActive(false);

        // The sidekick is spawned only when its tag has a non-empty control suffix; without one,
        // the other methods skip the "sidekick" entry through their ContainsKey checks.
        if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)))
        {
            CarInput sidekickBike = (CarInput)Instantiate(sidekickBikePrefab, playerObject.transform.position, Quaternion.identity, carEngine.carsLayer.transform);
            sidekickBike.name = "sidekick";
            sidekickBike.allowedMovementArea = scriptedVehicles["player"].allowedMovementArea;
            // Runs after the bike is named "sidekick" and before the lines below read
            // scriptedVehicles["sidekick"].
            FindObjectByName("sidekick", "sidekick");
            sidekickBike.Health.OnDeath += () => {
            };
            // Each vehicle's solid area goes into the other's fire ignore list, in both
            // directions.
            sidekickBike.ShootingModule.fireIgnoreList.Add(scriptedVehicles["player"].solidArea);
            scriptedVehicles["player"].ShootingModule.fireIgnoreList.Add(sidekickBike.solidArea);

            SingletonMonoBehaviour<GameUI>.instance.GetSmallHealtBar(GameUI.SmallHealthBarType.Player1, scriptedVehicles["player"], new Vector2(0f, 0.6f));
            SingletonMonoBehaviour<GameUI>.instance.GetSmallHealtBar(GameUI.SmallHealthBarType.Player2, scriptedVehicles["sidekick"], new Vector2(0f, 0.6f));
            // tracers
            if (GameSettings.SHOW_AIM_TRACER != GameSettings.TracerOptions.Never)
            {
                UI_PlayerAimScope_Chase rp0 = scriptedVehicles["player"].ShootingModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>();
                if (rp0 != null && rp0.tracer != null)
                {
                    rp0.tracer.gameObject.SetActive(true);
                    rp0.tracer.SetColor(new Color(1, 0, 0, 0.4f));
                }
            }
        }

        if (SessionManagement.GameFlow.CurrentSession != null)
            SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(6, true);

        yield return null;
    }

    /// <summary>
    /// Shooting is off for the first 1.5 seconds of play and then on again. Start waits for this
    /// before spawning begins.
    /// </summary>
    IEnumerator ActivateInterface()
    {
        if (scriptedVehicles["player"] != null && scriptedVehicles["player"].ShootingModule != null)
            scriptedVehicles["player"].ShootingModule.enabled = false;
        // The sidekick exists only when InitialSetup created it, so its entry is checked before it
        // is indexed.
        if (scriptedVehicles.ContainsKey("sidekick") && scriptedVehicles["sidekick"] != null && scriptedVehicles["sidekick"].ShootingModule != null)
            scriptedVehicles["sidekick"].ShootingModule.enabled = false;

        yield return new WaitForSeconds(1.5f);

        if (scriptedVehicles["player"] != null && scriptedVehicles["player"].ShootingModule != null)
            scriptedVehicles["player"].ShootingModule.enabled = true;
        if (scriptedVehicles.ContainsKey("sidekick") && scriptedVehicles["sidekick"] != null && scriptedVehicles["sidekick"].ShootingModule != null)
            scriptedVehicles["sidekick"].ShootingModule.enabled = true;
    }

    private bool finished;
    private bool goalReached;

    /// <summary>
    /// Waits frame by frame until the engine's total scroll distance reaches the target. Setting
    /// goalReached here ends SpawnSequence at its next check.
    /// </summary>
    IEnumerator GoalReach(float targetDistance)
    {
        while (carEngine.TotalScrollDistance < targetDistance)
        {
            yield return null;
        }

        goalReached = true;

        // clean enemies out of view
        GameObject[] Ais = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY);
        for (int i = 0; i < Ais.Length; i++)
        {
            if (Ais[i].GetComponent<CarInput>() != null && !Ais[i].GetComponent<CarInput>().InsideScreen())
            {
                Ais[i].gameObject.SetActive(false);
            }
        }

        float t = 0f;
        // Waits until the enemy count reaches zero, for at most 10 seconds of frame time.
        while (carEngine.EnemiesInScene > 0 && t < 10f)
        {
            t += Time.deltaTime;
            yield return null;
        }

        // Any enemies left after the timeout are killed through Kill.
        if (carEngine.EnemiesInScene > 0)
        {
            // kill all cars
            Ais = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY);
            for (int i = 0; i < Ais.Length; i++)
            {
                if (Ais[i].GetComponent<CarInput>() != null)
                {
                    Ais[i].GetComponent<CarInput>().Kill(true, false, 3);
                }
            }
        }
    }

    /// <summary>
    /// Both riders go to scripted mode with no input and gravity to the centre. The player's area
    /// is centred at x 0, and the sidekick's sits 1 unit below the player's y. Collisions between
    /// the two are ignored so they cannot push each other while they line up.
    /// </summary>
    IEnumerator FadeOut()
    {
        yield return new WaitForSeconds(2f);

        scriptedVehicles["player"].ShootingModule.enabled = false;
        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
        scriptedVehicles["player"].currentAxis = Vector2.zero;
        scriptedVehicles["player"].GravityToCenter = true;
        scriptedVehicles["player"].allowedMovementArea.center = new Vector2(0f, scriptedVehicles["player"].allowedMovementArea.center.y);
        if (scriptedVehicles.ContainsKey("sidekick") && scriptedVehicles["sidekick"].ShootingModule != null)
        {
            scriptedVehicles["sidekick"].ShootingModule.enabled = false;
            scriptedVehicles["sidekick"].currentMode = CarInput.ControllerMode.Scripted;
            scriptedVehicles["sidekick"].currentAxis = Vector2.zero;
            scriptedVehicles["sidekick"].GravityToCenter = true;
            scriptedVehicles["sidekick"].allowedMovementArea.center = new Vector2(0f, scriptedVehicles["player"].allowedMovementArea.center.y - 1f);
            Physics2D.IgnoreCollision(scriptedVehicles["sidekick"].GetComponent<Collider2D>(), scriptedVehicles["player"].GetComponent<Collider2D>());
        }

        float t = 0f;
        // Continues once the player is within 1 unit of the centre x, or after 5 seconds.
        while (Mathf.Abs(scriptedVehicles["player"].GetCenterPosition().x - scriptedVehicles["player"].allowedMovementArea.center.x) > 1f && t < 5f)
        {
            t += Time.deltaTime;
            yield return null;
        }

        // convo
        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l4_c0_colonne-00" } }, delegate
            {
                waitConvo = false;
            }, false, false, 0f);

        while (waitConvo)
        {
            yield return null;
        }

        // After the conversation both vehicles stop, lose gravity and colliders, and drive right
        // inside a 4-unit-wide area, which takes them off screen.
        scriptedVehicles["player"].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
        scriptedVehicles["player"].GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.Driver_Special1);

        scriptedVehicles["player"].GravityToCenter = false;
        scriptedVehicles["player"].allowedMovementArea.width = 4f;
        scriptedVehicles["player"].currentAxis = Vector2.right;
        scriptedVehicles["player"].GetComponent<Collider2D>().enabled = false;
        if (scriptedVehicles.ContainsKey("sidekick"))
        {
            scriptedVehicles["sidekick"].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            scriptedVehicles["sidekick"].GravityToCenter = false;
            scriptedVehicles["sidekick"].allowedMovementArea.width = 4f;
            scriptedVehicles["sidekick"].currentAxis = Vector2.right;
            scriptedVehicles["sidekick"].GetComponent<Collider2D>().enabled = false;
        }

        yield return new WaitForSeconds(2f);

        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor,
            Color.black, 1f);

        yield return new WaitForSeconds(1f);

        // The screech factors are set to zero so no tyre sounds play during the exit.
        scriptedVehicles["player"].vehicularSounds.brakeToScreechFactor = 0;
        scriptedVehicles["player"].vehicularSounds.torqueToScreechFactor = 0;
        var lis = scriptedVehicles["player"].transform.GetComponentInChildren<FMODUnity.StudioListener>();
        if (lis != null)
        {
            t = 0f;
            // The audio listener moves forward at 20 units per second until its local z reaches
            // 100, or for at most 3 seconds, before the next level loads.
            while (lis.transform.localPosition.z < 100f && t < 3f)
            {
                t += Time.deltaTime;
                lis.transform.Translate(Vector3.forward * Time.deltaTime * 20f);
                yield return null;
            }
        }

        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
    }

    /// <summary>
    /// Goes through the fixed type list, spawning one enemy every 2.5 seconds while the count is
    /// under the engine cap. At the cap it waits 3 seconds and skips that entry without retrying
    /// it, then starts the list again from the top until the goal is reached.
    /// </summary>
    IEnumerator SpawnSequence()
    {
        yield return new WaitForSeconds(2f);
        while (gameObject.activeSelf && !goalReached)
        {
            foreach (var vt in SpawnSequeceTypes())
            {
                if (finished || goalReached)
                {
                    break;
                }

                if (carEngine.EnemiesInScene < carEngine.maxEnemyInScene)
                {
                    SpawnEnemy(vt, UnityEngine.Random.Range(-0.2f, 0.2f));
                    yield return new WaitForSeconds(2.5f);
                }
                else
                {
                    yield return new WaitForSeconds(3f);
                }
            }
        }
    }

    /// <summary>
    /// Eighteen entries in a fixed order of bikes and cars.
    /// </summary>
    IEnumerable<CarInput.VehicleType> SpawnSequeceTypes()
    {
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;

        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Bike;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
        yield return CarInput.VehicleType.Car;
    }

    public CarInput[] civilianCars;

    public CarInput[] enemies;

    /// <summary>
    /// Keeps picking a random prefab index until the prefab at that index has the requested class.
    /// For example, with [Bike, Car, Bike] and type Car, only index 1 succeeds, so each try has a
    /// one-in-three chance. If no prefab has the class, or the array is empty, found stays false
    /// and the method returns null.
    /// </summary>
    CarInput SpawnEnemy(CarInput.VehicleType type, float verticalOffset)
    {
        CarInput enemy = null;

        bool found = true;
        while (found && enemy == null)
        {
            int index = UnityEngine.Random.Range(0, enemies.Length);
            found = false;
            for (int i = 0; i < enemies.Length; i++)
            {
                if (enemies[i].vehicleClass == type)
                {
                    found = true;
                    if (i == index)
                    {
                        // Spawns just left of the street at half the street's x scale plus 1.5: a
                        // scale of 10 gives x -6.5, at the given vertical offset.
                        enemy = (CarInput)Instantiate(enemies[i], new Vector3(-carEngine.street.localScale.x * 0.5f - 1.5f, verticalOffset, 0), Quaternion.identity, carEngine.carsLayer.transform);
                        if (enemy == null)
                        {
                            found = false;
                            break;
                        }
                    }
                }
            }

            if (enemy != null)
            {
                // Bikes get a 0.1 invulnerability window and 0.2 bullet damage; cars keep their
                // prefab values.
                if (enemy.vehicleClass == CarInput.VehicleType.Bike)
                {
                    enemy.Health.InvulnerabilityWindow = 0.1f;
                    enemy.bulletDamage = 0.2f;
                }
                enemy.allowedMovementArea = new Rect(0, 0, 1f, 1f);
            }
        }

        return enemy;
    }
}
