/*
 * Scripts an on-foot intro cutscene: the player walks in, is steered to a parked car and swapped
 * for a lock-picking prop, then an NPC arrives, shoots the car's window, and the next level loads.
 * Start runs the main steps in order by yielding on each coroutine, while the skip listener,
 * police car and walking lady run as separate coroutines beside them. WaitCarApproach must finish
 * before NPCEntry because it creates pickLockAnimator, which NPCEntry freezes and hides. Every
 * step looks up the car through scriptedObjects["stealCar"], which InitialSetup registers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using I2.Loc;

public class SceneScript_e1_l7_intro1_duomo : SceneScript
{
	/// <summary>
	/// Handed to ListenForLevelSkip, while nextLevelDescriptor_flow is the level loaded once the
	/// cutscene ends normally.
	/// </summary>
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor_skip;
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor_flow;
	/// <summary>
	/// Instantiated in WaitCarApproach; its Animator component is used straight away, so the prefab
	/// needs one on its root.
	/// </summary>
	public GameObject prop_char01PickLock;
	/// <summary>
	/// Swapped onto the car's SpriteRenderer in NPCEntry at the moment of the pistol shot.
	/// </summary>
	public Sprite car17_brokenWindow;

	/// <summary>
	/// Set in WaitCarApproach and read in NPCEntry, so NPCEntry must not run first.
	/// </summary>
	private Animator pickLockAnimator;

	private IEnumerator Start()
	{
		yield return Initialize(Globals.SceneType.FootScene);

		// Started without yielding, so the skip listener runs alongside every step below.
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor_skip, 8));

		yield return IntroConvo();

		// Not awaited: the police car spawns one second later while the player is still
		// approaching the car.
		StartCoroutine(PoliceCarEntry());

		yield return WaitCarApproach();
		yield return NPCEntry();

		SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor_flow, true, true);
	}

	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();		
		playerCharacter.CharacterInput.ForceWalk = true;

		// Registers "stealCar" in scriptedObjects; every later lookup by that key depends on this
		// call.
		FindObjectsByName(new string[] { "stealCar" });

		StartCoroutine(WalkingLady());

		yield return null;
	}

	IEnumerator IntroConvo()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode();

		// Walks the player right at half axis strength until they are 6 units past the left edge
		// of the background bounds.
		playerCharacter.CharacterInput.currentAxis = Vector2.right * 0.5f;

		while (playerCharacter.CharacterInput.transform.position.x < mapEngine.backgroundBounds.bounds.min.x + 6f)
			yield return null;

		playerCharacter.CharacterInput.currentAxis = Vector2.zero;

		yield return new WaitForSeconds(0.25f);

		// The callback clears the flag when the conversation closes, and the loop below polls it
		// once per frame; the same pattern recurs throughout.
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-00", portraitID = "piero", left = true }
		}, () => wait = false);

		while (wait)
			yield return null;
		
		yield return new WaitForSeconds(0.25f);

		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}

	IEnumerator WaitCarApproach()
	{
		// Trigger zone 1.6 by 3 units, centred 1.6 left of and 0.4 above the car; with the car at
		// (10, 0) the centre is (8.4, 0.4) and min is (7.6, -1.1).
		Rect activationArea = new Rect() { size = new Vector2(1.6f, 3f), center = scriptedObjects["stealCar"].transform.position + new Vector3(-1.6f, 0.4f, 0f) };
        
		// In that example the line plays once the player's x reaches 4.6, three units before the
		// zone.
		while (playerCharacter.transform.position.x < activationArea.min.x - 3f)
			yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetAimTarget(scriptedObjects["stealCar"].transform.position);
		
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-10", portraitID = "piero", left = true }
		}, () => wait = false);

		while (wait)
			yield return null;
		
		// Control goes back to the player, who must walk into the zone themselves before the
		// scripted moves resume.
		playerCharacter.CharacterInput.RestoreFromScriptedMode();

		while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition)) 
            yield return null;

		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.EnableFootCollision(false);

		wait = true;
		Vector2 target = activationArea.center;
		// When the player is already within 0.1 of the centre's x, x is kept as is so the move is
		// purely vertical.
		if (Mathf.Abs(target.x - playerCharacter.transform.position.x) < 0.1f)
			target.x = playerCharacter.transform.position.x;

		GoTo(playerCharacter, target, true, 3f, () => wait = false);

		while (wait)
			yield return null;
        
		wait = true;
		// Second move goes down to the zone's bottom edge at the centre's x, this time with a 0.2
		// tolerance.
		target = new Vector2(activationArea.center.x, activationArea.min.y);
		if (Mathf.Abs(target.x - playerCharacter.transform.position.x) < 0.2f)
			target.x = playerCharacter.transform.position.x;

		GoTo(playerCharacter, target, true, 3f, () => wait = false);

		while (wait)
			yield return null;

		wait = true;
		// Third move runs along the bottom edge to the car's x.
		GoTo(playerCharacter, new Vector2(scriptedObjects["stealCar"].transform.position.x, activationArea.min.y), true, 3f, () => wait = false);

		while (wait)
			yield return null;

		yield return new WaitForSeconds(0.4f);
		
		// Turns to angles PI, 0, then PI/2 with pauses of 0.4, 0.6 and 0.7 seconds.
		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
		
		yield return new WaitForSeconds(0.6f);
		
		playerCharacter.CharacterInput.SetLookingDirection(0f, false);
		
		yield return new WaitForSeconds(0.7f);

		playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2f, false);

		// The prop appears 0.5 left of and 0.5 above the player under objectsRoot, and the player
		// is hidden so only the prop shows.
		pickLockAnimator = Instantiate(prop_char01PickLock, playerObject.transform.position + new Vector3(-0.5f, 0.5f, 0f), Quaternion.identity, mapEngine.objectsRoot.transform).GetComponent<Animator>();
		playerCharacter.gameObject.SetActive(false);

		pickLockAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

		EnableCameraCursorTarget(false, false);
		// Reads the size before and after switching to X2, then animates from the old size to the
		// new one; at 5 per second progress reaches 1 in about 0.2 seconds.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;
		
		float progress = 0f;

		mapEngine.SetTarget(scriptedObjects["stealCar"].transform.position);
		while (progress < 1f)
		{
			mapEngine.SetTarget(scriptedObjects["stealCar"].transform.position);
			progress += Time.deltaTime * 5f;
			// Mathf.Lerp clamps progress above 1, and the X2 call after the loop sets the final
			// size exactly.
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
			
			yield return null;
		}

		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

		float elapsed = 0f;
		int quoteIndex = 0;

		// The threshold is 0 for index 0, so the first quote shows at once; for index 1 it is 3.75
		// seconds, counted only after the 3-second wait. Keys resolve to "-01" and "-02".
		while (quoteIndex < 2)
		{
			elapsed += Time.deltaTime;

			if (elapsed >= 3 * quoteIndex * 1.25f)
			{
				elapsed = 0f;

				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(pickLockAnimator.gameObject, new Vector2(0.5f, 0.1f), new Vector2(0.5f, 0f),
				ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l7_intro1_duomo-0" + (quoteIndex + 1)), 3.5f);

				yield return new WaitForSeconds(3f);

				quoteIndex++;
			}

			yield return null;
		}
	}

	IEnumerator NPCEntry()
	{
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-03", portraitID = "boss04L", left = false }
		}, () => wait = false);
		
		while (wait)
			yield return null;
		
		// Freezes the prop's animation, then after 0.2 seconds hides it and shows the player
		// again.
		pickLockAnimator.speed = 0f;
		
		yield return new WaitForSeconds(0.2f);
		
		pickLockAnimator.gameObject.SetActive(false);
		playerCharacter.gameObject.SetActive(true);
		
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		playerCharacter.CharacterInput.SetLookingDirection(0f, false);

		// The NPC is spawned with its gun drawn, foot collision off and damage enabled.
		var npc = SpawnSingleCharacter("npcSpawner", "npc", Globals.TagDictionary.UNTAGGED);
		npc.CharacterInput.SwitchToScriptedMode();
		npc.CharacterInput.DrawGun(null, true);
		npc.CharacterInput.EnableFootCollision(false);
		npc.Health.Invulnerable = false;

		wait = true;
		// The NPC walks to a point 1 right of and 0.5 below the player's foot position.
		GoTo(npc, playerCharacter.CharacterInput.FootPosition + new Vector3(1f, -0.5f, 0f), true, 4f, () => wait = false);
		
		while (wait)
			yield return null;

		MoveCamera(scriptedObjects["stealCar"].transform.position + Vector3.down, 1.6f);
		
		wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-04", portraitID = "piero", left = true },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-05", portraitID = "boss04L", left = false },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-06", portraitID = "piero", left = true },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-11", portraitID = "boss04L", left = false },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-12", portraitID = "boss04L", left = false },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-13", portraitID = "piero", left = true },
		}, () => wait = false);

		while (wait)
			yield return null;
		
		yield return new WaitForSeconds(0.5f);
		
		npc.CharacterInput.SetLookingDirection(Mathf.PI * 0.75f, false);

		wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-07", portraitID = "boss04L", left = false }
		}, () => wait = false);
		
		while (wait)
			yield return null;
		
		yield return new WaitForSeconds(0.1f);

		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy, playerObject, playerObject.transform.position);
		
		yield return new WaitForSeconds(0.2f);

		// Not awaited: the player steps 0.5 left while the script waits half a second before the
		// shot.
		GoTo(playerCharacter, playerCharacter.CharacterInput.FootPosition + Vector3.left * 0.5f, true, 2f);

		yield return new WaitForSeconds(0.5f);

		// The shot aims just right of and below the car; three glass effects spawn at offsets
		// scaled by 0.25, so (-1, -0.25) becomes (-0.25, -0.0625).
		Vector2 targetPoint = scriptedObjects["stealCar"].transform.position + new Vector3(0.2f, -0.6f, 0f);
		ShootToPoint(npc.CharacterInput, null, targetPoint, BulletManager.BulletType.Pistol, true);
		
		scriptedObjects["stealCar"].GetComponent<SpriteRenderer>().sprite = car17_brokenWindow;
		
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, gameObject, targetPoint + new Vector2(-1f, -0.25f) * 0.25f, 1f);
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, gameObject, targetPoint + new Vector2(-0.5f, -0.2f) * 0.25f, 1f);
		SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, gameObject, targetPoint + new Vector2(-0.1f, -0.18f) * 0.25f, 1f);

		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, targetPoint);

		playerCharacter.CharacterInput.SetLookingDirection(0f, false);

		wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-09", portraitID = "piero", left = true },
			new MotionComicRPGConvo.RPGCOnvoData() { localizedTextID = "sceneScript_e1_l7_intro1_duomo-08", portraitID = "boss04L", left = false }
		}, () => wait = false);
		
		while (wait)
			yield return null;

		// The black overlay is requested before the NPC's walk and again after it.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
		
		wait = true;
		npc.CharacterInput.SetLookingDirection(Mathf.PI, false);
		// The NPC walks to 1 left of the car, keeping its own foot y.
		GoTo(npc, new Vector2(scriptedObjects["stealCar"].transform.position.x - 1f, npc.CharacterInput.FootPosition.y), true, 1f, () => wait = false);

		while (wait)
			yield return null;
		
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
	}

	IEnumerator PoliceCarEntry()
	{
		yield return new WaitForSeconds(1f);

		SpawnVehicle("policeCarSpawner", "policeCar", (VehicleInput v) =>
		{
			// The police car drives at 3.5 with its "Siren" child hidden and its Animator
			// disabled.
			v.speed = 3.5f;
			v.transform.Find("Siren").gameObject.SetActive(false);
			v.GetComponent<Animator>().enabled = false;
		});
	}

	IEnumerator WalkingLady()
	{
		// Looks the lady up only if she is not yet registered; if she still isn't found, the walk
		// is skipped.
		if (!scriptedObjects.ContainsKey("walkingLady"))
			FindObjectByName("walkingLady", "walkingLady");
		
		if (scriptedObjects.ContainsKey("walkingLady"))
		{
			// Moves her left 1 unit per second until she is 2 units past the left bound, then
			// deactivates her.
			while(scriptedObjects["walkingLady"].transform.position.x > mapEngine.backgroundBounds.bounds.min.x - 2f)
			{
				scriptedObjects["walkingLady"].transform.Translate(Vector2.left * Time.deltaTime);
				yield return null;
			}

			scriptedObjects["walkingLady"].gameObject.SetActive(false);
		}
	}
}
