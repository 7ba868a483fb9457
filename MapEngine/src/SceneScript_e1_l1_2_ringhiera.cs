/*
 * Runs a scripted foot scene as one fixed chain of coroutines. First comes a timed wave of enemies
 * from four spawners. Next the player's gun is kept from working while Lucia arrives and shoots
 * every enemy left in the room, then Lucia gets a zoomed, time-frozen intro and a dialogue, and
 * finally she walks off through the door. InitialSetup registers the named objects, closes the
 * exit and records the current music. Most positions are measured from greenDoor's x. Debriefing
 * locks gun draw and forces walking, and OnMapLeave undoes both.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic; 
using System.Linq;

using System;
using System.Xml.Serialization;
using I2.Loc;

public class SceneScript_e1_l1_2_ringhiera : SceneScript {

	/// <summary>
	/// Read in InitialSetup so LuciaIntro can resume the same track with PlayMusic after the intro.
	/// </summary>
	public string            originalLevelMusic;
	public int               originalLevelMusic_part;

	/// <summary>
	/// Each scene step is yielded, so they run strictly one after another; the exit opens only once
	/// the whole chain has finished.
	/// </summary>
	private IEnumerator Start() 
	{
		yield return Initialize(Globals.SceneType.FootScene);

		// Not yielded, so the duck tutorial runs alongside the fight instead of delaying it.
		StartCoroutine( SingletonMonoBehaviour<Tutorial>.instance.DuckTutorial(playerCharacter, new Vector2(-13.4f, -2.1f), 2f) );

		yield return StartCoroutine( KnifeFight() );
		yield return StartCoroutine( LuciaEntry() );
		yield return StartCoroutine( LuciaIntro() );
		yield return StartCoroutine( LuciaComic() );
		yield return StartCoroutine( Debriefing() );

		EnableWarpZone("exitPoint", true);

		yield break;
	}

	/// <summary>
	/// Clears the gun lock and forced walk that Debriefing sets, so they do not stay on the player
	/// after this map.
	/// </summary>
	protected override void OnMapLeave () {

		base.OnMapLeave ();

		playerCharacter.CharacterInput.LockGunDraw = false;
		playerCharacter.CharacterInput.ForceWalk = false;
	}

	protected override IEnumerator InitialSetup () {
		// These names match the keys later read from scriptedObjects, so renaming one means
		// renaming every lookup of it.
		FindObjectsByName(
			new string[]{"greenDoor", "knifeSpawner_NE", "knifeSpawner_SE", "knifeSpawner_NW", "knifeSpawner_SW", "lucia"},
			new string[]{"greenDoor", "knifeSpawner_NE", "knifeSpawner_SE", "knifeSpawner_NW", "knifeSpawner_SW", "lucia"}
		);

		EnableWarpZone("exitPoint", false);

		// Lucia's input is script-controlled, so she moves only when these coroutines set
		// currentAxis or re-enable her input.
		FindObjectByName("luciaSpawner", "lucia").GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;

		originalLevelMusic = MusicPlayer.CurrentMusicName;
		originalLevelMusic_part = SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPart();

		yield return null;
	}

	/// <summary>
	/// Waits for the ammo to run out, pauses 0.35 s, then re-shows the reload popup above the
	/// player's head every frame until ammo is above zero. After that it records the tutorial as
	/// done and hides the popup.
	/// </summary>
	IEnumerator ReloadTutorial () 
	{
		while (playerCharacter.CharacterInput.AmmoCount > 0)
			yield return null;

		yield return new WaitForSeconds(0.35f);
		
		while(playerCharacter.CharacterInput.AmmoCount <= 0)
		{
			// The popup sits 1.1 times the half-height of the upper sprite above the pivot; for
			// example, extents.y 0.5 gives 0.55.
			float headOffset = (((playerCharacter.renderer_top.bounds.extents.y))) * 1.1f;
			SingletonMonoBehaviour<Tutorial>.instance.ShowPopup ("TutorialPopup_Reload",
			                                                     playerObject.transform.position + Vector3.up * headOffset, playerObject.transform,
			                                                     (Vector2.up * headOffset));
			yield return null;
		}

		SessionManagement.GameFlow.CurrentSession.TutorialCompleted_Reload = true;

		SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup("TutorialPopup_Reload");
	}

	IEnumerator KnifeFight()
	{
		// After 1 s it waits until the player, and the sidekick if there is one, are within 2
		// units left of the door's x or past it.
		yield return new WaitForSeconds(1f);

		// Wait for the character to go forward
		while (playerObject.transform.position.x < scriptedObjects["greenDoor"].transform.position.x - 2f || (FindSidekick()!= null && FindSidekick().transform.position.x < scriptedObjects["greenDoor"].transform.position.x - 2f))
			yield return null;

		// Move the camera
		bool waitCamera = true;
		// Puts the camera's right edge 1 unit past the background's right edge, with y 5% of the
		// background height below its centre. For example, max.x 20 and a half-width of 8 give x
		// 13. The callback clears waitCamera.
		MoveCamera (new Vector2(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x + 1f, mapEngine.backgroundBounds.bounds.center.y - mapEngine.backgroundBounds.bounds.size.y * 0.05f),
		            0.5f, 
		            () => 
		            {
			waitCamera = false;
		},2.5f);
		while (waitCamera)
			yield return null;

		// Lock camera left
		mapEngine.ChangeBorderBounds(0.31f, 1, 0.845f, 0.45f);

		// Kill all characters at the left side
		var cameraBounds = GraphicsHelper.OrthographicBounds (mapEngine.MapCamera);
		// Any enemy outside the new view is killed and deactivated, but only if it has a
		// CharacterInput.
		foreach (var obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) 
		{
			if (obj.GetComponent<CharacterInput>() != null && !cameraBounds.Contains((Vector2)obj.transform.position))
			{
				obj.GetComponent<CharacterInput>().KillCharacter();
				obj.SetActive(false);
			}
		}


		// Collocate left side at left limits
		scriptedObjects["knifeSpawner_NW"].transform.position = new Vector3 (
			GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).min.x, 
			scriptedObjects["knifeSpawner_NW"].transform.position.y, 
			scriptedObjects["knifeSpawner_NW"].transform.position.z);
		
		// Both west spawners are moved to the camera's left edge x, keeping their y and z, so
		// their spawns appear at the edge of the screen.
		scriptedObjects["knifeSpawner_SW"].transform.position = new Vector3 (
			GraphicsHelper.OrthographicBounds (mapEngine.MapCamera).min.x, 
			scriptedObjects["knifeSpawner_SW"].transform.position.y, 
			scriptedObjects["knifeSpawner_SW"].transform.position.z);


		yield return new WaitForSeconds (0.2f);

		// Spawn enemies


		string[] spawnerNames = new string[]{"knifeSpawner_NE", "knifeSpawner_SE", "knifeSpawner_NW", "knifeSpawner_SW"};
		float elapsed = 0;
		int spawnIndex = 0;
		float waitInterval = 1.1f;
		// The sidekick adds 1 to the difficulty factor.
		float difficultyFactor = GameSettings.GetDifficultyFactor() + ((FindSidekick() != null) ? 1f: 0);
		// spawnIndex is compared against this value, so it is a spawn count and not seconds. A
		// factor of 1 gives 6 spawns; 1.5 plus a sidekick gives 2.5 × 6 = 15, clamped to 10.
		float duration = Mathf.Clamp(6f * difficultyFactor, 6, 10);
		if (SingletonMonoBehaviour<Tutorial>.instance != null)
			SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup(false);
	


		// Cycles NE, SE, NW, SW, and stops early if the player's hit points reach 0.
		while ((spawnIndex < duration) && scriptedCharacters["player"].Health.HitPoints > 0)
		{
			// Only the first spawn gets a localized quote; the rest get null and are muted.
			StartCoroutine(SpawnKnifeLady(spawnerNames[spawnIndex % spawnerNames.Length], 1, spawnIndex == 0 ? ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_2_ringhiera-00"): null));
			spawnIndex ++;

			yield return new WaitForSeconds(waitInterval);
			elapsed += waitInterval;
			// The interval shrinks by 4% per spawn with a floor of 0.3 s. After nine shrinks it is
			// about 1.1 × 0.96^9 ≈ 0.76 s, so ten spawns never reach the floor.
			waitInterval *= 0.96f;
			if (waitInterval < 0.3f)
				waitInterval = 0.3f;


			// The push popup is re-shown after every wait while the loop runs.
			if (SingletonMonoBehaviour<Tutorial>.instance != null)
				SingletonMonoBehaviour<Tutorial>.instance.ShowPopup ("TutorialPopup_Push",  mapEngine.MapCamera.transform.position + Vector3.down,  null, null, true, true);
		}

	}

	/// <summary>
	/// Does nothing if the spawner key, object or component is missing. Otherwise it follows one
	/// spawned character until it dies, then cleans it up; the hitPoints argument is not read here.
	/// </summary>
	IEnumerator SpawnKnifeLady(string spawnerName, int hitPoints, string quote)
	{
		if (scriptedObjects.ContainsKey(spawnerName))
		{
			var spawnerObject = scriptedObjects[spawnerName];
			if (spawnerObject != null)
			{
				var spawner = spawnerObject.GetComponent<CharacterSpawner>();
				if (spawner != null)
				{
					var spawnedChar = spawner.SpawnSingle();
					spawnedChar.CharacterInput.Mute = String.IsNullOrEmpty(quote);
					// The spawners can sit at the camera's left edge, so collision with the left
					// boundary is turned off to let the character come in.
					spawnedChar.CharacterInput.IgnoreCollision(mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>(), true);

					var quoteSaid = false;
					float elapsed = 0;
					// Unity's null check also ends the loop if the object is destroyed. The quote
					// is said once, after more than 1 s alive.
					while (spawnedChar != null && spawnedChar.Health.HitPoints > 0)
					{
						elapsed += Time.deltaTime;
						if (!String.IsNullOrEmpty(quote) && !quoteSaid && elapsed > 1)
						{
							spawnedChar.CharacterInput.SayQuote(quote, 2, true);
							quoteSaid = true;
						}
						yield return null;
					}
					// The body stays visible for 2.8 s before being deactivated.
					yield return new WaitForSeconds(2.8f);

					if (spawnedChar != null)
					{
						spawnedChar.gameObject.SetActive(false);
						// The blood puddle owned by this character has its sprite cleared and is
						// returned to its pool.
						var blood = SpriteFX.GetPool(SpriteFX.FXType.FloorEffect_BloodPuddle).GetObjectByOwner(spawnedChar.gameObject);
						if (blood != null)
						{
							blood.GetComponent<SpriteRenderer>().sprite = null;
							blood.DestroyPooled();
						}
					}
				}
			}
		}
		
	}

	IEnumerator LuciaEntry()
	{
		// wait for enemies to die
		// After 25sec give up waiting
		float elapsed = 0;
		// Waits up to 25 s for all four spawners to have no one alive; setting elapsed to 100 ends
		// the loop at its next check.
		while (elapsed < 25 )
		{
			if (!scriptedObjects["knifeSpawner_NE"].GetComponent<CharacterSpawner>().SomeoneStillAlive &&
				!scriptedObjects["knifeSpawner_SE"].GetComponent<CharacterSpawner>().SomeoneStillAlive &&
				!scriptedObjects["knifeSpawner_SW"].GetComponent<CharacterSpawner>().SomeoneStillAlive &&
				!scriptedObjects["knifeSpawner_NW"].GetComponent<CharacterSpawner>().SomeoneStillAlive)
			{
				elapsed = 100;
			}

			elapsed += Time.deltaTime;
			yield return null;
		}

		// Hide del tutorial en caso de que todavía se siga viendo
		if (SingletonMonoBehaviour<Tutorial>.instance != null)
			SingletonMonoBehaviour<Tutorial>.instance.HideActivePopup(false);

		// Turned off again only inside the branch where Lucia spawned.
		playerCharacter.Health.Invulnerable = true;

		// Spawn al lado izquierdo de la cámara 2 enemigos
		
		string[] spawnerNames = new string[]{"knifeSpawner_SW", "knifeSpawner_NW"};
		// Both are started without yielding, so they run during the jam sequence that follows.
		for (int a=0; a<spawnerNames.Length; a++)
		{
			try{
				var spawnerName = spawnerNames[a];

				StartCoroutine(SpawnKnifeLady(spawnerName, 10, null));

				
			} catch (Exception ex) {
				Debug.LogError("EXCEPTION THROWN: " + ex.Message);
			}
		}

		// Sidekick is forbidden until after Lucia's shooting finishes.
		ForbidSidekick (true);
		// Blockear el arma al jugador por 3s después de disparar y hacer que cuando se le acabe la munición no pueda recargar el arma
		int jamCount = 0;
		bool waitShoot = false;
		elapsed = 0;
		// ReloadGun(-1) is reissued every frame. One jam is counted each time the weapon layer
		// enters NoAmmo or Reloading, and the next can count only after it returns to GunReady.
		// The loop ends after 3 jams or 3 s, whichever comes first.
		while (jamCount < 3 && elapsed < 3)
		{
			playerCharacter.CharacterInput.ReloadGun(-1);

			elapsed += Time.deltaTime;

			if (!waitShoot){
				if (playerCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.NoAmmo ||
					playerCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.Reloading)
				{
					jamCount ++;
					waitShoot = true;
				}
			}
			else{
				if (playerCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.GunReady ||
					playerCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.GunReady_Crouch)
				{
					waitShoot = false;
				}
			}


			yield return null;
		}



		// The line from piero plays only if all three jams happened before the 3 s ran out.
		if (jamCount >= 3)
		{
			// Mostrar conversación cuando se ha trabado el arma
			bool waitConvo = true;
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[]{
					new MotionComicRPGConvo.RPGCOnvoData(){
						left = true, 
						portraitID = "piero", 
						localizedTextID = "sceneScript_e1_l1_2_ringhiera-01"
					}
				},
				() => {waitConvo = false;},
				true);

			while (waitConvo)
				yield return null;
		}

		// Lucía aparece por atrás, la idea es que dispare a los 2 personajes fijos
		GameCharacter lucia = null;
		int tryCount = 0;
		// Up to 10 tries, 0.1 s apart. If all of them fail, the else branch only logs an error.
		while (lucia == null && tryCount < 10)
		{
			playerCharacter.CharacterInput.ReloadGun(-1);
			yield return new WaitForSeconds(0.1f);
			lucia = SpawnSingleCharacter("lucia", "luciaCharacter", Globals.TagDictionary.UNTAGGED);
			tryCount++;
		}


		if (lucia != null)
		{
			// Holster gun
			if (lucia.CharacterInput.GunDrawn)
				lucia.CharacterInput.HolsterGun();
			lucia.CharacterInput.LockGunDraw = true;

			// Make immortal
			lucia.Health.Invulnerable = true;

			bool waitGunDraw = true;
			// If Lucia is more than 5 units from (door x + 3, 0.59375) she is teleported there.
			// With the door at x 10, a Lucia at (19, 0.6) is 6 away and moves to (13, 0.59375).
			if ((new Vector2(lucia.transform.position.x, lucia.transform.position.y) - 
			     new Vector2(scriptedObjects["greenDoor"].transform.position.x + 3f, 0.59375f)).magnitude > 5f)
			{
				lucia.transform.position = new Vector3 (scriptedObjects["greenDoor"].transform.position.x + 3f, 0.59375f, lucia.transform.position.z); 
			}

			// She walks left until x reaches door + 1. LockGunDraw serves as a one-time flag, so
			// DrawGun starts once, at door + 1.7.
			while (lucia.transform.position.x > scriptedObjects["greenDoor"].transform.position.x + 1f)
			{
				playerCharacter.CharacterInput.ReloadGun(-1);

				lucia.CharacterInput.currentAxis = Vector2.left;
				if (lucia.transform.position.x <= scriptedObjects["greenDoor"].transform.position.x + 1.7f && lucia.CharacterInput.LockGunDraw)
				{
					lucia.CharacterInput.LockGunDraw = false;
					lucia.CharacterInput.DrawGun(() => {waitGunDraw = false;});
				}
				yield return null;
			}

			lucia.CharacterInput.currentAxis = Vector2.zero;
			yield return null;

			// Wait animation end
			while (waitGunDraw)	
			{
				// Keeps the player's gun blocked until the DrawGun callback fires.
				playerCharacter.CharacterInput.ReloadGun(-1);
				yield return null;
			}

			
			// Disparar con Lucía
			lucia.CharacterInput.enabled = false;
			// The player's coarse collider is off while Lucia fires.
			playerCharacter.CharacterInput.coarseCollider.enabled = false;
			playerCharacter.Health.InvulnerabilityWindow = 1f;

			bool enemiesRemaining = true;

			// Every 0.3 s it shoots the first enemy inside the background bounds that still has
			// hit points, and turns Lucia toward it (Atan2 gives radians). The loop ends on the
			// first scan that finds none.
			while (enemiesRemaining)
			{
				playerCharacter.CharacterInput.ReloadGun(-1);

				// Shoot at room enemies, keep shooting until there are no enemies left
				enemiesRemaining = false;

				foreach (var obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) 
				{ 
					if (mapEngine.backgroundBounds.bounds.Contains((Vector2)obj.transform.position) &&
					    obj.GetComponent<GameCharacter>() != null && obj.GetComponent<GameCharacter>().Health.HitPoints > 0)
					{
						ShootToCharacter(lucia, obj.GetComponent<GameCharacter>(), BulletManager.BulletType.Pistol, true);
						lucia.CharacterInput.SetLookingDirection(Mathf.Atan2((obj.transform.position - lucia.transform.position).y, (obj.transform.position - lucia.transform.position).x),false);	
						SingletonMonoBehaviour<BulletManager>.instance.HitSlowDown(2f, Color.clear);	
						enemiesRemaining = true;
						break;
					}
				}

				yield return new WaitForSeconds(0.3f);
			}

			// Gives back the player's collider, vulnerability, gun and sidekick.
			playerCharacter.CharacterInput.coarseCollider.enabled = true;
			playerCharacter.Health.Invulnerable = false;
			playerCharacter.CharacterInput.ReloadGun(0);
			ForbidSidekick (false);

		}
		else Debug.LogError("SCRIPT ERROR: Lucia didn't spawn!!");
	}

	IEnumerator LuciaIntro()
	{
		// Quitar el disparo del jugador
		scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
		// The player is put in scripted mode before the intro.
		scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();

		// Asegurar que spawnea Lucia si no hubo combate
		if (!scriptedCharacters.ContainsKey("luciaCharacter")){
			// If the fight did not spawn Lucia, she is spawned here, 1 unit right of the door.
			var lucia = SpawnSingleCharacter("lucia", "luciaCharacter", Globals.TagDictionary.UNTAGGED);
			if (lucia != null)
				lucia.transform.position = new Vector3(scriptedObjects["greenDoor"].transform.position.x + 1f, lucia.transform.position.y, lucia.transform.position.z);
			
		}
		var luciaChar = FindObjectByName("luciaCharacter", "luciaCharacter").GetComponent<GameCharacter>();


		// Acomodar cámara para ver a Lucía
		bool waitCamera = true;

		var cameraStartingPosition = mapEngine.MapCamera.transform.position;
		var cameraTarget = (Vector2)(luciaChar.transform.position) + Vector2.right * 0.2f;
		var cameraDistance = (cameraTarget - (Vector2)cameraStartingPosition).magnitude;

		MoveCamera (cameraTarget,
		            0.65f, 
		            () => 
		            {
			waitCamera = false;
		},2f);


		// Sets X2 only to read the target size, then scales the zoom by how far the camera has
		// moved. For example, going from size 5 to 2.5, halfway gives 3.75.
		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		while (waitCamera){
			float progress = ((Vector2)(mapEngine.MapCamera.transform.position) - (Vector2)cameraStartingPosition).magnitude / cameraDistance;
			mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));

			// Ends on full distance or on the MoveCamera callback, whichever comes first.
			if (progress >= 1)
			{
				waitCamera = false;
			}
			yield return null;
		}
		luciaChar.CharacterInput.enabled = true;





		Time.timeScale = 0.55f;
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		// With timeScale at 0 the game is frozen during the intro, but the yield-null loop below
		// still resumes each frame.
		Time.timeScale = 0;


		// Character intro
		bool wait = true;
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(
			UI_GameWarnings.WarningType.CharacterIntro,
			this.gameObject,
			Vector3.zero,
			() => { wait = false; },
			"lucia"
			);
		while (wait)
			yield return null;

		// Restores time, the saved music and native zoom, then moves the camera back to the fight
		// framing from KnifeFight.
		Time.timeScale = 1;
		SingletonMonoBehaviour<MusicPlayer>.instance.PlayMusic (originalLevelMusic, 2);

		mapEngine.ChangeCameraZoom (MapRenderer.ZoomMode.Native);

		waitCamera = true;
		MoveCamera (new Vector2(mapEngine.backgroundBounds.bounds.max.x - GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x + 1f, mapEngine.backgroundBounds.bounds.center.y - mapEngine.backgroundBounds.bounds.size.y * 0.05f),
		            0.5f, 
		            () => 
		            {
			waitCamera = false;
		},2.5f);
		while (waitCamera)
			yield return null;

		yield return new WaitForSeconds(1f);
	}

	IEnumerator LuciaComic()
	{
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.black, 1.7f);
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();


		// Matar todos los enemigos que estén disparando
		foreach (var obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) 
		{
			// Every enemy-tagged character is killed and deactivated behind the black flash.
			if (obj.GetComponent<GameCharacter>() != null)
			{
				obj.GetComponent<GameCharacter>().CharacterInput.SwitchToScriptedMode();
				obj.GetComponent<GameCharacter>().CharacterInput.KillCharacter();
				obj.gameObject.SetActive(false);
			}
		}
		
		// Asegurar que spawnea Lucía
		GameCharacter lucia;
		// Reuses Lucia if she is already registered, otherwise spawns and looks her up.
		if (scriptedCharacters.ContainsKey("luciaCharacter")){
			lucia = scriptedCharacters["luciaCharacter"];
		}
		else
		{
			SpawnSingleCharacter("lucia", "luciaCharacter", Globals.TagDictionary.UNTAGGED);
			lucia = FindObjectByName("luciaCharacter", "luciaCharacter").GetComponent<GameCharacter>();
		}

		if (lucia != null)
		{
			// Dejar un color negro y una espera de 1s
			SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);
			yield return new WaitForSeconds(1f);

			// Poner a Lucía y a Piero en el lugar apropiado
			lucia.transform.position = new Vector2(scriptedObjects["greenDoor"].transform.position.x + 1f, scriptedObjects["greenDoor"].transform.position.y - 0.4f);
			playerCharacter.CharacterInput.SwitchToScriptedMode();
			if (lucia.CharacterInput.GunDrawn)
				lucia.CharacterInput.HolsterGun(null, false);
			playerCharacter.CharacterInput.HolsterGun(null, false);
			// Waits until Lucia's holster has finished before moving the player.
			while (lucia.CharacterInput.GunDrawn)
				yield return null;

			// The player is placed 1 unit left of and 2.6 below Lucia, facing up (90° given in
			// radians).
			playerObject.transform.position = (Vector2)lucia.transform.position + new Vector2(-1f,-2.6f);
			playerCharacter.CharacterInput.SetLookingDirection(90 * Mathf.Deg2Rad);

			// Cuando se termine de hacer el cambio se muestra la ventana de diálogo (hacer el cambio con el color, fundido un poco al medir)
			SingletonMonoBehaviour<GameUI>.instance.root_Overlay.HideOverlay(2f);
			yield return new WaitForSeconds(0.5f);

			bool waitConvo = true;
			// Five alternating lines; the coroutine waits for the close callback.
			motionComic.rpgConvoRoot.Show(
				new MotionComicRPGConvo.RPGCOnvoData[]{
					new MotionComicRPGConvo.RPGCOnvoData(){
						left = false,
						portraitID = "lucia", 
						localizedTextID = "comic_lv01-encounter02_01_lucia-00"
					},

					new MotionComicRPGConvo.RPGCOnvoData(){
						left = true,
						portraitID = "piero",
						localizedTextID = "comic_lv01-encounter02_01_piero-00"
					},

					new MotionComicRPGConvo.RPGCOnvoData(){
						left = false,
						portraitID = "lucia",
						localizedTextID = "comic_lv01-encounter02_01_lucia-01"
					},

					new MotionComicRPGConvo.RPGCOnvoData(){
						left = true,
						portraitID = "piero",
						localizedTextID = "comic_lv01-encounter02_01_piero-03"
					},

					new MotionComicRPGConvo.RPGCOnvoData(){
						left = false,
						portraitID = "lucia", 
						localizedTextID = "comic_lv01-encounter02_01_lucia-06"
					},
				},
				() => {waitConvo = false;},
				false);

			while (waitConvo)
				yield return null;
		}

	}

	IEnumerator Debriefing()
	{
		// Both are undone in OnMapLeave.
		playerCharacter.CharacterInput.LockGunDraw = true;
		playerCharacter.CharacterInput.ForceWalk = true;

		// Restaurar el control e indicar que puede ver hacia izquierda y derecha
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		playerCharacter.CharacterInput.ChangeWeapon(playerCharacter.CharacterInput.WeaponData);
		// The exit is already open during the walk-off, so the player can leave before it ends.
		EnableWarpZone("exitPoint", true);


		// Asegurar que spawnea Lucía
		GameCharacter lucia;
		if (scriptedCharacters.ContainsKey("luciaCharacter")){
			lucia = scriptedCharacters["luciaCharacter"];
		}
		else{
			SpawnSingleCharacter("lucia", "luciaCharacter", Globals.TagDictionary.UNTAGGED);
			lucia = FindObjectByName("luciaCharacter", "luciaCharacter").GetComponent<GameCharacter>();
		}

		if (lucia != null)
		{
			// Foot collision is off so Lucia can reach the door.
			lucia.CharacterInput.EnableFootCollision(false);
			lucia.CharacterInput.LockGunDraw = true;


			// Hacer que camine de derecha a izquierda
			while (lucia.transform.position.x > scriptedObjects["greenDoor"].transform.position.x + 0.05f)
			{

				// She walks left at half speed until x is within 0.05 of the door.
				lucia.CharacterInput.currentAxis = Vector2.left * 0.5f;
				yield return null;
			}
			lucia.CharacterInput.currentAxis = Vector2.zero;
			yield return null;


			// Hacer que se devuelva
			lucia.CharacterInput.currentAxis = Vector2.up * 0.5f;
			// One frame of upward input, then she stops for 0.6 s.
			yield return null;

			// detenerse
			lucia.CharacterInput.currentAxis = Vector2.zero;
			yield return new WaitForSeconds(0.6f);

			// Abrir la puerta
			scriptedObjects["greenDoor"].gameObject.SetActive(false);
			// The door is deactivated and the open sound plays at its position.
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["greenDoor"].transform.position);
			yield return new WaitForSeconds(0.2f);


			// Cuando ya esté detrás de la puerta hacer un color suave negro y desaparecerlo
			while (lucia.transform.position.y < scriptedObjects["greenDoor"].GetComponent<SpriteRenderer>().bounds.min.y + 0.45f)
			{
				// She walks up until 0.45 above the bottom of the door sprite, then is tinted
				// black and deactivated 0.5 s later.
				lucia.CharacterInput.currentAxis = Vector2.up * 0.5f;
				yield return null;
			}
			lucia.CharacterInput.currentAxis = Vector2.zero;
			lucia.CharacterInput.SetOvelayColor(Color.black, true);
			yield return new WaitForSeconds(0.5f);
			lucia.gameObject.SetActive(false);
		}

	}
}
