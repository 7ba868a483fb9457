/*
 * Runs one car-chase level: after setup, an optional intro conversation plays, enemies spawn in a
 * loop until the street has scrolled a target distance, and then a scripted exit loads the next
 * level. Start drives everything in order: Initialize, IntroConvo on the first try only,
 * SpawnSequence started in parallel, GoalReach, and finally FadeOut. SpawnSequence and GoalReach
 * share the goalReached flag, which stops spawning once the goal distance is hit. SpawnEnemy's
 * choice of enemy depends on carEngine.TotalScrollDistance, and so does GoalReach's switch to a
 * higher enemy cap. The static bossCheckpoint lets a retry start partway through the level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using MotionComic;
using static UI_LevelSelector;
using UnityEngine;

public class SceneScript_e1_l7_c0_duomo : SceneScript
{
    /// <summary>
    /// Static, so it outlives a reload of this scene; it is set once the hard switch is passed and
    /// is cleared only on a first try, so retries after that start at the switch distance.
    /// </summary>
    public static bool bossCheckpoint = false;

    /// <summary>
    /// Scroll distance the goal is scaled from; the hard switch falls at half of it, 1000 * 0.5 =
    /// 500.
    /// </summary>
    private const int TARGET_DISTANCE_BASE = 1000;
    private const float TARGET_DISTANCE_HARDSWITCH = 0.5f;
    private const int ENEMY_CARS_HITPOINTS = 10;
    /// <summary>
    /// Number of entries at the end of enemies that are held back until the hard switch.
    /// </summary>
    private const int ENEMY_CARS_HARDCOUNT = 2;
    private const int ENEMY_MAX_INSCENE_AFTER_HARD_SWITCH = 3;

    public string music_name;
    public int music_part;

	public GameObject comicController;

    /// <summary>
    /// Order matters: SpawnEnemy only picks the last ENEMY_CARS_HARDCOUNT entries after the hard
    /// switch and only earlier entries before it.
    /// </summary>
    public CarInput[] enemies;

    private bool finished = false;
    /// <summary>
    /// Set by GoalReach; SpawnSequence checks it to stop spawning.
    /// </summary>
    private bool goalReached = false;

    public LevelLoaderDescription nextLevelDescriptor;

    public Grenade_Chase chaseGrenadePrefab;

    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.CarScene);

        if(carEngine.FirstLevelTry)
        {
            bossCheckpoint = false;
            yield return IntroConvo();
        }

        StartCoroutine(SpawnSequence());
        // Integer division makes the lower bound 500; a difficulty factor of 2 gives 2000, which
        // is clamped to 1500, and 0.3 gives 300, which is raised to 500.
        float targetDistance = Mathf.Clamp(TARGET_DISTANCE_BASE * GameSettings.GetDifficultyFactor(), TARGET_DISTANCE_BASE / 2, TARGET_DISTANCE_BASE * 1.5f);

        if(bossCheckpoint)
        {
            // On a retry past the checkpoint, the scroll is jumped to 500 so GoalReach switches to
            // the hard phase on its first frame.
            carEngine.ForceScrollDistance(TARGET_DISTANCE_BASE * TARGET_DISTANCE_HARDSWITCH);
        }

        yield return GoalReach(targetDistance);

        yield return FadeOut();
    }

    protected override IEnumerator InitialSetup()
	{
        if (!string.IsNullOrEmpty(music_name))
        {
            // Music is restarted only when nothing is playing or a different part is playing, so a
            // retry with the same part keeps it going.
            if (string.IsNullOrEmpty(MusicPlayer.CurrentMusicName) || SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != music_part)
            {
                SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(music_name, music_part);
            }
        }

        motionComic = Instantiate(comicController).GetComponentInChildren<MotionComicController>();
        motionComic.comicCamera.clearFlags = CameraClearFlags.Depth;
        motionComic.rootObject.SetActive(false);

		// Passes ENEMY_CARS_HITPOINTS (10) as the second argument of the extra grenade pool setup.
		SingletonMonoBehaviour<BulletManager>.instance.SetupExtraPool(chaseGrenadePrefab, ENEMY_CARS_HITPOINTS);

        if (SessionManagement.GameFlow.CurrentSession != null)
            SessionManagement.GameFlow.CurrentSession.SetStoryLevelStart(8, true);

        yield return null;
    }

    IEnumerator IntroConvo()
	{
        // Physics is turned off for civilian cars so traffic stays frozen during the conversation.
        foreach(Transform t in carEngine.carsLayer)
        {
            var car = t.GetComponent<CarInput>();
            if(car != null && car.currentMode == CarInput.ControllerMode.Civilian)
            {
                car.GetComponent<Rigidbody2D>().simulated = false;
            }
        }

        // Distance stops counting, so the conversation does not use up goal distance.
        carEngine.PauseDistanceCalculation = true;

		scriptedVehicles["player"].ShootingModule.enabled = false;

		yield return new WaitForSeconds(1f);

        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
        scriptedVehicles["player"].currentAxis = Vector2.zero;

        bool waitConvo = true;

        Action ConvoCB = () =>
        {
            waitConvo = false;
        };

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = true,
                portraitID ="piero",
                localizedTextID = "sceneScript_e1_l7_c0_duomo-00"
            },
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="boss04L",
				localizedTextID = "sceneScript_e1_l7_c0_duomo-01"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_c0_duomo-02"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="boss04L",
				localizedTextID = "sceneScript_e1_l7_c0_duomo-03"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_c0_duomo-04"
			},
        },
        ConvoCB);

        // The callback clears waitConvo, so this loop waits one frame at a time until the
        // conversation ends.
        while(waitConvo)
        {
            yield return null;
        }

        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.HumanPlayer;

        scriptedVehicles["player"].ShootingModule.enabled = true;

        // The car layer is scanned again, so any civilian car now present gets physics back.
        foreach (Transform t in carEngine.carsLayer)
        {
            var car = t.GetComponent<CarInput>();
            if (car != null && car.currentMode == CarInput.ControllerMode.Civilian)
            {
                car.GetComponent<Rigidbody2D>().simulated = true;
            }
        }

        carEngine.PauseDistanceCalculation = false;
    }

    IEnumerator GoalReach(float targetDistance)
    {
        carEngine.PauseDistanceCalculation = false;
        
        bool hardSwitch = false;

        // Polled every frame; the first time the distance reaches 500, the enemy cap goes to 3 and
        // the checkpoint flag is set.
        while (carEngine.TotalScrollDistance < targetDistance)
        {
            if(hardSwitch == false && carEngine.TotalScrollDistance >= TARGET_DISTANCE_BASE * TARGET_DISTANCE_HARDSWITCH)
            {
                carEngine.maxEnemyInScene = ENEMY_MAX_INSCENE_AFTER_HARD_SWITCH;
                hardSwitch = true;

                //for checkpoint
                bossCheckpoint = true;
            }

            yield return null;
        }

        goalReached = true;

        // Enemies still off screen are switched off, so only visible ones are left to deal with.
        GameObject[] carsInScene = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY);

        foreach (GameObject enemy in carsInScene)
        {
            if (enemy.GetComponent<CarInput>() != null && enemy.GetComponent<CarInput>().InsideScreen() == false)
            {
                enemy.gameObject.SetActive(false);
            }
        }

        float elapsed = 0;

        // The player gets up to 10 seconds to clear the rest; after that, any tagged enemy still
        // present is killed.
        while (carEngine.EnemiesInScene > 0 && elapsed < 10)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

		if (carEngine.EnemiesInScene > 0)
		{
            carsInScene = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY);

			foreach (GameObject enemy in carsInScene)
			{
				if (enemy.GetComponent<CarInput>() != null)
				{
                    enemy.GetComponent<CarInput>().Kill(true);
				}
			}
		}
    }

    IEnumerator FadeOut()
    {
        yield return new WaitForSeconds(2);

        scriptedVehicles["player"].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles["player"].ShootingModule.enabled = false;

        scriptedVehicles["player"].currentAxis = Vector2.zero;

        // Pulling the player toward an area centred at x 0 moves the car to the middle of the
        // street before the outro.
        scriptedVehicles["player"].GravityToCenter = true;
        scriptedVehicles["player"].allowedMovementArea.center = new Vector2(0, scriptedVehicles["player"].allowedMovementArea.center.y);

        float elapsed = 0;
		// Ends when the car is within 1 unit of the centre or after 5 seconds, whichever comes
		// first.
		while (Mathf.Abs(scriptedVehicles["player"].GetCenterPosition().x - scriptedVehicles["player"].allowedMovementArea.center.x) > 1 && elapsed < 5)
		{
            elapsed += Time.deltaTime;
			yield return null;
		}

		bool waitConvo = true;

		Action ConvoCB = () =>
		{
			waitConvo = false;
		};

		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
                localizedTextID = "sceneScript_e1_l7_c0_duomo-05"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="boss04L",
				localizedTextID = "sceneScript_e1_l7_c0_duomo-06"
			},
		},
		ConvoCB, false, true, 2.5f);

		while (waitConvo)
		{
			yield return null;
		}

		// With its collider off and a rightward axis, the player car drives off without hitting
		// anything.
		scriptedVehicles["player"].GetComponent<Collider2D>().enabled = false;

		scriptedVehicles["player"].currentAxis = Vector2.right;

		scriptedVehicles["player"].GravityToCenter = false;
        scriptedVehicles["player"].allowedMovementArea.size = new Vector2(2, 1);

        yield return new WaitForSeconds(2);
		// The screen fades to black over 1 second, and the wait that follows lets the fade finish.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
		yield return new WaitForSeconds(1);

        scriptedVehicles["player"].vehicularSounds.brakeToScreechFactor = 0;
		scriptedVehicles["player"].vehicularSounds.torqueToScreechFactor = 0;

        StudioListener listener = scriptedVehicles["player"].transform.GetComponentInChildren<StudioListener>();
		if (listener != null)
        {
            elapsed = 0;
			// Moves the audio listener forward at 30 units per second; starting from z 0, 3
			// seconds covers about 90, so the time cap ends the loop before 100.
			while (listener.transform.localPosition.z < 100 && elapsed < 3)
			{
                elapsed += Time.deltaTime;
				listener.transform.Translate(Vector3.forward * Time.deltaTime * 30);
				yield return null;
			}
        }

		// Runs only after every earlier step of the outro has finished.
		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false);
    }

    IEnumerator SpawnSequence()
    {
        yield return new WaitForSeconds(2.0f);

        // The 18-entry sequence repeats until the goal is reached or this object is disabled.
        while (gameObject.activeSelf && goalReached == false)
        {
            foreach (CarInput.VehicleType type in SpawnSequeceTypes())
            {
                if (finished || goalReached)
                {
                    break;
                }

                // When the scene is at maxEnemyInScene, that type is passed over after a 3-second
                // wait rather than queued.
                if (carEngine.EnemiesInScene < carEngine.maxEnemyInScene)
                {
                    SpawnEnemy(type, UnityEngine.Random.Range(-0.2f, 0.2f));
                    yield return new WaitForSeconds(2.5f);
                }
                else
                {
                    yield return new WaitForSeconds(3);
                }
            }
        }
    }

    /// <summary>
    /// Yields 18 types in a fixed order: 8 bikes and 10 cars.
    /// </summary>
    IEnumerable<CarInput.VehicleType> SpawnSequeceTypes()
    {
        //number of vehicles must be at least 3x the alloweded on screen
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

    CarInput SpawnEnemy(CarInput.VehicleType type, float verticalOffset)
    {
        CarInput car = null;

        bool retry = true;

        while(retry && car == null)
        {
            // Random.Range with ints excludes its upper bound, so after the hard switch the index
            // is length-2 or length-1; with 6 entries that is 4 or 5.
            int minIndex = enemies.Length;
            int maxIndex = enemies.Length - 2; //bossCars;

            if (carEngine.TotalScrollDistance < TARGET_DISTANCE_BASE * TARGET_DISTANCE_HARDSWITCH)
            {
                // Before the switch the range becomes 0 to length-3; with 6 entries the index is 0
                // to 3.
                minIndex -= ENEMY_CARS_HARDCOUNT;
                maxIndex = 0;
            }

            var rnd = UnityEngine.Random.Range(maxIndex, minIndex);
            retry = false;

            // retry stays true whenever some entry matches the type, so the outer loop draws a new
            // index until the drawn entry matches and a car is created.
            for (int i = 0; i < enemies.Length; i++)
            {
                if (enemies[i].vehicleClass == type)
                {
                    retry = true;

                    if (i == rnd)
                    {
                        // A coin flip picks the side; the car appears 1.5 units beyond the left or
                        // right edge of the street.
                        if (UnityEngine.Random.Range(0, 100) < 50)
                        {
                            car = GameObject.Instantiate(enemies[i], new Vector3(-carEngine.street.localScale.x * 0.5f - 1.5f, verticalOffset, 0), Quaternion.identity, carEngine.carsLayer);
                        }
                        else
                        {
                            car = GameObject.Instantiate(enemies[i], new Vector3(carEngine.street.localScale.x * 0.5f + 1.5f, verticalOffset, 0), Quaternion.identity, carEngine.carsLayer);
                        }

                        if(car == null)
                        {
                            retry = false;
                            break;
                        }
                    }
                }
            }

            if (car != null)
            {
                if (car.vehicleClass == CarInput.VehicleType.Car)
                {
                    // Only cars get the short invulnerability window and the reduced bullet
                    // damage; bikes keep their prefab values.
                    car.Health.InvulnerabilityWindow = 0.1f;
                    car.bulletDamage = 0.1f;
                }

                car.allowedMovementArea = new Rect(0, 0, 1, 1);

                CarInput[] subVehicles = car.GetComponentsInChildren<CarInput>();
                // GetComponentsInChildren includes the car's own component, so a second entry
                // means a rider or sub-vehicle, which becomes scripted when the car dies.
                if (subVehicles != null && subVehicles.Length > 1)
                {
                    car.Health.OnDeath += () => {
                        subVehicles[1].currentMode = CarInput.ControllerMode.Scripted;
                    };
                }
            }
        }
        
        return car;
    }
}
