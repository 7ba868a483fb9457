/*
 * Drives a walking intro in four sequential phases: waiting until the player reaches x of 4 or
 * less, bringing a vehicle to a stop at CAR_TARGET with one line of dialogue, a conversation once
 * the player enters a small area, and the vehicle driving off. During the conversation phase the
 * player is then walked down, lowered and deactivated. The vehicle passes between phases through
 * the "arrivalVehicle" entry of scriptedObjects. Finally the screen goes black, the "cityNoise"
 * sound is killed and the chase scene is loaded by name.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;

public class SceneScript_e1_l3_intro1_darsena : SceneScript
{
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	public MotionComic.MotionComicData outroMotionComic;

	// ============================================
	public const float CAR_TARGET = -0.5f;
	/// <summary>
	/// Distance before CAR_TARGET over which CarArrival ramps braking from none to full.
	/// </summary>
	float CAR_BRAKE_DISTANCE = 2.2f;
	// ============================================

	IEnumerator Start ()
	{
		yield return Initialize(Globals.SceneType.FootScene);
		
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 4));
		
		yield return CarActivation();
		yield return CarArrival();
		yield return CarApproach();
		yield return CarDepart();
		
		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1);
		
		yield return new WaitForSeconds(1);
		
		AudioHelper.KillSavedInstance("cityNoise");
		SceneManager.LoadScene("ChaseScene_3_DarsenaIntro");
	}
	
	protected override IEnumerator InitialSetup ()
	{
		ForcePlayerGunLock();
		
		playerCharacter.CharacterInput.ForceWalk = true;
		
		foreach(Transform child in mapEngine.objectsRoot.transform)
		{
			if(child.GetComponent<MapObject>() != null)
			{
				if(child.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None)
				{
		
					if(child.GetComponent<MapObject>().ricochetArea != null)
						child.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(false);
					
					child.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
				}
			}
		}
		
		yield return null;
	}
	
	IEnumerator CarActivation ()
	{
		// From piero entering effect fx area x= 4
		
		while(playerCharacter.transform.position.x > 4)
			yield return null;
	}
	
	IEnumerator CarArrival ()
	{
		VehicleInput car = null;
		
		// Reuses an existing "arrivalVehicle" entry; otherwise it spawns one under that name and
		// gets it through the callback.
		if(!scriptedObjects.ContainsKey("arrivalVehicle"))
		{
			SpawnVehicle("vehicleSpawner", "arrivalVehicle", (VehicleInput v)=>
				{
					car = v;
					car.currentMode = VehicleInput.ControllerMode.StraightMove;
					car.speed = 8;
				});
		}
		else
		{
			car = scriptedObjects["arrivalVehicle"].GetComponent<VehicleInput>();
			car.currentMode = VehicleInput.ControllerMode.StraightMove;
			car.speed = 8;
		}
		
		// The spawn callback sets car, so this waits for it; an existing "arrivalVehicle" is taken
		// directly above.
		while(car == null)
			yield return null;
		
		float elapsed = 0;
		// The 10-second limit ends the approach even if the car never reaches CAR_TARGET; the snap
		// below then puts it there.
		while(car.transform.position.x > CAR_TARGET && elapsed < 10)
		{
			// Braking grows linearly over the last CAR_BRAKE_DISTANCE. At x = 0.6, (0.6 + 0.5) /
			// 2.2 = 0.5 gives an axis of -0.5. Beyond x = 1.7 progress is 0 and the axis is left
			// alone, and near the target the axis keeps a magnitude of at least 0.05.
			float brakeProgress = Mathf.Max(1-(car.transform.position.x - CAR_TARGET)/CAR_BRAKE_DISTANCE, 0);
			if(brakeProgress > 0)
				car.currentAxis.x = Mathf.Min(-0.05f, -(1-brakeProgress));
			
			elapsed += Time.deltaTime;
			yield return null;
		}
		
		car.currentMode = VehicleInput.ControllerMode.Idle;
		car.currentAxis = Vector2.zero;
		car.transform.position = new Vector3(CAR_TARGET, car.transform.position.y, car.transform.position.z);
		
		yield return new WaitForSeconds(0.75f);
		
		car.GetComponent<Animator>().enabled = false;
		
		float rpmValue = car.GetSoundEmitter().Params[0].Value;
		// Winds the rpm down by 0.25 per second from the emitter's first parameter, so a start of
		// 1.0 takes about three seconds; the last value written stays just above 0.25.
		while(rpmValue > 0.25f)
		{
			car.GetSoundEmitter().SetParameter("rpm", rpmValue);
			rpmValue -= Time.deltaTime * 0.25f;
			yield return null;
		}
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l3_intro1_darsena-00" }},
			() => waitConvo = false , rewardFood: false, rewardBaguette: false);
		
		while (waitConvo)
			yield return null;
		
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		
		yield return new WaitForSeconds(0.5f);
	}

	IEnumerator CarApproach ()
	{
		Rect activationArea = new Rect();
		activationArea.size = new Vector2(0.55f,1);
		// The area spans x -0.775 to -0.225 and y -1.7 to -0.7, and it is also assigned to
		// debugArea.
		activationArea.center = new Vector2(-1 + 0.5f, -1.2f);
		debugArea = activationArea;
		
		while(!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
		{
			yield return null;
		}
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 270, false);

		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_intro1_darsena-01" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l3_intro1_darsena-02" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_intro1_darsena-03" },
			new MotionComicRPGConvo.RPGCOnvoData{ left = false, portraitID = "torinese", localizedTextID = "sceneScript_e1_l3_intro1_darsena-04" }},
			() => wait = false, rewardFood: false, rewardBaguette: false);
		
		while(wait)
			yield return null;
			
		yield return new WaitForSeconds(0.5f);
		
		playerCharacter.CharacterInput.EnableFootCollision(false);
		wait = true;
		// With foot collision off, the player is walked to 0.2 below the area's bottom edge, that
		// is (-0.5, -1.9).
		GoTo(playerCharacter, new Vector2((activationArea.center.x), (activationArea.min.y - 0.2f)), true, 2, ()=>wait=false);
		
		while(wait)
			yield return null;
		
		playerCharacter.CharacterInput.currentAxis = Vector2.zero;
		playerCharacter.CharacterInput.renderer_Legs.enabled = false;
		
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.Deg2Rad * 180, false);
		
		yield return new WaitForSeconds(0.5f);
		
		float startY = playerCharacter.transform.position.y;
		playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = -1;
		// Moves the player down at 0.75 units per second until 0.45 below the start, which takes
		// about 0.6 seconds, then deactivates them.
		while( playerCharacter.transform.position.y > startY - 0.45f )
		{
			playerCharacter.transform.Translate( Vector3.down * Time.deltaTime * 0.75f );
			yield return null;
		}
		
		playerCharacter.gameObject.SetActive(false);
	}

	IEnumerator CarDepart ()
	{
		// Reads the same "arrivalVehicle" entry that CarArrival used, so CarArrival must run
		// first.
		VehicleInput car = scriptedObjects["arrivalVehicle"].GetComponent<VehicleInput>();
		car.currentMode = VehicleInput.ControllerMode.Idle;
		
		car.GetComponent<Animator>().enabled = true;
		
		float rpmValue = 0.25f;
		
		float elapsed = 0;
		float carSpeed = 0;
		
		car.currentAxis.x = 0;
		while(car != null && car.gameObject.activeSelf && car.transform.position.x > mapEngine.backgroundBounds.bounds.min.x && elapsed < 8)
		{
			// Throttle grows by 0.25 per second and is clamped at -1, reached after four seconds.
			// The loop stops when the car is gone or inactive, passes the background's left bound,
			// or after 8 seconds.
			car.currentAxis.x = Mathf.Max(-1, -carSpeed);
			
			elapsed += Time.deltaTime;
			carSpeed += Time.deltaTime * 0.25f;
			
			// While the rpm ramps from 0.25 to 0.55, each pass yields twice, yet elapsed, carSpeed
			// and rpm advance by only one frame's delta, so this phase runs at about half speed in
			// real time.
			if (rpmValue < 0.55f)
			{
				car.GetSoundEmitter().SetParameter("rpm", rpmValue);
				rpmValue += Time.deltaTime * 0.5f;
				yield return null;
			}

			yield return null;
		}
	}
}
