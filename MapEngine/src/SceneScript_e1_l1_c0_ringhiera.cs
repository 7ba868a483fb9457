/*
 * Runs one vehicle chase level as a chain of coroutines: a police escort intro, a dialogue that
 * can be skipped, a biker wave, a cutscene where a boss van shoots two police cars, a braking
 * ambush, a charge phase driven by hit counts, a shooting phase shown on a separate boss health
 * bar, and a crash outro that fades to level completion. Start runs these coroutines strictly in
 * order, and each one leaves vehicle modes, movement rects and collision flags in the state the
 * next one expects. The van instance, the entryCollision and charging flags and the static
 * checkpoint flags are shared between the phase coroutines and the handlers subscribed to the van.
 * The static bossCheckpoint lets a retry go straight to the van fight through CheckpointSetup, and
 * OnMapLeave clears it.
 */
using UnityEngine;
using I2.Loc;
using FMODUnity;
using FMOD.Studio;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Globals;
using static Globals.Localization;

using MotionComic;

/// <summary>
/// Extends SceneScript and uses its scriptedVehicles, carEngine, motionComic and playerObject
/// members throughout.
/// </summary>
public class SceneScript_e1_l1_c0_ringhiera : SceneScript
{
	#region FIELDS ///////////////////////////////////
	#region Character Fields
	/// <summary>
	/// Boss van instance made by ActivateVan from the bossVan prefab; it stays null until the
	/// police cutscene or CheckpointSetup, so later phases create it if it is still missing.
	/// </summary>
	private CarInput van;

	/// <summary>
	/// Used only as the template that ActivateVan instantiates.
	/// </summary>
	public CarInput bossVan;

	/// <summary>
	/// Bike prefabs chosen at random for the biker wave and for the reinforcements spawned during
	/// the charge phase.
	/// </summary>
	public CarInput[] enemyBikes;

	/// <summary>
	/// Inactive GameCharacter made in the second phase only to hold a hit-point count for the boss
	/// bar; VanBulletHit rewrites its hit points from the van's health.
	/// </summary>
	private GameCharacter bossdummyHealthCharacter;

	private UI_HealthBar bossBar;
	#endregion

	#region Boss Behaviour Fields
	/// <summary>
	/// Obstacle prefab spawned by BossPattern_SummonCrate.
	/// </summary>
	public StreetObstacle bossObststacle;

	/// <summary>
	/// Vehicle prefabs sent at the player every BOSS_OBSTACLE_TIMEOUT seconds during the charge
	/// phase; one is chosen at random for each spawn.
	/// </summary>
	public CarInput[] bossVehiclesObststacle;

    private Animator playerAnimator;

    /// <summary>
    /// Base distance given to the player's circular aim in the second phase, and used again when
    /// BlockCrosshair resets it.
    /// </summary>
    private readonly float BOSS_CIRCULAR_AIM_BASE_DISTANCE = 8f;

	/// <summary>
	/// Bikes spawned in BikeFight before difficulty bonuses: 5, raised to 7 on Hard and 9 on
	/// Hardcore.
	/// </summary>
	private int BIKE_FIGHT_DURATION = 5;
	/// <summary>
	/// Length of the charge phase in seconds; BikeFight also uses it as the longest wait for the
	/// last bikes to clear.
	/// </summary>
	private float BOSS_FIRST_PHASE_DURATION = 25f;
	/// <summary>
	/// Starting value only: InitialSetup scales it by the difficulty factor and clamps it to
	/// 50–100, so with a factor of 1 the 45 becomes 50.
	/// </summary>
	private int BOSS_SECOND_PHASE_HITPOINTS = 45;
	/// <summary>
	/// Seconds the van waits at a threshold before stepping forward; it is divided by the
	/// difficulty factor and clamped between half and the full value, so factor 2 gives 0.5 s and
	/// factor 0.5 stays at 1 s.
	/// </summary>
	private float BOSS_FIRST_ADVANCE_TIMEOUT = 1f;
	/// <summary>
	/// Seconds between obstacle vehicles in the charge phase.
	/// </summary>
	private float BOSS_OBSTACLE_TIMEOUT = 2.7f;
	/// <summary>
	/// Least seconds between reinforcement bikes in the charge phase; a bike is added only while
	/// fewer than two enemies are in the scene.
	/// </summary>
	private float BOSS_ENEMYBIKE_TIMEOUT = 4f;
	#endregion

	#region Scene Fields
	/// <summary>
	/// Static, so it survives a level reload: once the intro dialogue has been reached it is
	/// skipped on retries until a first try resets it.
	/// </summary>
	public static bool skipIntroConvo;

	/// <summary>
	/// Prefab instantiated in InitialSetup; its MotionComicController supplies the conversation
	/// boxes used by every dialogue in this script.
	/// </summary>
	public GameObject comicController;

	/// <summary>
	/// Passed to LevelCompletion at the end of FadeOut.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	#endregion

    #region Music
    /// <summary>
    /// When set, InitialSetup starts this track at music_part unless music is already playing at
    /// that part.
    /// </summary>
    public string music_name;
    public int music_part;
	#endregion
	#endregion

	#region METHODS //////////////////////////////////
	#region SceneScript Overrides
	// Use this for initialization
	IEnumerator Start ()
	{
		/// Call initialize.
		yield return Initialize(SceneType.CarScene);

		/// Boss firsst awake phase
		if(carEngine.FirstLevelTry){
			// A first attempt always starts from the beginning with the intro dialogue, whatever
			// earlier runs left in these static flags.
			bossCheckpoint = false;
			skipIntroConvo = false;
		}

		// Without a checkpoint the full opening runs; with one, CheckpointSetup clears the road
		// and spawns the van so the fight resumes at the braking ambush.
		if(!bossCheckpoint){
			yield return StartCoroutine(PoliceIntro());

			/// Starting convo.
			if(!skipIntroConvo) {
				yield return StartCoroutine(IntroConvo());
			}
			// Set after the dialogue so that a retry without the checkpoint does not show it
			// again.
			skipIntroConvo = true;
			
			// InitialSetup turned shooting off; it is enabled only once the intro is done.
			scriptedVehicles[Globals.TagDictionary.PLAYER].ShootingModule.enabled = true;

			/// First fight phase
			while(carEngine.TotalScrollDistance < 450) yield return null;
			yield return StartCoroutine(BikeFight());
			
			/// Police Intro cutscene
			yield return StartCoroutine(BossFight_PoliceIntro());
		}
		else{
			CheckpointSetup();
		}

		// Set before the van phases so that failing from here on restarts through CheckpointSetup.
		bossCheckpoint = true;
		
		// Each boss phase relies on the vehicle modes and movement rects left by the phase before
		// it, so these calls have to stay in this order.
		yield return StartCoroutine(BossFight_BrakeAvoid());
		
		yield return StartCoroutine(BossFight_FirstPhase());
		
		/// Second fight phase (Van gameplay)
		yield return StartCoroutine(BossFight_SecondPhase());
		
		/// Last engulfing
		yield return StartCoroutine(BossFight_Outro());

		// FadeOut ends by starting LevelCompletion.
		yield return FadeOut();

	}
	/// <summary>
	/// Base setup hook: starts the music, aliases the player's car, looks up the police cars, turns
	/// shooting off, scales the second-phase hit points and builds the comic controller.
	/// </summary>
	protected override IEnumerator InitialSetup()
    {
		if(!string.IsNullOrEmpty(music_name))
		{
			// Only the part number is compared, so a different track already playing at the same
			// part keeps running.
			if(string.IsNullOrEmpty(MusicPlayer.CurrentMusicName) ||
				SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart() != music_part)
			{
				SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic(music_name, music_part);
			}
		}

        // The base registers the player's car as "player"; this script reads it under its tag.
        scriptedVehicles[Globals.TagDictionary.PLAYER] = scriptedVehicles["player"];
        // Cached because later phases reset the driver layer to "Up" before turning shooting off.
        playerAnimator = scriptedVehicles[Globals.TagDictionary.PLAYER].GetComponent<Animator>();

        // Later code reads both police cars from scriptedVehicles under exactly these names.
        FindObjectsByName(new string[] { "PoliceCar1", "PoliceCar2" });

        playerAnimator.Play("Up", Globals.AnimatorHashes.CarAnimator.Layers.Driver);
		
        // Shooting is disabled one frame after the animator change, the same order used before
        // each cutscene below.
        yield return null;

		scriptedVehicles[Globals.TagDictionary.PLAYER].ShootingModule.enabled = false;

        yield return null;

		// The clamp keeps the result between 50 and 100 whatever the factor, e.g. 45 × 2 = 90,
		// while 45 × 3 = 135 becomes 100 and 45 × 1 becomes 50.
		BOSS_SECOND_PHASE_HITPOINTS = Mathf.RoundToInt(Mathf.Clamp(BOSS_SECOND_PHASE_HITPOINTS * GameSettings.GetDifficultyFactor(), 50f, 100f));

		motionComic = Instantiate(comicController).GetComponentInChildren<MotionComicController>();
		// Clearing only the depth buffer lets the game view show behind the comic camera.
		motionComic.comicCamera.clearFlags = UnityEngine.CameraClearFlags.Depth;
		motionComic.rootObject.SetActive(false);
    }

	/// <summary>
	/// Static, so a retry after failing in the boss fight resumes at the van phases; cleared on a
	/// first try and in OnMapLeave.
	/// </summary>
	public static bool bossCheckpoint = false;

	/// <summary>
	/// Police car intro;
	/// </summary>
	/// <returns></returns>
	private IEnumerator PoliceIntro(){
		// The player and both police cars start under script control, the police cars with a
		// rightward axis and with their colliders off so they cannot touch the player during the
		// escort.
		scriptedVehicles[Globals.TagDictionary.PLAYER].GravityToCenter = false;
		scriptedVehicles[Globals.TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;

		scriptedVehicles["PoliceCar1"].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles["PoliceCar2"].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles["PoliceCar1"].currentAxis = Vector2.right;
		scriptedVehicles["PoliceCar2"].currentAxis = Vector2.right;

		scriptedVehicles["PoliceCar1"].GetComponent<Collider2D>().enabled = false;
		scriptedVehicles["PoliceCar2"].GetComponent<Collider2D>().enabled = false;
		// Waits until PoliceCar1's maximum bound is at or below minus half the street width and
		// PoliceCar2's at or below minus 45% of it, e.g. -10 and -9 for a street 20 wide.
		while(scriptedVehicles["PoliceCar1"].GetMaxBound() > - carEngine.street.localScale.x*0.5f || 
			  scriptedVehicles["PoliceCar2"].GetMaxBound() > - carEngine.street.localScale.x*0.45f)
		{
			yield return null;
		}

		// The player's y is snapped to the street's y once the police cars have pulled away.
		scriptedVehicles[Globals.TagDictionary.PLAYER].GravityToCenter = true;

		scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position = new Vector3(scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position.x,
			carEngine.street.transform.position.y,
			scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position.z);

		while(scriptedVehicles["PoliceCar1"].GetMaxBound() > - carEngine.street.localScale.x*0.65f || 
			  scriptedVehicles["PoliceCar2"].GetMaxBound() > - carEngine.street.localScale.x*0.65f)
		{
			// Control passes to the player once the car's front bound is within half the street
			// width; the mode check makes this a one-time switch.
			if(scriptedVehicles[Globals.TagDictionary.PLAYER].GetFrontBound() <= carEngine.street.localScale.x*0.5f && 
			   scriptedVehicles[Globals.TagDictionary.PLAYER].currentMode == CarInput.ControllerMode.Scripted){
				scriptedVehicles[Globals.TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;
			}

			yield return null;
		}

		// Both police cars are hidden and their sirens stopped; BossFight_PoliceIntro later
		// reactivates them and restarts the sirens.
		scriptedVehicles["PoliceCar1"].gameObject.SetActive(false);
		scriptedVehicles["PoliceCar2"].gameObject.SetActive(false);

		scriptedVehicles["PoliceCar1"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Stop();
		scriptedVehicles["PoliceCar2"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Stop();

		scriptedVehicles[Globals.TagDictionary.PLAYER].GravityToCenter = true;

		scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position = new Vector3(scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position.x,
			carEngine.street.transform.position.y,
			scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position.z);
		// If the player's front was still beyond half the street width, this waits for it before
		// control is handed over for certain.
		while(scriptedVehicles[Globals.TagDictionary.PLAYER].GetFrontBound() > carEngine.street.localScale.x*0.5f)
		{
			yield return null;
		}

		scriptedVehicles[Globals.TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;

	}

	/// <summary>
	/// Closing up the Boss vehicle convo.
	/// </summary>
	/// <returns></returns>	
	private IEnumerator IntroConvo(){
		/// Stop enemies.
		foreach (Transform child in carEngine.carsLayer)
		{
			// Freezing the physics of every non-player car holds the traffic still for the
			// dialogue; the matching loop at the end turns it back on.
			CarInput car = child.GetComponent<CarInput>();
			if (car != null && car.currentMode != CarInput.ControllerMode.HumanPlayer)
			{
				car.GetComponent<Rigidbody2D>().simulated = false;
			}
		}

		// Pausing the distance counter keeps the 450-unit trigger for the bikers from advancing
		// during the dialogue.
		carEngine.PauseDistanceCalculation = true;

		while(scriptedVehicles[Globals.TagDictionary.PLAYER].transform.position.x > carEngine.street.localScale.x*0.35f) yield return null;

		// Confines the player to a narrow band for the dialogue; the rect goes back to full height
		// after the second line.
		scriptedVehicles[Globals.TagDictionary.PLAYER].allowedMovementArea = new Rect(1.8f, 0.9f, 0.5f, 0.45f);

		// Each Show call clears this flag in its callback, and the loop after it holds the
		// coroutine until that callback runs.
		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData(){left = false, 
													portraitID = "lucia", 
													localizedTextID = "sceneScript_e1_l1_c0_ringhiera-00"},
			}, () =>
		{
			waitConvo = false;
		}, 
		false, true);
		while(waitConvo) yield return null;

		waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData(){left = true, 
													portraitID = "piero", 
													localizedTextID = "sceneScript_e1_l1_c0_ringhiera-01"},
			}, () =>
		{
			waitConvo = false;
		}, 
		false, true);
		while(waitConvo) yield return null;

		// Restores the full vertical range, height 1 instead of 0.45.
		scriptedVehicles[Globals.TagDictionary.PLAYER].allowedMovementArea = new Rect(1.8f, 0f, 0.5f, 1f);

		foreach (Transform child in carEngine.carsLayer)
		{
			CarInput car = child.GetComponent<CarInput>();
			if (car != null && car.currentMode != CarInput.ControllerMode.HumanPlayer)
			{
				car.GetComponent<Rigidbody2D>().simulated = true;
			}
		}
		
		// Resumes the distance counter that gates the biker wave in Start.
		carEngine.PauseDistanceCalculation = false;
	}

	/// <summary>
	/// Fight incomming bikers.
	/// </summary>
	/// <returns></returns>
	private IEnumerator BikeFight(){
		#region Variables set
		// Spawns a set number of bikes, at most one per second and only while fewer than four
		// enemies are on screen, then waits for them to be gone.
		float elapsed = 0;
		float spawnDelay = 0;
		int totalSpawns = 0;
		#endregion

		/// Check any enemies still on screen
		foreach (Transform child in carEngine.carsLayer)
		{
			// Leftover pursuers and civilians are removed first so the enemy count reflects only
			// the wave.
			if(child.GetComponent<CarInput>() != null){
				if(child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer ||
				   child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.Civilian)
				{
					child.GetComponent<CarInput>().Kill(true);
				}
			}
		}

		// E.g. on Hardcore 5 + 4 = 9 bikes; any difficulty other than Hard and Hardcore keeps 5.
		int targetSpawns = BIKE_FIGHT_DURATION;
		if(GameSettings.DIFFICULTY == GameSettings.DifficultyLevel.Hard)
		{
			targetSpawns += 2;
		}else if(GameSettings.DIFFICULTY == GameSettings.DifficultyLevel.Hardcore)
		{
			targetSpawns += 4;
		}
		

		/// Wait for BIKE_FIGHT_DURATION enemies.
		while(totalSpawns < targetSpawns){
			// The spawn timer only advances while fewer than four enemies exist, so a crowded
			// screen delays spawns instead of queueing them.
			if(carEngine.EnemiesInScene < 4){
				spawnDelay += Time.deltaTime;
				if(spawnDelay >= 1f)
				{
					CarInput tempCar = Instantiate(enemyBikes[Random.Range(0, enemyBikes.Length)]).GetComponent<CarInput>();
					tempCar.transform.SetParent(carEngine.carsLayer.transform);
					// Bikes enter at an x of 55% of the street's width.
					tempCar.transform.position = new Vector3(carEngine.street.transform.localScale.x*0.55f, 0f, 0f);

					spawnDelay = 0;
					totalSpawns++;
				}
			}

			elapsed += Time.deltaTime;
			yield return null;
		}
		elapsed = 0f;
		// After the last spawn, the wave ends once no enemies remain or after
		// BOSS_FIRST_PHASE_DURATION seconds, whichever comes first.
		while(carEngine.EnemiesInScene > 0 && elapsed < BOSS_FIRST_PHASE_DURATION){
			elapsed += Time.deltaTime;
			yield return null;
		}
 	}

	/// <summary>
	/// Enter Boss phase;
	/// </summary>
	/// <returns></returns>
	private IEnumerator BossFight_PoliceIntro(){
		// Removes every pursuer, civilian and armed pursuer, then stages the cutscene: the police
		// cars return, the van arrives behind them, shoots each in turn and closes its door.
		foreach (Transform child in carEngine.carsLayer)
		{
			if(child.GetComponent<CarInput>() != null){
				if(child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer ||
				   child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.Civilian ||
					child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer_Armed)
				{
					child.GetComponent<CarInput>().Kill(true);
				}
			}
		}

		// Speech balloons left from the wave are cleared before the cutscene.
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();

		scriptedVehicles[Globals.TagDictionary.PLAYER].GetComponent<Animator>().Play("Up", Globals.AnimatorHashes.CarAnimator.Layers.Driver);
        yield return null;
		scriptedVehicles[Globals.TagDictionary.PLAYER].ShootingModule.enabled = false;

		float elapsed = 0f;
		// Gives remaining enemies up to 4 seconds to leave.
		while(carEngine.EnemiesInScene > 0 && elapsed < 4f){
			elapsed += Time.deltaTime;
			yield return null;
		}

		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.zero;
		// Parks the player at 40% of the street width; the loop after it waits until the car's
		// center reaches that rect's left edge.
		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(carEngine.street.localScale.x*0.4f, 0f,0.25f, 0.25f);
		while(scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.x < scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea.min.x){
			yield return null;
		}
		// The police cars come back behind the player on opposite lanes, a quarter of the street
		// height above and below its center.
		scriptedVehicles["PoliceCar1"].transform.position = 
			new Vector3(-carEngine.street.localScale.x*0.6f,
						carEngine.street.transform.position.y + carEngine.street.transform.localScale.y*0.25f,
						scriptedVehicles["PoliceCar1"].transform.position.z);
		scriptedVehicles["PoliceCar2"].transform.position = 
			new Vector3(-carEngine.street.localScale.x*0.65f,
						carEngine.street.transform.position.y + carEngine.street.transform.localScale.y*-0.25f,
						scriptedVehicles["PoliceCar2"].transform.position.z);
		scriptedVehicles["PoliceCar1"].gameObject.SetActive(true);
		scriptedVehicles["PoliceCar2"].gameObject.SetActive(true);
		
		scriptedVehicles["PoliceCar1"].allowedMovementArea = new Rect(1f, carEngine.street.localScale.y * 0.25f, 0.5f, 0.45f);
		scriptedVehicles["PoliceCar2"].allowedMovementArea = new Rect(1f, -carEngine.street.localScale.y * 0.25f, 0.5f, 0.45f);
		
		scriptedVehicles["PoliceCar1"].GravityToCenter = true;
		scriptedVehicles["PoliceCar2"].GravityToCenter = true;

		scriptedVehicles["PoliceCar1"].currentAxis = Vector2.zero;
		scriptedVehicles["PoliceCar2"].currentAxis = Vector2.zero;

		scriptedVehicles["PoliceCar1"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Play();
		scriptedVehicles["PoliceCar2"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Play();

		elapsed = 0f;
		// Waits until each police car's center is no more than 0.5 behind its rect's center on x,
		// or 4 seconds.
		while((scriptedVehicles["PoliceCar1"].boundaries.bounds.center.x < scriptedVehicles["PoliceCar1"].allowedMovementArea.center.x - 0.5f ||
			  scriptedVehicles["PoliceCar2"].boundaries.bounds.center.x < scriptedVehicles["PoliceCar2"].allowedMovementArea.center.x - 0.5f) && elapsed < 4f){
			elapsed += Time.deltaTime;
			yield return null;
		}

		// The van is created only now, invulnerable with its gunner hidden, and placed behind the
		// player like the police cars.
		ActivateVan();
		van.transform.position = new Vector3(-carEngine.street.localScale.x*0.65f,
											carEngine.street.transform.position.y + carEngine.street.transform.localScale.y*0.25f,
											van.transform.position.z);

		van.currentMode = CarInput.ControllerMode.Scripted;
		van.alignWithPlayerForce = 0f;
		van.allowedMovementArea = new Rect(
			-carEngine.street.localScale.x * 0.5f + carEngine.street.localScale.x*0.125f,
			carEngine.street.localScale.y * 0.25f,
			0.25f, 0.4f);

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData(){left = false, 
													portraitID = "policeman02", 
													localizedTextID = "sceneScript_e1_l1_c0_ringhiera-04"}
			}, () =>
		{
			waitConvo = false;
		}, 
		false, true, 2.5f);
		while(waitConvo) yield return null;

		/// Short of stopping from charge.
		float originalVanSwiftness = van.movementSwiftness;
		// Doubled for the first approach, then multiplied by 1.5 after the first shots (3× in all)
		// until it is restored below.
		van.movementSwiftness *= 2f;
		van.allowedMovementArea = new Rect(
			-carEngine.street.localScale.x * 0.5f + carEngine.street.localScale.x*0.125f,
			carEngine.street.localScale.y * 0.25f,
			0.25f, 0.4f);

		elapsed = 0f;
		// Waits until the van is within 1 unit of its rect's center and moving slower than 0.5.
		while(((Vector2)van.boundaries.bounds.center - van.allowedMovementArea.center).magnitude > 1f ||
			  van.GetComponent<Rigidbody2D>().velocity.magnitude > 0.5f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}
		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.OpenDoor1, Globals.AnimatorHashes.CarAnimator.Layers.Parts);

		// Nothing waits on this line's callback; the door animation below sets the pace.
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData(){left = true, 
													portraitID = "africana", 
													localizedTextID = "sceneScript_e1_l1_c0_ringhiera-03"}
			}, () =>
		{
			waitConvo = false;
		}, 
		false, true, 2f);

		while(van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Parts).shortNameHash 
			!= Globals.AnimatorHashes.CarAnimator.States.Door1_Opened){
			yield return null;
		}

		// The gunner object is shown only once the door reports Door1_Opened.
		van.transform.Find("ShootingBoss").gameObject.SetActive(true);
		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.Shoot, Globals.AnimatorHashes.CarAnimator.Layers.Driver);
		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
		
		yield return null;
		elapsed = 0f;
		bool shoot = false;		
		// Adds a white flash on each hit taken by PoliceCar1.
		scriptedVehicles["PoliceCar1"].OnBulletHit += (a, hitPoint) =>
		{
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, scriptedVehicles["PoliceCar1"].gameObject, scriptedVehicles["PoliceCar1"].transform.position + new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f), 0f), 0.5f);
		};
		// Fires for 0.75 seconds.
		while(elapsed < 0.75f){

			elapsed += Time.deltaTime;
			// Fractional part of the looping shoot animation's normalized time, e.g. 2.6 gives
			// 0.6; one bullet is fired each time it rises past 0.5 and the flag rearms once it
			// wraps below 0.5, so the fire rate follows the animation.
			float animationPercentage = van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime - (int)van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
			if(!shoot && animationPercentage > 0.5f){
				Vector3 pos = van.transform.position + new Vector3(1.1f, -0.1f, 0f);
				// Bullets start 1.1 units ahead of the van and aim one unit further forward with
				// up to ±0.03 vertical jitter.
				SingletonMonoBehaviour<BulletManager>.instance.Fire(this.gameObject, 
																	pos, 
																	pos + new Vector3(1f, Random.Range(-0.03f, 0.03f),0f), 
																	10f, 
																	BulletManager.BulletType.ChaseBullet);
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM, scriptedVehicles[TagDictionary.PLAYER].transform.position);
				shoot = true;
			}else if(shoot && animationPercentage < 0.5f){
				shoot = false;
			}

			yield return null;
		}
		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);

		#region Killing the first police car
		// Not awaited, so the van moves toward the second car while the first one explodes.
		StartCoroutine(PoliceCarKill(scriptedVehicles["PoliceCar1"], 1f));
		#endregion

		// Applied on top of the earlier doubling.
		van.movementSwiftness *= 1.5f;
		// Moves the van to the lane beside PoliceCar2, below the street's center.
		van.allowedMovementArea = new Rect(
			-carEngine.street.localScale.x * 0.5f + carEngine.street.localScale.x*0.125f,
			- carEngine.street.localScale.y * 0.225f,
			0.5f, 0.4f);

		elapsed = 0f;
		while(((Vector2)van.boundaries.bounds.center - van.allowedMovementArea.center).magnitude > 1f ||
			  van.GetComponent<Rigidbody2D>().velocity.magnitude > 0.5f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}
		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.Shoot, Globals.AnimatorHashes.CarAnimator.Layers.Driver);
		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
		
		yield return null;
		elapsed = 0f;
		shoot = false;
		scriptedVehicles["PoliceCar2"].OnBulletHit += (a, hitPoint) =>
		{
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, scriptedVehicles["PoliceCar2"].gameObject, scriptedVehicles["PoliceCar2"].transform.position + new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f), 0f), 0.5f);
		};
		while(elapsed < 0.75f){

			elapsed += Time.deltaTime;
			float animationPercentage = van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime - (int)van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
			if(!shoot && animationPercentage > 0.5f){
				Vector3 pos = van.transform.position + new Vector3(1.1f, -0.1f, 0f);
				SingletonMonoBehaviour<BulletManager>.instance.Fire(this.gameObject, 
																	pos, 
																	pos + new Vector3(1f, Random.Range(-0.03f, 0.03f),0f), 
																	10f, 
																	BulletManager.BulletType.ChaseBullet);
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM, scriptedVehicles[TagDictionary.PLAYER].transform.position);
				shoot = true;
			}else if(shoot && animationPercentage < 0.5f){
				shoot = false;
			}

			yield return null;
		}

		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);

		#region Killing the second police car
		StartCoroutine(PoliceCarKill(scriptedVehicles["PoliceCar2"], 1f));
		#endregion
		
		// Restores the speed saved before both approaches.
		van.movementSwiftness = originalVanSwiftness;

		elapsed = 0;
		// Waits up to 2 seconds for the driver layer to return to Driver_Idle before closing the
		// door.
		while(van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash != 
			  Globals.AnimatorHashes.CarAnimator.States.Driver_Idle && elapsed < 2f)
		{
			elapsed += Time.deltaTime;
			yield return null;
		}

		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.CloseDoor1, Globals.AnimatorHashes.CarAnimator.Layers.Parts);

		yield return null;
		elapsed = 0;
		// Hides the gunner once the closing animation passes 65% or after 0.8 seconds.
		while(van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Parts).normalizedTime <= 0.65f && elapsed < 0.8f){
			elapsed += Time.deltaTime;
			yield return null;
		}
		van.transform.Find("ShootingBoss").gameObject.SetActive(false);

		yield return new WaitForSeconds(1.5f);
	}
	/// <summary>
	/// Plays three explosions 0.1 s apart, sends the car off the road and passes it to
	/// HandlePoliceCarKill after delay seconds; the offsets step x through -0.25, -0.05 and 0.15
	/// and y through 0.5·sin(2i), about 0, 0.45 and -0.38.
	/// </summary>
	private IEnumerator PoliceCarKill(CarInput car, float delay){
		/// Explode
		for (int i = 0; i < 3; i++)
		{
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, car.gameObject, 
										(Vector3)car.GetCenterPosition() + new Vector3(-0.25f + i * 0.2f, Mathf.Sin(i*2) * 0.5f, -0.5f), 
										0f);
			AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, car.gameObject);
			yield return new WaitForSeconds(0.1f);
		}

		car.allowedMovementArea = new Rect(carEngine.street.localScale.x / 2f, car.allowedMovementArea.y, 1f, car.allowedMovementArea.height);
		// The vertical axis pushes the car away from the street's center, up when it is above it
		// and down otherwise, while x pushes it back.
		car.currentAxis = new Vector2(-1f, car.transform.position.y > carEngine.street.position.y ? 1 : -1);
		yield return new WaitForSeconds(delay);
		car.Kill(false);

		// Started rather than awaited; this coroutine ends right after.
		StartCoroutine(HandlePoliceCarKill(car));
	}

	/// <summary>
	/// Maneuvering to make the player brake.
	/// </summary>
	/// <returns>The fight boss skip intro.</returns>
	private IEnumerator BossFight_BrakeAvoid(){

		// Places the van behind and the player ahead, waits until both settle, then shows the
		// warning, slows time and lets the van surge forward; a collision in that window damages
		// the player and splits the two into separate lanes.
		van.allowedMovementArea = new Rect(
			-carEngine.street.localScale.x * 0.5f + carEngine.street.localScale.x*0.1f,
			0f,
			0.2f, 1f);
		van.GravityToCenter = true;
		van.currentMode = CarInput.ControllerMode.Scripted;
		van.currentAxis = Vector3.zero;

		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(
			carEngine.street.localScale.x*0.15f, 
			0f, 
			0.2f, 0.25f);
		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;

		float elapsed = 0f;
		// Waits up to 4 seconds for the van's center to be within its rect's right edge, the
		// player to be within 0.5 of its rect's left edge and the player to slow below 0.15.
		while((van.boundaries.bounds.center.x > van.allowedMovementArea.max.x ||
			  Mathf.Abs(scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.x - scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea.min.x) > 0.5f ||
			   scriptedVehicles[TagDictionary.PLAYER].GetComponent<Rigidbody2D>().velocity.magnitude > 0.15f) && elapsed < 4f){
			elapsed += Time.deltaTime;
			yield return null;
		}
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(scriptedVehicles[TagDictionary.PLAYER].transform.Find("Passenger").gameObject,
			new Vector2(-0.5f,0f),new Vector2(-0.5f,-0.5f), ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_c0_ringhiera-05"), 2.5f);

		/// Wait a boss command.
		yield return new WaitForSeconds(2.5f);
		
		/// 2nd cutscene.
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, scriptedVehicles[TagDictionary.PLAYER].solidArea.gameObject, scriptedVehicles[TagDictionary.PLAYER].solidArea.transform.position);
		yield return new WaitForSeconds(0.75f);
		
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 2f);
		yield return new WaitForSeconds(0.5f);

		// Cleared before CollisionDamage is subscribed, since that handler sets it on contact with
		// the player.
		entryCollision = false;

		float originalMovementSwiftness = van.movementSwiftness;
		van.movementSwiftness *= 1.5f;
		van.allowedMovementArea = new Rect(
			carEngine.street.localScale.x * 0.5f - carEngine.street.localScale.x * 0.2f,
			0f, 0.2f, 1f);
		// Control returns to the player for the ambush while the van moves to 30% of the street
		// width at 1.5× speed.
		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;
		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(
			carEngine.street.localScale.x*0.25f, 
			0f, 
			0.2f, 1f);

		van.OnVehicleCollision += CollisionDamage;

		// Skid sound for the slow-motion stretch; it is stopped with a fade once time is back to
		// normal.
		EventInstance sound_screech = RuntimeManager.CreateInstance("event:/Vehicles/car_skid");

		if (sound_screech != null)
		{
			sound_screech.setParameterValue("torque", 1f);
			sound_screech.start();
		}
		
		// Time.deltaTime is already scaled, so each step shrinks as time slows and reaching 0.5
		// takes longer than the nominal 0.25 s.
		while(Time.timeScale > 0.5f){
			Time.timeScale -= Time.deltaTime * 2f;
			yield return null;
		}

		elapsed = 0f;
		// Lasts until the van's front reaches the player's front, 3 seconds pass, or
		// CollisionDamage reports a hit.
		while(van.GetFrontBound() < scriptedVehicles[TagDictionary.PLAYER].GetFrontBound()
		 && elapsed < 3f && !entryCollision){
			elapsed += Time.deltaTime;
			yield return null;
		}

		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(
			0f, 0.5f, 0.75f, 1f);

		// Time, the collision handler and van speed are restored before the outcome is checked, so
		// later contact no longer deals damage.
		Time.timeScale = 1f;
		van.OnVehicleCollision -= CollisionDamage;
		van.movementSwiftness = originalMovementSwiftness;

		if (sound_screech != null)
		{
			sound_screech.stop(STOP_MODE.ALLOWFADEOUT);
		}

		// After a hit the two cars go to opposite quarters of the road, each away from the other's
		// current height, and collisions between them are ignored so the van can pass.
		if(entryCollision)
		{
			scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(
			0f, scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.y < van.boundaries.bounds.center.y ? 
																		- carEngine.street.localScale.y * 0.25f:
																		  carEngine.street.localScale.y * 0.25f,
			0.2f, 0.2f);

			van.allowedMovementArea = new Rect(
				carEngine.street.localScale.x * 0.5f - carEngine.street.localScale.x * 0.2f,
				scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.y > van.boundaries.bounds.center.y ? 
																		- carEngine.street.localScale.y * 0.25f :
																		  carEngine.street.localScale.y * 0.25f,
				0.2f, 0.25f);

			Physics2D.IgnoreCollision(scriptedVehicles[TagDictionary.PLAYER].GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), true);
		}

		elapsed = 0f;
		// The van keeps a slow left push until its front reaches the player's center or 3 seconds
		// pass; collisions are then re-enabled.
		while(van.GetFrontBound() < scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.x && elapsed < 3f){
			van.currentAxis = Vector2.left * 0.25f;
			elapsed += Time.deltaTime;
			yield return null;
		}
		Physics2D.IgnoreCollision(scriptedVehicles[TagDictionary.PLAYER].GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), false);
	}

	/// <summary>
	/// Van alignment phase.
	/// </summary>
	/// <returns>The fight boss first phase.</returns>
	private IEnumerator BossFight_FirstPhase(){
		// The van normally exists from the cutscene or CheckpointSetup; it is created here only if
		// it is missing.
		if(van == null){
			ActivateVan();
			if(van != null)
			{
				van.transform.position = new Vector3(carEngine.street.localScale.x*0.65f,
													carEngine.transform.position.y,
													van.transform.position.z);
			}
		}

		// Everything else in the phase runs only when a van is present.
		if(van != null){
			scriptedVehicles[TagDictionary.PLAYER].ShootingModule.enabled = true;

			float elapsedTime = 0f;

			// X positions the van steps through; index 0 is its resting rect and the last, -0.3,
			// is the same x as the player's rect, and reaching it triggers a charge.
			float[] bossThresholds = new float[]{5.2f, 3.75f, 2f, -0.3f};
			van.targetCar = scriptedVehicles[Globals.TagDictionary.PLAYER];
			van.allowedMovementMode = CarInput.MovementAllowMode.RelativeToRoad;
			van.allowedMovementArea = new Rect(bossThresholds[0], 0, 0.25f, 1f);
			van.ignoreCollisionPenalties = true;
			van.currentMode = CarInput.ControllerMode.AIPursuer;

			// The player is driven into the rect at the last threshold for up to 3 seconds before
			// control returns.
			scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(bossThresholds[3], 0, 0.15f, 1f);
			scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
			scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.zero;
			while(scriptedVehicles[TagDictionary.PLAYER].GetFrontBound() > scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea.max.x 
				  && elapsedTime < 3f){
				elapsedTime += Time.deltaTime;
				yield return null;
			}
			scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;

			// ChargeDamage acts only while charging is true, so ordinary contacts during the
			// stepping are ignored.
			van.OnVehicleCollision += ChargeDamage;
			van.transform.Find("ShootingBoss").gameObject.SetActive(false);

			van.OnBulletHit += VanBulletHit;

			// Loop state: the index into bossThresholds, the step direction, timers for advancing,
			// obstacles and bikes, and hitCount against lastHitCount to notice hits not yet
			// answered.
			int currentBossIndex = 0;
			int changingDirection = 0;
			elapsedTime = 0f;
			float bossAdvanceTime = 0f;
			float obstacleSpawnTime = 0f;
			float enemySpawnTime = 0f;
			int hitCount = 0;
			int lastHitCount = 0;
			bool changingThreshold = false;
			bool returning = false;

			// Counts every bullet hit on the van; the stepping logic compares it with
			// lastHitCount.
			van.OnBulletHit += (float remainingHealth, Vector2 hitPoint)=>{
				hitCount ++;
			};

			yield return new WaitForSeconds(1f);

			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(scriptedVehicles[TagDictionary.PLAYER].gameObject, new Vector2(-0f, 0.275f), new Vector2(-0.15f,0f), ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_c0_ringhiera-06"), 3f);

			/// Charge attempts.
			while(elapsedTime < BOSS_FIRST_PHASE_DURATION){
				elapsedTime += Time.deltaTime;
				
				if(van.currentMode == CarInput.ControllerMode.AIPursuer){
					// While a step is under way the advance timer pauses; the step ends once the
					// van's front (advancing) or position (retreating) crosses the threshold minus
					// 45% of the rect width.
					if(!changingThreshold){
						bossAdvanceTime += Time.deltaTime;
					}else if(
						(changingDirection > 0 && 
							van.GetFrontBound() <= bossThresholds[currentBossIndex] - van.allowedMovementArea.width * 0.45f
						)
						||
						(changingDirection < 0 && 
							van.transform.position.x >= bossThresholds[currentBossIndex] - van.allowedMovementArea.width * 0.45f
						)
					)
					{
						changingThreshold = false;
						changingDirection = 0;
					}	
					
					float advanceTimeout = Mathf.Clamp(BOSS_FIRST_ADVANCE_TIMEOUT / GameSettings.GetDifficultyFactor(), BOSS_FIRST_ADVANCE_TIMEOUT * 0.5f, BOSS_FIRST_ADVANCE_TIMEOUT);
					
					// An advance moves one step toward the player; reaching the last index puts
					// van and player in scripted mode, which the next frame handles as a charge,
					// so an unhit van charges after three advances from index 0.
					if(bossAdvanceTime >= advanceTimeout)
					{
						bossAdvanceTime = 0f;
						changingThreshold = true;
						changingDirection = 1;
						currentBossIndex ++;
						if(currentBossIndex >= bossThresholds.Length - 1){
							currentBossIndex = bossThresholds.Length - 1;

							van.currentAxis = Vector2.zero;
							van.currentMode = CarInput.ControllerMode.Scripted;

							scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.zero;
							scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
						}
						van.allowedMovementArea = new Rect(bossThresholds[currentBossIndex], 0, 0.25f, 1f);
					}else if(hitCount > lastHitCount){
						lastHitCount = hitCount;
						bossAdvanceTime = 0f;
						currentBossIndex --;
						changingThreshold = true;
						changingDirection = -1;
						if(currentBossIndex < 0){
							currentBossIndex = 0;
						}
						van.allowedMovementArea = new Rect(bossThresholds[currentBossIndex], 0, 0.25f, 1f);
					}
					
					obstacleSpawnTime += Time.deltaTime;
					if(obstacleSpawnTime >= BOSS_OBSTACLE_TIMEOUT)
					{
						// Obstacle vehicles spawn at minus 65% of the street width, in the
						// player's lane adjusted by the player's vertical input and clamped
						// between 0.2 street heights below and 0.3 above the street's center.
						GameObject tempObstacle = Instantiate(bossVehiclesObststacle[Random.Range(0, bossVehiclesObststacle.Length)].gameObject,
							new Vector3(-carEngine.street.transform.localScale.x*0.65f,
							Mathf.Clamp(scriptedVehicles[Globals.TagDictionary.PLAYER].GetComponent<Collider2D>().bounds.center.y - scriptedVehicles[Globals.TagDictionary.PLAYER].currentAxis.y * 0.05f,
										carEngine.street.transform.position.y - carEngine.street.transform.localScale.y * 0.2f,
										carEngine.street.transform.position.y + carEngine.street.transform.localScale.y * 0.3f)
							,0f), Quaternion.identity);

						tempObstacle.GetComponent<CarInput>().GravityToCenter = false;
						tempObstacle.GetComponent<CarInput>().allowedMovementArea = new Rect(0f, 0f, 2f, 1f);
						tempObstacle.GetComponent<CarInput>().currentMode = CarInput.ControllerMode.Civilian;
						tempObstacle.GetComponent<CarInput>().currentAxis = Vector2.left;
						// Carries the overshoot: at 2.75 s against a 2.7 s timeout the timer
						// restarts at -0.05, so the next spawn comes 2.75 s later.
						obstacleSpawnTime = Mathf.Min(0f, -(obstacleSpawnTime - BOSS_OBSTACLE_TIMEOUT));

						// The obstacle is killed once it passes 55% of the street width if it is
						// still alive.
						StartCoroutine(HandleBossSpawnedVehicle(tempObstacle.GetComponent<CarInput>()));
					}

					enemySpawnTime += Time.deltaTime;
					// Reinforcements need both the timeout and fewer than two enemies; the timer
					// keeps growing meanwhile, so a bike appears as soon as the count drops.
					if(enemySpawnTime >= BOSS_ENEMYBIKE_TIMEOUT && carEngine.EnemiesInScene < 2){
						CarInput tempCar = Instantiate(enemyBikes[Random.Range(0, enemyBikes.Length)]).GetComponent<CarInput>();
						tempCar.transform.SetParent(carEngine.carsLayer.transform);
						tempCar.transform.position = new Vector3(-carEngine.street.transform.localScale.x*0.55f, 0f, 0f);

						enemySpawnTime = 0;
					}
				}else if(!returning){
					
					/// When player is hit, align Y position to player
					float delta = 0f;
					// Charge: first the van lines up with the player at 1.5× speed until delta,
					// the van's height above the player, is at most 0.5, 5 seconds pass or a new
					// hit arrives.
					float elapsed = 0f;
					float originalSwiftness = van.movementSwiftness;
					van.movementSwiftness *= 1.5f;
					
					do{
						delta = van.transform.position.y - scriptedVehicles[TagDictionary.PLAYER].transform.position.y;
						van.currentAxis = Vector2.down*Mathf.Sign(delta);

						elapsed += Time.deltaTime;
						yield return null;
					}while(delta > 0.5f && elapsed < 5f && hitCount <= lastHitCount);

					van.movementSwiftness = originalSwiftness;
					float startingPlayerHealth = scriptedVehicles[TagDictionary.PLAYER].Health.Percentage;
					
					/// And then approach the player from behind.
					delta = van.transform.position.x - scriptedVehicles[TagDictionary.PLAYER].transform.position.x;
					// The player stays scripted for the whole charge while the van runs at twice
					// speed toward -3.75.
					scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
					van.movementSwiftness *= 2f;
					van.allowedMovementArea = new Rect(-3.75f, 0, 0.25f, 1f);
					elapsed = 0f;
					// ChargeDamage reacts only while this is true; it is cleared once the van has
					// returned.
					charging = true;
					// While the van's front bound is greater than the player's center x it steers
					// at the player with a non-negative x part, otherwise it drives straight
					// right; the charge ends when the front reaches minus 40% of the street width
					// or after 5 seconds.
					while(van.GetFrontBound() > -carEngine.street.transform.localScale.x*0.4f && elapsed < 5f){
						elapsed += Time.deltaTime;
						if(van.GetFrontBound() > scriptedVehicles[TagDictionary.PLAYER].GetCenterPosition().x)
						{
							van.currentAxis = (scriptedVehicles[TagDictionary.PLAYER].GetCenterPosition() - van.GetCenterPosition()).normalized;
							van.currentAxis.x = Mathf.Abs(van.currentAxis.x);
						}else{
							van.currentAxis = Vector2.right;
						}
						yield return null;
					}
					van.movementSwiftness = originalSwiftness;
					// The next frame takes the returning branch; the van is also set to retreat
					// toward index 0 and its vertical axis is flipped.
					returning = true;
					currentBossIndex = 0;
					changingDirection = -1;
					changingThreshold = true;
					van.currentAxis.y = - van.currentAxis.y;
					van.allowedMovementArea = new Rect(bossThresholds[0], 0, 0.25f, 1f);
					scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;
					// A player whose health reached zero during the charge is killed here.
					if(scriptedVehicles[TagDictionary.PLAYER].Health.Percentage <= 0){
						scriptedVehicles[TagDictionary.PLAYER].Kill(false);
					}
				}else{
					// Returning: the van is pushed with a left axis until its x reaches the first
					// threshold, then AI control, player control and collisions with the player
					// are restored and the blink set by ChargeDamage is turned off.
					van.allowedMovementArea = new Rect(bossThresholds[0], 0, 0.25f, 1f);
					/// Check if back to the right
					while(van.transform.position.x < bossThresholds[0]){
						van.currentAxis = Vector2.left;
						yield return null;
					}
					van.currentMode = CarInput.ControllerMode.AIPursuer;
					scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.HumanPlayer;
					returning = false;
					charging = false;

					Physics2D.IgnoreCollision(scriptedVehicles[TagDictionary.PLAYER].GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), false);
					scriptedVehicles[TagDictionary.PLAYER].blink = false;

					// Hits taken during the charge are not carried into the stepping logic.
					lastHitCount = hitCount;
				}

				yield return null;
			}

			/// Waiting for all civilians to leave the scene OR 7 seconds passed.
			bool civilianClear = false;
			
			// Waits up to 7 seconds for civilians tagged as enemy cars to move beyond half the
			// street width before the phase ends.
			float civilianElapsed = 0f;
			do{
				civilianClear = true;
				foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
				{
					CarInput inp = enemy.GetComponent<CarInput>();
					if(inp != null && inp.currentMode == CarInput.ControllerMode.Civilian)
					{
						if(inp.GetFrontBound() < carEngine.street.localScale.x * 0.5f)
						{
							civilianClear = false;
							break;
						}
					}
				}
				civilianElapsed += Time.deltaTime;
				yield return null;
			}while(!civilianClear && civilianElapsed < 7f);
			
			// The two named handlers are removed; the second phase subscribes VanBulletHit again.
			van.OnBulletHit -= VanBulletHit;
			van.OnVehicleCollision -= ChargeDamage;
		}

		yield return null;
	}
	
	/// <summary>
	/// Run reverse skipped fight;
	/// </summary>
	/// <returns>The fight boss2 reaction.</returns>
	private IEnumerator BossFight_SecondPhase(){


		// Removes armed pursuers and civilians, splits the cars into opposite lanes, parks the van
		// as a static shooter and runs shooting patterns until its health falls to half, mirrored
		// on a separate boss bar.
		foreach (Transform child in carEngine.carsLayer)
		{
			if(child.GetComponent<CarInput>() != null){
				if(child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.AIPursuer_Armed ||
				   child.GetComponent<CarInput>().currentMode == CarInput.ControllerMode.Civilian)
				{
					child.GetComponent<CarInput>().Kill(true);
				}
			}
		}


		if(van == null){
			ActivateVan();
			if(van != null)
			{
				van.transform.position = new Vector3(carEngine.street.localScale.x*0.65f,
													carEngine.transform.position.y,
													van.transform.position.z);
			}
		}
		
		if(van != null){
			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
			playerAnimator.Play("Up", Globals.AnimatorHashes.CarAnimator.Layers.Driver);
			yield return null;
			scriptedVehicles[TagDictionary.PLAYER].ShootingModule.enabled = false;

			// Same lane split as after the ambush: each car takes the quarter away from the other,
			// and collisions between them are ignored while the van passes.
			scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(
				0f, scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.y < van.boundaries.bounds.center.y ? 
																			- carEngine.street.localScale.y * 0.25f:
																			carEngine.street.localScale.y * 0.25f,
				0.2f,
				0.2f);

			van.allowedMovementArea = new Rect(
				- carEngine.street.localScale.x * 0.5f,
				scriptedVehicles[TagDictionary.PLAYER].boundaries.bounds.center.y > van.boundaries.bounds.center.y ? 
																			- carEngine.street.localScale.y * 0.25f :
																			carEngine.street.localScale.y * 0.25f,
				2f,
				0.25f);

			Physics2D.IgnoreCollision(scriptedVehicles[TagDictionary.PLAYER].GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), true);
			
			/// Van auto bonks player.
			float elapsed = 0f;
			van.currentMode = CarInput.ControllerMode.Scripted;

			// Waits for the van's front to come within 1 unit of its rect's center, up to 10
			// seconds; on timeout the van is placed directly at minus 55% of the street width.
			while(van.GetFrontBound() > van.allowedMovementArea.center.x + 1f && elapsed < 10f){
				elapsed += Time.deltaTime;
				yield return null;
			}
			Physics2D.IgnoreCollision(scriptedVehicles[TagDictionary.PLAYER].GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), false);
			if(elapsed >= 10f){
				van.transform.position = new Vector3(-carEngine.street.localScale.x*0.55f,
													carEngine.transform.position.y,
													van.transform.position.z);
			}
			// From here the van holds a narrow rect at minus 40% of the street width and the
			// player one at plus 40%, with the van matching the player's engine speed.
			van.allowedMovementArea.position = new Vector2(-carEngine.street.transform.localScale.x*0.4f, 0f);
			van.allowedMovementArea.size = new Vector2(0.3f, 1f);
			scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea.position = new Vector2(carEngine.street.transform.localScale.x*0.4f, 0f);
			scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea.size = new Vector2(0.3f, 1f);
			van.currentMode = CarInput.ControllerMode.Static;
			van.engineSpeed = scriptedVehicles[TagDictionary.PLAYER].engineSpeed;
			van.alignWithPlayerForce = 4f;
			van.ignoreCollisionPenalties = true;
			
			// Invulnerable until the door is open and the gunner shown, so shots during the door
			// animation do no damage.
			van.Health.Invulnerable = true;
			van.transform.Find("ShootingBoss").gameObject.SetActive(false);

			yield return new WaitForSeconds(1f);

			van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.OpenDoor1, Globals.AnimatorHashes.CarAnimator.Layers.Parts);
			while(van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Parts).shortNameHash != 
				  Globals.AnimatorHashes.CarAnimator.States.Door1_Opened){
				yield return null;
			}

			van.transform.Find("ShootingBoss").gameObject.SetActive(true);
			van.OnBulletHit += VanBulletHit;
			
			van.Health.Invulnerable = false;
			van.Health.InvulnerabilityWindow = 0.1f;
			// 1/(2N) so that N steps of this size add up to 0.5, the band from full health down to
			// the 0.5 where the loop below stops; with 50 hit points each step is 0.01.
			van.bulletDamage = 1f/((float)BOSS_SECOND_PHASE_HITPOINTS*2);

			scriptedVehicles[TagDictionary.PLAYER].ShootingModule.enabled = true;

			SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(scriptedVehicles[TagDictionary.PLAYER].transform.Find("Passenger").gameObject,
			new Vector2(-0.5f,0f),new Vector2(-0.5f,-0.5f),ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_c0_ringhiera-07"), 2f);

			// The dummy character is inactive with its input off; it only carries a hit-point
			// count for the bar shown below.
			bossdummyHealthCharacter = new GameObject("bossDummyHealth").AddComponent<GameCharacter>();
			bossdummyHealthCharacter.CharacterInput.enabled = false;
			bossdummyHealthCharacter.gameObject.SetActive(false);
			bossdummyHealthCharacter.LoadData(new CharacterData(){hitPoints = BOSS_SECOND_PHASE_HITPOINTS});
			bossBar = SingletonMonoBehaviour<GameUI>.instance.root_BossHealthBars.ShowBar("africana", bossdummyHealthCharacter);

			van.GravityToCenter = false;

			scriptedVehicles[TagDictionary.PLAYER].ShootingModule.circularAimModeBaseDistance = BOSS_CIRCULAR_AIM_BASE_DISTANCE;

			// Only non-keyboard players using stick aiming get the crosshair limits from
			// BlockCrosshair.
			if(scriptedVehicles[TagDictionary.PLAYER].ControlInterface_fire.UsedSuffix != CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD &&
			   scriptedVehicles[TagDictionary.PLAYER].ShootingModule.joypadControlMode == CarInputCrosshairModule.JoypadMode.Stick){
				// xCoord lies 3.25 units in from the negative edge of the street.
				StartCoroutine(BlockCrosshair(- carEngine.street.localScale.x * 0.5f + 3.25f));
			}

			// Each SprayLine call stops early once health reaches 0.5, so the rest of the batch
			// returns at once and the loop exits.
			while(van.Health.Percentage > 0.5f){
				/// Shoot.
				yield return StartCoroutine(BossPattern_SprayLine(0.25f, 1.5f, 1f, 1f, 0.03f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.3f, 1.5f, 1f, 0.9f, 0.05f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(0.25f, 1.5f, 1f, 0.8f, 0.03f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.35f, 1.5f, 1f, 0.75f, 0.05f, 0f));

				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 1f, 0.15f, 0.03f, -1f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 1f, 0.15f, 0.06f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 1f, 0.75f, 0.05f, 1f));
				
				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 0.5f, 0.15f, 0.03f, -1f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 0.5f, 0.15f, 0.03f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 0.5f, 0.55f, 0.05f, 1f));

				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 0.25f, 0.1f, 0.03f, -1.5f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 0.25f, 0.1f, 0.03f, 0.5f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 0.25f, 1f, 0.05f, 1.5f));
				
				/// Shoot 'n' move.
				yield return StartCoroutine(BossPattern_SprayLine(0.35f, 3f, 0.55f, 1f, 0.03f, -0.4f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 3f, 0.55f, 1f, 0.03f, -0.75f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.35f, 3f, 0.55f, 0.55f, 0.05f, 1f));

				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 0.25f, 0.1f, 0.03f, -0.3f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 0.25f, 0.1f, 0.03f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 0.25f, 0.55f, 0.05f, 0.3f));

				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 0.25f, 0.1f, 0.03f, -0.4f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 0.25f, 0.1f, 0.03f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 0.25f, 0.55f, 0.05f, 0.4f));

				yield return StartCoroutine(BossPattern_SprayLine(0.55f, 0.75f, 0.25f, 0.1f, 0.03f, -0.3f));
				yield return StartCoroutine(BossPattern_SprayLine(0f, 0.75f, 0.25f, 0.1f, 0.06f, 0f));
				yield return StartCoroutine(BossPattern_SprayLine(-0.6f, 0.75f, 0.25f, 0.5f, 0.05f, 0.3f));

				yield return null;
			}
			// Invulnerable again until the outro's obstacles; this also ends BlockCrosshair.
			van.Health.Invulnerable = true;
			van.OnBulletHit -= VanBulletHit;
			if(bossBar != null){
				bossBar.gameObject.SetActive(false);
			}
		}
	}
	

	/// <summary>
	/// Runs until the van becomes invulnerable: keeps the aim crosshair's x at or below xCoord and
	/// applies a 0.9 drag factor while it is behind the van's back bound.
	/// </summary>
	private IEnumerator BlockCrosshair(float xCoord)
	{
		CarInputCrosshairModule crosshairModule = scriptedVehicles[TagDictionary.PLAYER].ShootingModule;
		if(crosshairModule != null)
		{
			crosshairModule.ResetCircularDistance(BOSS_CIRCULAR_AIM_BASE_DISTANCE);
		}

		while(crosshairModule != null && !van.Health.Invulnerable)
		{
			if(crosshairModule.aimCrosshair.transform.position.x > xCoord)
			{
				crosshairModule.aimCrosshair.transform.position = new Vector3(xCoord, crosshairModule.aimCrosshair.transform.position.y, crosshairModule.aimCrosshair.transform.position.z);
			}

			if(crosshairModule.aimCrosshair.transform.position.x < van.GetBackBound())
			{
				crosshairModule.circularAimModeDragFactor = 0.9f;
			}else{
				crosshairModule.circularAimModeDragFactor = 0f;
			}
			yield return null;
		}
	}
	/// <summary>
	/// 
	/// </summary>
	/// <returns>The fight boss outro.</returns>
	private IEnumerator BossFight_Outro(){
		
		// The van is spawned at minus 50% of the street width only if no earlier phase created it.
		if(van == null){
			ActivateVan();
			if(van != null)
			{
				van.transform.position = new Vector3(-carEngine.street.localScale.x*0.5f,
													carEngine.transform.position.y,
													van.transform.position.z);
			}
		}

		float elapsed = 0f;

		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.CloseDoor1, Globals.AnimatorHashes.CarAnimator.Layers.Parts);
		yield return null;
		
		van.transform.Find("ShootingBoss").gameObject.SetActive(false);
		van.Health.Invulnerable = true;
		van.alignWithPlayerForce = 0f;

		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
		playerAnimator.Play("Up", Globals.AnimatorHashes.CarAnimator.Layers.Driver);
		yield return null;
		scriptedVehicles[TagDictionary.PLAYER].ShootingModule.enabled = false;
		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.zero;
		
		elapsed = 0f;
		// Waits up to 2 seconds; the condition holds while the player's front is more than 2 units
		// short of its rect's left edge.
		while(scriptedVehicles[TagDictionary.PLAYER].GetFrontBound() < scriptedVehicles[TagDictionary.PLAYER].GetMovementArea().min.x - 2f && elapsed < 2f){
			elapsed += Time.deltaTime;
			yield return null;
		}
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(scriptedVehicles[TagDictionary.PLAYER].transform.Find("Passenger").gameObject, new Vector2(-0.5f,0f),new Vector2(-0.5f,-0.5f), ScriptLocalization.Get(LocCategories.DIALOGUES + "sceneScript_e1_l1_c0_ringhiera-09"), 4f);

		/// Bossfight over!
		van.currentMode = CarInput.ControllerMode.Scripted;
		van.currentAxis = Vector2.zero;
		van.allowedMovementArea = new Rect(-2.85f, 0f, 0.3f, 1f);
		van.GravityToCenter = true;

		elapsed = 0f;
		float explosionTimeout = 0f;
		
		// Runs at least 2 and at most 4 seconds, ending after 2 once the van is within 0.5 of its
		// rect's center; an explosion is spawned every 0.5 seconds.
		while(((van.GetCenterPosition() - (Vector2)van.GetMovementArea().center).magnitude > 0.5f && elapsed < 4f) || elapsed < 2f){			
			if(explosionTimeout >= 0.5f)
			{
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, van.gameObject, 
										(Vector3)van.GetCenterPosition() + new Vector3(Random.Range(0, 2), Random.Range(-0.25f, 0.25f), -0.5f), 
										0f);
				AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, van.gameObject);
				explosionTimeout = 0;
			}
			elapsed += Time.deltaTime;
			explosionTimeout += Time.deltaTime;
			yield return null;
		}

		// The wheel breakdown is skipped if the van has no Wheels_F child.
		GameObject wheel = van.transform.Find("Wheels_F") != null ? van.transform.Find("Wheels_F").gameObject : null;

		if(wheel != null){
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, van.gameObject, wheel.transform.position + new Vector3(0f, -0.2f, -0.5f), 0f);
			AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, van.gameObject);
			wheel.transform.localPosition += Vector3.up * 0.05f;

			// The animator is disabled so the body rotation set in the loop below is not
			// overwritten by animation.
			van.GetComponent<Animator>().enabled = false;

			GameObject sparklesObj = Instantiate(van.sparkleEmitter_bottom.gameObject, wheel.transform.position + new Vector3(-0.05f, -0.05f, -0.5f), van.sparkleEmitter_bottom.transform.rotation);
			sparklesObj.transform.SetParent(van.transform);
			sparklesObj.transform.localScale = Vector3.one;
			ParticleSystem.EmissionModule sparkles = sparklesObj != null && sparklesObj.GetComponent<ParticleSystem>() != null ? sparklesObj.GetComponent<ParticleSystem>().emission : default(ParticleSystem.EmissionModule);

			van.sparkleEmitter_bottom.transform.localPosition = new Vector3(van.sparkleEmitter_bottom.transform.localPosition.x - 0.5f,
																				van.sparkleEmitter_bottom.transform.localPosition.y - 0.15f,
																				van.sparkleEmitter_bottom.transform.localPosition.z);

			// Saved under a name so KillSavedInstance can stop it once the van's health runs out.
			AudioHelper.SaveInstance("vanScrape", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_SCRAPE));
			AudioHelper.GetSavedInstance("vanScrape").start();

			// timerAnim falls by 0.75 per second, so the tilt lasts about 1.33 s; the angle
			// wobbles with |sin| scaled by timerAnim and settles toward -2.5 degrees, 0 at the
			// start and -2.5 at the end.
			float timerAnim = 1f;
			while(timerAnim > 0f)
			{
				van.vehicularSounds.PlayScreech(1f, 1f);

				van.transform.Find("Body").transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Abs(Mathf.Sin((1-timerAnim)*6))*-3f*timerAnim + (1-timerAnim)*-2.5f);
				timerAnim -= Time.deltaTime*0.75f;

				sparkles.enabled = van.transform.Find("Body").transform.localRotation.eulerAngles.z < -0.5f || van.transform.Find("Body").transform.localRotation.eulerAngles.z < 359.5f;

				yield return null;
			}
		}

		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(0f, 1f, 1f, 0.4f);
		scriptedVehicles[TagDictionary.PLAYER].GravityToCenter = true;

		// Shown 4 seconds into the final loop.
		GameObject finalBossObstacles = FindObjectByName("FinalBossObstacles", "FinalBossObstacles");
		

		van.allowedMovementArea = new Rect(-2.5f, -1f, 0.5f, 0.5f);
		van.ignoreCollisionPenalties = true;
		// Each obstacle hit applies 2 health damage; the van's invulnerability is lifted only by
		// an obstacle whose damagesCars is set.
		van.OnObstacleCollision += (StreetObstacle obstacle) => {
			if(obstacle.damagesCars)
			{
				van.Health.Invulnerable = false;
			}
			van.Health.Hit(2f, Time.timeSinceLevelLoad);
		};
		elapsed = 0;
		float fxTimer = 0f;
		// The van is pushed down and away from x = 0 until its health is gone, with white flashes
		// every 0.35 seconds.
		while(van.Health.Percentage > 0f){
			elapsed += Time.deltaTime;
			fxTimer += Time.deltaTime;
			van.currentAxis = new Vector2(van.GetCenterPosition().x < 0f ? -1:1, -1f);
			if(elapsed >= 4 && !finalBossObstacles.activeSelf){
				finalBossObstacles.SetActive(true);
			}

			if(fxTimer >= 0.35f){
				fxTimer = 0f;
				SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, van.gameObject, 
										(Vector3)van.GetCenterPosition() + new Vector3(Random.Range(-1f, 1f), Random.Range(-0.4f, -0.5f), -0.5f), 
										0f);
			}
			yield return null;
		}

		AudioHelper.KillSavedInstance("vanScrape");

		van.Kill(false, true, 10);

		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(-1);

		// Slow motion for the explosions; WaitForSeconds uses scaled time, so 15 blasts 0.1 s
		// apart take about 1.5 / 0.35 ≈ 4.3 real seconds, and the loop below brings time back to
		// 1.
		Time.timeScale = 0.35f;
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 4f);

		/// EXPLODE
		for (int i = 0; i < 15; i++)
		{
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, van.gameObject, 
										(Vector3)van.GetCenterPosition() + new Vector3(-0.75f + i * 0.2f, Mathf.Sin(i*2) * 0.5f, -0.5f), 
										0f);
			AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, van.gameObject);
			yield return new WaitForSeconds(0.1f);
		}

		scriptedVehicles[TagDictionary.PLAYER].allowedMovementArea = new Rect(-carEngine.street.localEulerAngles.x*0.5f,0f,2f,1f);
		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles[TagDictionary.PLAYER].GravityToCenter = false;
		elapsed = 0f;
		
		// With a null callback nothing waits on this line.
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData(){left = true, 
												portraitID = "lucia", 
												localizedTextID = "sceneScript_e1_l1_c0_ringhiera-08"},
		}, 
		null,
		false, true, 2.5f);


		// Keeps going while time is still slowed, even after the player has left or 5 seconds
		// passed, so time is back at 1 before FadeOut starts.
		while(scriptedVehicles[TagDictionary.PLAYER].GetBackBound() > -carEngine.street.localScale.x*0.5f && elapsed < 5f || Time.timeScale < 1f){
			scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.right * 0.8f;
			elapsed += Time.deltaTime;
			Time.timeScale += Time.deltaTime;
			if(Time.timeScale > 1f){
				Time.timeScale = 1f;
			}
			yield return null;
		}
	}
	/// <summary>
	/// Blacks out the screen, stops the player and its engine, plays the closing conversation and
	/// starts level completion.
	/// </summary>
	IEnumerator FadeOut()
	{
		/// Fading.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
		// Waits 2 seconds after starting the overlay before the conversation.
		yield return new WaitForSeconds(2f);
		
		/// Closing convo
		scriptedVehicles[TagDictionary.PLAYER].currentMode = CarInput.ControllerMode.Scripted;
		scriptedVehicles[TagDictionary.PLAYER].currentAxis = Vector2.zero;
		scriptedVehicles[TagDictionary.PLAYER].vehicularSounds.StopEngine();


		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData(){left = true, 
												portraitID = "piero", 
												localizedTextID = "sceneScript_e1_l1_c0_ringhiera-10"},
			new MotionComicRPGConvo.RPGCOnvoData(){left = false, 
												portraitID = "lucia", 
												localizedTextID = "sceneScript_e1_l1_c0_ringhiera-11"},
			new MotionComicRPGConvo.RPGCOnvoData(){left = true, 
												portraitID = "piero", 
												localizedTextID = "sceneScript_e1_l1_c0_ringhiera-12"},
		}, 
		()=>{
			waitConvo = false;
		}, 
		false,  false);
		while(waitConvo) yield return null;

		/// Level complete;
		StartCoroutine(LevelCompletion(1, nextLevelDescriptor));
	}
    #endregion

	#region Boss Behavior
	/// <summary>
	/// Undoes one halving from CollisionDamage after delay seconds; with one doubling per halving
	/// the rate returns to normal even after repeated hits.
	/// </summary>
	private IEnumerator RestoreHealthRechargeSpeed(CarInput car, float delay)
	{
		yield return new WaitForSeconds(delay);
		car.Health.RechargeSpeed *= 2f;
	}

    /// <summary>
    /// Set by CollisionDamage when the van hits the player in the ambush window; read by
    /// BossFight_BrakeAvoid to choose the lane split.
    /// </summary>
    private bool entryCollision = false;

	/// <summary>
	/// Kills a boss-spawned vehicle that drives past 55% of the street width while still alive; a
	/// destroyed or dead car ends the wait without another kill.
	/// </summary>
	private IEnumerator HandleBossSpawnedVehicle(CarInput car)
	{
		while(car != null && car.Health.Percentage > 0 && car.GetFrontBound() < carEngine.street.transform.localScale.x*0.55f){
			yield return null;
		}

		if(car != null && car.Health.Percentage >  0f){
			car.Kill(false);
		}
	}

	private IEnumerator HandlePoliceCarKill(CarInput policeCar)
	{
		// The collider turned off in PoliceIntro is turned back on, but contact with the player
		// object stays ignored.
		policeCar.GetComponent<Collider2D>().enabled = true;
		policeCar.gameObject.layer = 0;
		Physics2D.IgnoreCollision(policeCar.GetComponent<Collider2D>(), playerObject.GetComponent<Collider2D>());

		// Waits for the car to be deactivated, then reactivates it with its CarInput off and
		// slides it right at 2 units per second for 4 seconds (8 units) before destroying it.
		while(policeCar != null && policeCar.gameObject.activeSelf){
			yield return null;
		}

		if(policeCar != null){
			policeCar.enabled = false;
			policeCar.gameObject.SetActive(true);

			float elapsed = 0f;
			while(elapsed < 4f){
				policeCar.transform.Translate(Vector3.right * Time.deltaTime * 2f);
				elapsed += Time.deltaTime;
				yield return null;
			}
			Destroy(policeCar.gameObject);
		}
	}
    /// <summary>
    /// True only during a charge in the first boss phase; gates ChargeDamage.
    /// </summary>
    private bool charging = false;
	
	/// <summary>
	/// Affects only a car in human-player mode: it loses 0.67 health, recharges at half rate for 7
	/// seconds and sets entryCollision.
	/// </summary>
	private void CollisionDamage(CarInput car, Vector2 hitPoint){
		if(car.currentMode == CarInput.ControllerMode.HumanPlayer){
			car.Health.Hit(0.67f, Time.timeSinceLevelLoad);
			car.Health.RechargeSpeed *= 0.5f;
			StartCoroutine(RestoreHealthRechargeSpeed(car, 7f));
			entryCollision = true;
		}
	}
	/// <summary>
	/// While charging, the player takes 0.5 damage and blinks and any other car is killed;
	/// collision with the van is then ignored so one charge hits a car once, and for the player it
	/// is re-enabled when the van finishes returning.
	/// </summary>
	private void ChargeDamage(CarInput car, Vector2 hitPoint){
		if(charging){
			if(car.tag == Globals.TagDictionary.PLAYER){
				car.Health.Hit(0.5f, Time.timeSinceLevelLoad);
				car.blink = true;
			}else{
				car.Kill(false, true);
			}
			Physics2D.IgnoreCollision(car.GetComponent<Collider2D>(), van.GetComponent<Collider2D>(), true);
			SpriteFX.SpawnEffectWithSound(SpriteFX.FXType.HitEffect_MediumExplosion, 
										car.gameObject, 
										car.boundaries.bounds.center + new Vector3(0.5f, 0.1f, -0.05f), 
										0f,
										AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, car.gameObject, car.GetComponent<CarInput>().boundaries.bounds.center + new Vector3(-0f, 0.1f, -0.05f), 0f);
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, car.gameObject, car.GetComponent<CarInput>().boundaries.bounds.center + new Vector3(1f, 0.1f, -0.05f), 0f);
		}
	}
	
	/// <summary>
	/// Shows hit effects, with an extra explosion once the van's health is at or below 0.75, and
	/// maps the remaining health onto the boss bar.
	/// </summary>
	private void VanBulletHit(float remainingHealth, Vector2 hitPoint){
		if(remainingHealth <= 0.75f){
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MediumExplosion, van.gameObject, 
										(Vector3)van.GetCenterPosition() + new Vector3(Random.Range(0, 2), Random.Range(-0.25f, 0.25f), -0.5f), 
										0f);
			AudioHelper.PlaySoundAttached(AudioHelper.AUDIO_FX_NAME_WEAPON_EXPLOSION, van.gameObject);
		}
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WhiteFlash, van.gameObject, hitPoint, 0.5f);

		// Both objects exist only in the second phase; before that the handler only shows effects.
		// Example: with 50 hit points and 0.75 remaining, (0.75 − 0.5) / 0.5 × 50 = 25 hit points
		// on the bar.
		if(bossdummyHealthCharacter != null && bossBar != null){
			/// Hitpoints = ((1f - bulletDamage) / 0.5f) to be normalized * dummy character hitppoints.
			bossdummyHealthCharacter.Health.HitPoints = Mathf.CeilToInt((remainingHealth - 0.5f) / 0.5f * BOSS_SECOND_PHASE_HITPOINTS);
			/// Forcing update.
			bossBar.UpdateHit(0, remainingHealth);
		}
	}

    /// <summary>
    /// Checkpoint path: stops the sirens, hides every non-player car, destroys obstacle spawners in
    /// the cars layer and spawns the van at the origin for BossFight_BrakeAvoid.
    /// </summary>
    void CheckpointSetup()
    {
		scriptedVehicles["PoliceCar1"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Stop();
		scriptedVehicles["PoliceCar2"].transform.Find("Siren").GetComponent<StudioEventEmitter>().Stop();

		foreach (Transform child in carEngine.carsLayer)
		{
			if(child.GetComponent<CarInput>() != null && child.GetComponent<CarInput>().currentMode != CarInput.ControllerMode.HumanPlayer){
				child.gameObject.SetActive(false);
			}
			if(child.GetComponent<StreetObstacleSpawner>() != null){
				Destroy(child.gameObject);
			}
		}

		ActivateVan();
		van.transform.position = new Vector3(0f,
											0f,
											0f);
    }

	/// <summary>
	/// Leaving the map drops the checkpoint, so the next visit starts from the intro.
	/// </summary>
	protected override void OnMapLeave()
	{
		base.OnMapLeave();
		bossCheckpoint = false;
	}

	/// <summary>
	/// Every van spawned here starts invulnerable with its gunner hidden; each phase lifts
	/// invulnerability only when the van should take damage.
	/// </summary>
	private void ActivateVan(){
		van = Instantiate(bossVan).GetComponent<CarInput>();
		van.Health.Invulnerable = true;
		van.transform.Find("ShootingBoss").gameObject.SetActive(false);
	}

    /// <summary>
    /// Moves the van to a lane, bleeds off upward speed, waits shootDelay, fires one bullet per
    /// animation cycle for shootDuration while drifting by shift, then rests for cooldown; each
    /// wait ends early once health is 0.5 or less.
    /// </summary>
    private IEnumerator BossPattern_SprayLine(float streetOffset, float shootDuration, float shootDelay, float cooldown, float spread, float shift)
    {
		van.currentMode = CarInput.ControllerMode.Scripted;
		float originalAlignForce = van.alignWithPlayerForce;
		van.alignWithPlayerForce = 0f;
		// streetOffset is in half street heights: with a street 4 units tall, 0.25 puts the lane
		// 0.5 above its center and -0.6 puts it 1.2 below.
		float yValue = carEngine.street.transform.position.y + streetOffset*carEngine.street.transform.localScale.y*0.5f;
		
		/// Go up one threshold.
		float elapsed = 0f;
		while(van.Health.Percentage > 0.5f && 
			Mathf.Abs(van.GetComponent<Collider2D>().bounds.center.y - yValue) > 0.05f
			&& elapsed < 4f)
		{
			// Moves at a quarter of full input toward the lane, for up to 4 seconds, stopping
			// within 0.05 of it.
			van.currentAxis = Vector2.down*Mathf.Sign(van.GetComponent<Collider2D>().bounds.center.y - yValue)*0.25f;
			elapsed += Time.deltaTime;
			yield return null;
		}

		van.currentAxis = Vector2.zero;

		// Upward speed above 0.5 is reduced by the frame time each frame before the velocity is
		// zeroed.
		while(van.Health.Percentage > 0.5f && van.GetComponent<Rigidbody2D>().velocity.y > 0.5f){
			van.GetComponent<Rigidbody2D>().velocity = new Vector2(van.GetComponent<Rigidbody2D>().velocity.x, van.GetComponent<Rigidbody2D>().velocity.y - Time.deltaTime);
			yield return null;
		}
		van.GetComponent<Rigidbody2D>().velocity = Vector2.zero;

		// Both triggers are reset so one left over from the previous pattern cannot fire early.
		van.GetComponent<Animator>().ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
		van.GetComponent<Animator>().ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
		van.GetComponent<Animator>().Play(Globals.AnimatorHashes.CarAnimator.States.Shoot, Globals.AnimatorHashes.CarAnimator.Layers.Driver);

		/// Wait cooldown.
		elapsed = 0f;
		while(van.Health.Percentage > 0.5f && elapsed < shootDelay){
			elapsed += Time.deltaTime;
			yield return null;
		}

		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
		/// Spray line until threshold.
		elapsed = 0f;
		float startY = van.GetCenterPosition().y;
		bool shoot = false;
		while(van.Health.Percentage > 0.5f && elapsed < shootDuration){
			float animationPercentage = van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime - (int)van.GetComponent<Animator>().GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
			if(!shoot && animationPercentage > 0.5f){
				Vector3 pos = van.transform.position + new Vector3(1.1f, -0.1f, 0f);
				SingletonMonoBehaviour<BulletManager>.instance.Fire(this.gameObject, 
																	pos, 
																	pos + new Vector3(1f, Random.Range(-spread, spread),0f), 
																	10f, 
																	BulletManager.BulletType.ChaseBullet);
				AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_INGRAM, pos);
				shoot = true;
			}else if(shoot && animationPercentage < 0.5f){
				shoot = false;
			}
			elapsed += Time.deltaTime;

			van.currentAxis = Vector2.zero;
			// A positive shift drifts the van up to startY + shift and a negative one down to it,
			// pushing only while vertical speed is under 1; zero keeps it still.
			if(shift > 0f){
				if(van.GetCenterPosition().y < startY + shift){
					if(van.GetComponent<Rigidbody2D>().velocity.y < 1f){
						van.currentAxis = Vector2.up;
					}
				}
			}else if(shift < 0f){
				if(van.GetCenterPosition().y > startY + shift){
					if(van.GetComponent<Rigidbody2D>().velocity.y > -1f){
						van.currentAxis = Vector2.down;
					}
				}
			}
			yield return null;
		}
		van.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
		// Returns the van to static mode with the align force saved at the start, the state the
		// second phase set before the patterns.
		van.currentMode = CarInput.ControllerMode.Static;
		van.alignWithPlayerForce = originalAlignForce;
		van.GravityToCenter = false;

		/// Wait cooldown.
		if(van.Health.Percentage > 0.5f){
			yield return new WaitForSeconds(cooldown);
		}
    }

    /// <summary>
    /// Waits startDelay, then spawns bossObststacle every summonInterval for duration seconds,
    /// alternating above and below the lane at streetOffset by delta street heights.
    /// </summary>
    private IEnumerator BossPattern_SummonCrate(float streetOffset, float delta, float duration, float startDelay, float summonInterval)
    {
		float elapsed = 0f;
		while(elapsed < startDelay) {elapsed += Time.deltaTime; yield return null;}

		elapsed = 0;
		float summonTimeout = summonInterval;
		int summonCount = 0;
		while(van.Health.Percentage > 0.5f && elapsed < duration){
			summonTimeout -= Time.deltaTime;
			if(summonTimeout <= 0f){
				Instantiate(bossObststacle.gameObject, new Vector3(-carEngine.street.transform.localScale.x*0.65f,
															carEngine.street.transform.position.y + 
															carEngine.street.transform.localScale.y*streetOffset + 
															carEngine.street.transform.localScale.y*delta*(summonCount%2==0 ? 1 : -1)
															,0f), Quaternion.identity);

				// Adds the negative remainder so spawns keep their rhythm: a 0.5 interval with
				// -0.02 left gives 0.48.
				summonTimeout = summonInterval + summonTimeout;
				summonCount ++;
			}
			elapsed += Time.deltaTime;

			yield return null;
		}
    }

    #endregion

	#region UI Fields
    public readonly string CONTROLLERNAME_LOOK_X = "LookX";
	public readonly string CONTROLLERNAME_LOOK_Y = "LookY";
	#endregion
	#endregion
}
