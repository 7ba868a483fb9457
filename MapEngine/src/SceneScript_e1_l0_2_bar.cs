/*
 * Scripts a bar scene as a chain of coroutines that Start runs strictly in sequence: the player is
 * walked to door3, fires up to three shots through it, is shot through door2, and then control
 * passes to a newly spawned piero character. InitialSetup locks the player into walking with the
 * gun holstered and places the scripted bathVictim before any of this runs. The steps share the
 * scriptedObjects and scriptedCharacters dictionaries, so each name looked up later must have been
 * found or spawned earlier. PieroEntry ends by reassigning playerObject and playerCharacter, so
 * anything that reads them afterwards sees piero.
 */
using UnityEngine;
using System.Collections;
using StatsAndAchievements;
using I2.Loc;
using Globals;

public class SceneScript_e1_l0_2_bar : SceneScript
{
	/// <summary>
	/// Sprites swapped onto door3 after each shot in FirstShootout, indexed 0, 1 and 2, so at least
	/// three entries are needed for a full three-shot run.
	/// </summary>
	public Sprite[] door1HitAnimatioFrames;
	/// <summary>
	/// Sprites for door2, indexed 0 to 2 by the three shots in SecondShootout and 3 to 5 by the
	/// opening sequence in PieroEntry, so six entries are needed.
	/// </summary>
	public Sprite[] door2HitAnimatioFrames;
	/// <summary>
	/// Controller swapped onto piero once the ducking animation finishes, just before he is handed
	/// player control.
	/// </summary>
	public AnimatorOverrideController defaultPieroAnimator;
	public Sprite underwearLegs;

    /// <summary>
    /// When true, FirstShootout skips the tutorial and the fire-button windows and always fires all
    /// three shots on fixed delays. It starts false here.
    /// </summary>
    bool automateShootout = false;

    private IEnumerator Start()
    {
        yield return this.Initialize(SceneType.FootScene);

        // Pistolero walks to the door.
        yield return StartCoroutine(this.DoorApproach("door3", true, new Vector2(-0.325f, 0)));

        // Each stage fully completes before the next starts. The exit warp zone stays disabled
        // until both shootouts are over.
        yield return StartCoroutine(this.FirstShootout());

        yield return StartCoroutine(this.SecondShootout());

        // Reenable the exit warp zone
        this.FindWarpZone("exitPoint").gameObject.SetActive(true);

        yield return StartCoroutine(this.PieroEntry());
    }

    protected override IEnumerator InitialSetup()
	{
        // Every later scriptedObjects lookup by these names relies on this call having found the
        // objects.
        FindObjectsByName("piero", "door1", "door2", "door3", "bathVictimSpawner", "wallStand");

		// The gun is holstered and drawing is locked so the player can only walk toward the door.
		// DoorApproach lifts the lock when it draws the gun for them.
		if (this.playerCharacter.CharacterInput.GunDrawn)
		{
			this.playerCharacter.CharacterInput.HolsterGun(null, true);
		}

		this.playerCharacter.CharacterInput.LockGunDraw = true;
		this.playerCharacter.CharacterInput.ForceWalk = true;

		this.scriptedObjects["door1"].gameObject.SetActive(false);
		this.scriptedObjects["door2"].GetComponent<MapObject>().solidArea.enabled = false;
		this.scriptedObjects["bathVictimSpawner"].GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;
		// The handler is attached before SpawnSingleCharacter runs, so the bathVictim spawned
		// below already sits 0.6 lower.
		this.scriptedObjects["bathVictimSpawner"].GetComponent<CharacterSpawner>().OnSpawn += new System.Action<GameCharacter>((c) => 
		{
			c.GetComponent<MapObjectBehaviour>().heightOffset = -0.6f;
		});

		// Spawn the scripted guy.
		GameCharacter bathEnemy = this.SpawnSingleCharacter("bathVictimSpawner", "bathVictim");
		// With no drop effect, the victim's death in FirstShootout leaves no dropped-weapon
		// effect.
		bathEnemy.CharacterInput.WeaponData.dropFX = SpriteFX.FXType.None;

		// Hide the aim scope.
		this.playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().UIRenderer.GetComponent<Animator>().Play("ScopeAnimation_StaySmall");
		// The scope is forced to its small state and then its animator is disabled, which freezes
		// it there. DoorApproach then hides the crosshair entirely.
		this.playerCharacter.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().UIRenderer.GetComponent<Animator>().enabled = false;

        // Disable the exit warp zone
        this.FindWarpZone("exitPoint").gameObject.SetActive(false);

		// A coroutine must yield at least once.
		yield return null;
    }

	/// <summary>
	/// If doorID cannot be found, the whole approach is skipped and Start moves on to
	/// FirstShootout.
	/// </summary>
	private IEnumerator DoorApproach(string doorID, bool holsterGun, Vector2 offset)
	{
		// The door is looked up lazily under its own name when InitialSetup did not register it.
		if (!this.scriptedObjects.ContainsKey(doorID))
		{
			this.FindObjectByName(doorID, doorID);
		}

		if (this.scriptedObjects.ContainsKey(doorID))
		{
			// The player keeps walking under their own (forced-walk) control until they are within
			// 1.2 units to the right of the door. For a door at x = 5 this waits until the
			// player's x is 6.2 or less. Any gun drawn meanwhile is holstered each frame.
			while (this.playerObject.transform.position.x > this.scriptedObjects[doorID].transform.position.x + 1.2f)
			{
				yield return null;

				if (holsterGun)
				{
					if (this.playerCharacter.CharacterInput.GunDrawn)
					{
						this.playerCharacter.CharacterInput.HolsterGun(null, true);
					}
				}
			}

			// Shows the third intro-credits text near the player's feet, slightly to the left, and
			// passes the player's transform.
			SingletonMonoBehaviour<GameUI>.instance.root_IntroCredits.ShowText(ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_3_top"),
			                                                                   ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_3_middle"),
			                                                                   ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_3_bottom"),
			                                                                   this.playerCharacter.CharacterInput.FootPosition + Vector3.left * 0.2f,
			                                                                   this.playerObject.transform, Vector2.zero, 2.0f, -1, null, 2.25f, 22, 28);

			// From here the script drives the player through currentAxis and aim calls instead of
			// their input.
			this.playerCharacter.CharacterInput.SwitchToScriptedMode();

			// Disable aim display.
			this.playerCharacter.CharacterInput.aimCrosshair.gameObject.SetActive(false);
			this.playerCharacter.CharacterInput.aimCrosshair.transform.localPosition = Vector3.zero;

			yield return new WaitForSeconds(1);

			// Set only when a draw actually starts. The DrawGun callback clears it.
			bool waitDraw = false;

			// Draw the gun.
			this.playerCharacter.CharacterInput.LockGunDraw = false;
			if (!this.playerCharacter.CharacterInput.GunDrawn)
			{
				waitDraw = true;

				// Faces left (PI radians) before drawing, the direction of the walk that follows.
				this.playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
                this.playerCharacter.CharacterInput.DrawGun(() => 
					{
						waitDraw = false;
					}, false);
			}

			float elapsed = 0;
			// The 3-second cap keeps the scene moving if the draw callback never fires.
			while (waitDraw && elapsed < 3)
			{
				elapsed += Time.deltaTime;
				yield return null;
			}

			elapsed = 0;
			// Walks left until the player is offset.x from the door. With the -0.325 passed from
			// Start, they stop 0.325 left of the door. The axis is (-0.5, -0.25) while the player
			// is above the door's y minus 0.65, and (-0.5, 0) otherwise. The aim point slides left
			// from the player, reaching 1 unit after one second.
			while (this.playerObject.transform.position.x > this.scriptedObjects[doorID].transform.position.x + offset.x)
			{
				this.playerCharacter.CharacterInput.currentAxis = new Vector2(-1f, 
				                                                              this.playerCharacter.transform.position.y > this.scriptedObjects[doorID].transform.position.y - 0.65f ? -0.5f : 0) * 0.5f;
				this.playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
				this.playerCharacter.CharacterInput.SetAimTarget(this.playerObject.transform.position + Vector3.left * Mathf.Min(elapsed, 1f));

				elapsed += Time.deltaTime;
				yield return null;
			}
			
			// Zeroing the axis stops the scripted walk. Otherwise the last value would keep moving
			// the player.
			this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
			yield return new WaitForSeconds(0.7f);
		}
	}

	private IEnumerator FirstShootout()
	{
        // Scripted mode is needed even when DoorApproach skipped itself because the door was
        // missing.
        if (this.playerCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled)
        {
            this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        }

		// Fire at the door.
		this.playerCharacter.CharacterInput.SetAimTarget(this.scriptedObjects["door3"].transform.position);
		this.playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.25f, false);
		// The bullets camera stays off until after the victim dies, when the first wall is shown.
		this.mapEngine.BulletsCamera.enabled = false;

		yield return new WaitForSeconds(0.5f);

		float elapsed = 0;

		// Waits up to 1.7 seconds for the intro credits to close.
		while (SingletonMonoBehaviour<GameUI>.instance.root_IntroCredits.gameObject.activeSelf &&
		       elapsed < 1.7f)
		{
			yield return null;
			elapsed += Time.deltaTime;
		}

		bool waitConvo = true;
		// Blocks until the conversation's close callback clears waitConvo.
		this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]{new MotionComicRPGConvo.RPGCOnvoData(){left = true, portraitID = "char00", 
			localizedTextID = "sceneScript_e1_l0_2_bar-00"}}, 
			() => { waitConvo = false; }, false, false);
		while(waitConvo)
		{
			yield return null;
		}

		if (!this.automateShootout)
		{
			// The tutorial runs on the Tutorial singleton, so it proceeds independently of this
			// coroutine. The coroutine itself waits for a fire button press or a fire axis above
			// 0.5.
			SingletonMonoBehaviour<Tutorial>.instance.StartCoroutine(SingletonMonoBehaviour<Tutorial>.instance.FireTutorial_Small(this.playerCharacter, 
			                                                                                                                       this.scriptedCharacters["bathVictim"], 
			                                                                                                                       Camera.main.ViewportToWorldPoint(new Vector3(0.7f * Camera.main.rect.width, 0.7f * Camera.main.rect.height, 0)), 
			                                                                                                                       null, null));

			while (!this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) &&
			     this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) <= 0.5f)
			{
				yield return null;
			}
		}

		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(3, true);

		// Fire 3 times
		Vector3 hitPoint = this.scriptedObjects["door3"].transform.position + new Vector3(-0.05f, 0.05f, 0f);
		this.ShootToPoint(this.playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);
		float lastShootMoment = Time.timeSinceLevelLoad;

		// The sprite swap and camera shake wait one frame after the shot is fired.
		yield return null;

		this.scriptedObjects["door3"].GetComponent<SpriteRenderer>().sprite = this.door1HitAnimatioFrames[0];
		this.mapEngine.ShakeCamera(5, 3);

		bool continueShooting = this.automateShootout;
		if (this.automateShootout)
		{
			yield return new WaitForSeconds(0.4f);
		}
		else
		{
			continueShooting = false;
			// The trigger must first read as released (axis below 0.5 and button not held), so the
			// press that fired the first shot cannot count as the second. A fresh press within 0.4
			// seconds then continues the sequence.
			bool released = false;
			elapsed = 0;

			yield return null;

			while (elapsed < 0.4f && !continueShooting)
			{
				yield return null;

				if (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) < 0.5f &&
				    !this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN))
				{
					released = true;
				}

				if (released)
				{
					if (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) ||
					    this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxisRaw(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0.5f)
					{
						continueShooting = true;
						yield return null;
					}
				}

				elapsed += Time.deltaTime;
			}

		}
		// When the window lapses without a new press, no more shots are fired and the scene goes
		// straight to the victim's death.
		if (continueShooting)
		{
			hitPoint = this.scriptedObjects["door3"].transform.position + new Vector3(0, -0.08f, 0f);

			// Keeps at least 0.4 seconds between shots. A press 0.15 seconds after the last shot
			// waits another 0.25 seconds.
			if (Time.timeSinceLevelLoad - lastShootMoment < 0.4f)
			{
				yield return new WaitForSeconds(0.4f - (Time.timeSinceLevelLoad - lastShootMoment));
			}

			this.ShootToPoint(this.playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);
			lastShootMoment = Time.timeSinceLevelLoad;

			yield return null;
			
			this.scriptedObjects["door3"].GetComponent<SpriteRenderer>().sprite = this.door1HitAnimatioFrames[1];
			this.mapEngine.ShakeCamera(5, 3);
		}

		// The automated path always takes the third shot. The manual path opens a second
		// 0.4-second window only if the second shot happened.
		if (this.automateShootout)
		{
			continueShooting = true;
			yield return new WaitForSeconds(0.3f);
		}
		else if (continueShooting)
		{
			continueShooting = false;
			bool released = false;
			elapsed = 0;

			while (elapsed < 0.4f && !continueShooting)
			{
				yield return null;

				if (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) < 0.5f &&
				    !this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButton(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN))
				{
					released = true;
				}

				if (released)
				{
					if (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetButtonDown(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) ||
					    this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_FIRE_GUN) > 0.5f)
					{
						continueShooting = true;
						yield return null;
					}
				}

				elapsed += Time.deltaTime;
			}
		}

		// The three-shots achievement can only be granted by reaching this third shot.
		if (continueShooting)
		{
			hitPoint = this.scriptedObjects["door3"].transform.position + new Vector3(0.03f, -0.04f, 0f);

			if (Time.timeSinceLevelLoad - lastShootMoment < 0.4f)
			{
				yield return new WaitForSeconds(0.4f - (Time.timeSinceLevelLoad - lastShootMoment));
			}

			this.ShootToPoint(this.playerCharacter.CharacterInput, null, hitPoint, BulletManager.BulletType.Pistol, false);
			yield return null;

			this.scriptedObjects["door3"].GetComponent<SpriteRenderer>().sprite = this.door1HitAnimatioFrames[2];
			this.mapEngine.ShakeCamera(5, 3);

			StatsManager.SetAchievementStatus(AchievementDictionary.IDs.PRELUDE_THREE_SHOTS, true);
		}

		// Damage of 1000 kills the victim whether one, two or three shots were fired.
		this.scriptedCharacters["bathVictim"].HitHealth(1000, Vector2.zero, Vector2.zero, true, false);

		yield return new WaitForSeconds(0.75f);

		// Show the blood puddle.
		SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, this.gameObject, this.scriptedCharacters["bathVictim"].transform.position + new Vector3(0, -0.025f, 0.05f), -1);

		// Show first wall.
		this.mapEngine.BulletsCamera.enabled = true;

		// A pause before SecondShootout starts.
		yield return new WaitForSeconds(1.25f);
	}

	/// <summary>
	/// A fixed, input-free sequence that shows the player being shot three times through door2.
	/// </summary>
	private IEnumerator SecondShootout()
	{
		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TOILET);

		yield return new WaitForSeconds(1f);

		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.SpottedByEnemy_doubt, this.playerObject, this.playerObject.transform.position);

		// Piero enters.
		SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(4, true);

		yield return new WaitForSeconds(1.25f);

		// With input and foot collision off, the script poses the player's body directly. The
		// player is also untagged.
		this.playerCharacter.CharacterInput.enabled = false;
		this.playerCharacter.CharacterInput.EnableFootCollision(false);
		this.playerCharacter.CharacterInput.renderer_Torso.transform.localPosition = new Vector3(this.playerCharacter.CharacterInput.renderer_Torso.transform.localPosition.x, 0.5f, 0);
		this.playerCharacter.tag = TagDictionary.UNTAGGED;

		// Layer 1 is fully weighted and layer 2 is zeroed. A speed of 0 freezes the animator, so
		// each Play below holds the Dead state at a fixed 0.1375 point as a still pose.
		this.playerCharacter.CharacterInput.Animator.SetLayerWeight(1, 1);
		this.playerCharacter.CharacterInput.Animator.SetLayerWeight(2, 0);
		this.playerCharacter.CharacterInput.Animator.speed = 0;

		// Shot gun
		this.ShootToPoint(this.scriptedObjects["door2"].transform.position + new Vector3(-0.05f, 0.05f, 0), this.playerObject.transform.position,  
		                  BulletManager.BulletType.Pistol, this.playerCharacter.CharacterInput.WeaponData.sound_shoot);
		// Door2's sprite advances one frame per shot, using frames 0 to 2.
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[0];
		
		// The looking axis alternates between (1, 0) and (0, 1) across the three shots, so the
		// frozen pose differs after each hit.
		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, 1);
		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 0);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 0, 0.1375f);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 1, 0.1375f);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localScale = new Vector3(1f, 1f, 1);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localPosition = new Vector3(-0.5f, 0.5f, 0);
		this.mapEngine.ShakeCamera(5, 3);
		// The flash strength drops across the shots: 6, 5, then 2.
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 6);  

		yield return new WaitForSeconds(0.3f);
		
		// Shot gun
		this.ShootToPoint(this.scriptedObjects["door2"].transform.position + new Vector3(0.05f, 0.025f, 0), this.playerObject.transform.position,  
		                  BulletManager.BulletType.Pistol, this.playerCharacter.CharacterInput.WeaponData.sound_shoot);
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[1];

		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, 0);
		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 1);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 0, 0.1375f);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 1, 0.1375f);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localScale = new Vector3(1f, 1f, 1);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localPosition = new Vector3(-0.5f, 0.5f, 0);
		this.mapEngine.ShakeCamera(5, 3);
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 5);
		
		yield return new WaitForSeconds(0.5f);
		
		// Shot gun
		this.ShootToPoint(this.scriptedObjects["door2"].transform.position + new Vector3(-0.075f, 0.25f, 0), this.playerObject.transform.position,  
		                  BulletManager.BulletType.Pistol, this.playerCharacter.CharacterInput.WeaponData.sound_shoot);
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[2];

		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, 1);
		this.playerCharacter.CharacterInput.Animator.SetFloat(AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 0);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 0, 0.1375f);
		this.playerCharacter.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Dead, 1, 0.1375f);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localScale = new Vector3(1f, 1f, 1);
		this.playerCharacter.CharacterInput.renderer_Legs.transform.localPosition = new Vector3(-0.5f, 0.5f, 0);
		// Animator speed is restored only after the last hit, so the death animation plays on
		// during the following 2-second wait.
		this.playerCharacter.CharacterInput.Animator.speed = 1;
		this.mapEngine.ShakeCamera(5, 3);
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(Color.white, 2);

		yield return new WaitForSeconds(2);
	}

	/// <summary>
	/// Spawns piero with the player tag, plays his exit through door2, and walks him to the fallen
	/// player. It then transfers input, crosshair, camera and the scene's player references to him
	/// and kills the old character.
	/// </summary>
	private IEnumerator PieroEntry()
	{
		// The scripted character leaves. He was piero all along!!.
		// Spawn the scripted guy.
		GameCharacter piero = this.SpawnSingleCharacter("piero", "pieroPlayer", TagDictionary.PLAYER);
		// The gun is drawn at spawn so the following holster has something to put away.
		piero.CharacterInput.DrawGun(null, true);

		// Waits one frame after spawning before disabling input and forcing the OnFire state.
		yield return null;

		piero.CharacterInput.enabled = false;
		piero.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.OnFire, 0);

		AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, this.scriptedObjects["door2"].transform.position);
		// Door2 opens through frames 3 to 5, with end-of-frame waits between them.
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[3];
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[4];
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		this.scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = this.door2HitAnimatioFrames[5];

		// Piero undraws the gun.
		yield return new WaitForSeconds(0.5f);

		piero.CharacterInput.HolsterGun(null, false);

		// Waits both for the GunDrawn flag to clear and for layer 2 to leave any state tagged
		// GunDrawingAction.
		while (piero.CharacterInput.GunDrawn ||
		       piero.CharacterInput.Animator.GetCurrentAnimatorStateInfo(2)
		       .tagHash == AnimatorHashes.CharacterAnimator.Tags.GunDrawingAction)
		{
			yield return null;
		}

		piero.CharacterInput.enabled = true;
		// Input is back on, but the animator is frozen so he holds still until the strangle
		// starts.
		piero.CharacterInput.Animator.speed = 0;

		// Piero strangles framey.
		yield return new WaitForSeconds(0.5f);

		piero.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Strangled, true);
		piero.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Strangled, 1);
		piero.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Strangled, 0);
		// One frame lets the Play calls take effect before normalizedTime is read. The loop then
		// waits for one full pass of the layer 0 state.
		yield return null;

		piero.CharacterInput.Animator.speed = 1;
		while (piero.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
		{
			yield return null;
		}
		piero.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
		// The draw lock is carried over to piero before he is given player control.
		piero.CharacterInput.LockGunDraw = true;

		yield return new WaitForSeconds(0.6f);

		// Turning off these foot areas lets piero walk out past door2 and wallStand. wallStand's
		// foot area is turned back on and door2 gets a new collider after the handover.
		this.scriptedObjects["door2"].GetComponent<MapObject>().footArea.enabled = false;
		this.scriptedObjects["wallStand"].GetComponent<MapObjectBehaviour>().footArea.enabled = false;

		float elapsed = 0;
		// Moves at magnitude 0.5 toward a point 0.15 right of the player's feet while piero's feet
		// are above the player's feet plus their foot radius. The loop is capped at 4 seconds.
		while (piero.CharacterInput.FootPosition.y > this.playerCharacter.CharacterInput.FootPosition.y + this.playerCharacter.CharacterInput.FootRadius &&
		       elapsed < 4f)
		{
			piero.CharacterInput.currentAxis = (this.playerCharacter.CharacterInput.FootPosition + Vector3.right * 0.15f - piero.CharacterInput.FootPosition).normalized * 0.5f;
			elapsed += Time.deltaTime;
			yield return null;
		}

		piero.CharacterInput.currentAxis = Vector2.zero;

		// Piero uses the ducking anim.
		yield return null;

		piero.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
		piero.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Ducking, 0);
		piero.CharacterInput.Animator.Play(AnimatorHashes.CharacterAnimator.States.Ducking, 1);
		// Input is disabled after starting the ducking state so the scripted animation is not
		// overridden.
		piero.CharacterInput.enabled = false;

		// This frame lets layer 1 report the ducking state before its progress is read.
		yield return null;

		while (piero.CharacterInput.Animator.GetCurrentAnimatorStateInfo(1).normalizedTime < 0.2f)
		{
			yield return null;
		}

		// The line is spoken once layer 1 reaches 20% of the ducking state. The animator then
		// freezes at 60% for the intro card.
		piero.CharacterInput.SayQuote(ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l0_2_bar-01"), 2, true);

		while (piero.CharacterInput.Animator.GetCurrentAnimatorStateInfo(1).normalizedTime < 0.6f)
		{
			yield return null;
		}
		piero.CharacterInput.Animator.speed = 0;

		bool waitIntro = true;

		yield return new WaitForSeconds(0.5f);

		// Clears the quote balloon before the character-intro warning appears.
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();

		// Show intro warning.
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, 
		                                                                      this.gameObject, Vector3.zero, 
		                                                                      () => { waitIntro = false; }, "piero");

		// Undraw.
		while(waitIntro)
		{
			yield return null;
		}
		piero.CharacterInput.Animator.speed = 1;

		// After the intro callback, the ducking animation resumes and is allowed to finish on
		// layer 1 before the controller is swapped.
		while (piero.CharacterInput.Animator.GetCurrentAnimatorStateInfo(1).normalizedTime < 1)
		{
			yield return null;
		}

		// The ducking bool is cleared after the swap, on the new controller.
		piero.ChangeAnimatorController(this.defaultPieroAnimator);
		piero.CharacterInput.Animator.SetBool(AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
		piero.CharacterInput.enabled = true;

		// Transfer controls.
		piero.tag = TagDictionary.PLAYER;
		// piero takes over the player's control mapping and human-player mode, so the same input
		// now drives him.
		piero.CharacterInput.ControlNames = this.playerCharacter.CharacterInput.ControlNames;
		piero.CharacterInput.currentMode = CharacterInput.ControllerMode.HumanPlayer;
		piero.CharacterInput.aimCrosshair = this.playerCharacter.CharacterInput.aimCrosshair;
		piero.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().owner = piero.CharacterInput;
		// The shared crosshair is reparented to piero and recentred before the old character is
		// killed.
		this.playerCharacter.CharacterInput.aimCrosshair.transform.SetParent(piero.transform);
		this.playerCharacter.CharacterInput.aimCrosshair.transform.localPosition = Vector3.zero;
		this.playerCharacter.CharacterInput.KillCharacter();

		// Re-enables the crosshair and its renderer, which DoorApproach hid, and registers it with
		// its new owner.
		piero.CharacterInput.aimCrosshair.gameObject.SetActive(true);
		piero.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().UIRenderer.gameObject.SetActive(true);
		piero.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().RegisterWithOwner();
		piero.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().enabled = true;

		piero.CharacterInput.ForceWalk = true;
		// Subsequent uses of playerObject and playerCharacter in this script now refer to piero.
		// The camera target is then enabled for him.
		this.playerObject = piero.gameObject;
		this.playerCharacter = piero;
		this.EnableCameraCursorTarget(true, true);
		this.playerCharacter.GetComponent<CameraTarget>().mapRenderer = this.mapEngine;	// Don't know why this wasnt set.

		this.scriptedObjects["wallStand"].GetComponent<MapObjectBehaviour>().footArea.enabled = true;
		// A thin 0.1 by 1.55 collider, shifted 0.2 left, is added under door2's foot area. Door2
		// is made non-static and its behaviour is enabled with a 0.2 height offset.
		BoxCollider2D doorCollider = this.scriptedObjects["door2"].GetComponent<MapObjectBehaviour>().footArea.gameObject.AddComponent<BoxCollider2D>();
		doorCollider.size = new Vector2(0.1f, 1.55f);
		doorCollider.offset = new Vector2(-0.2f, 0);
		this.scriptedObjects["door2"].gameObject.isStatic = false;
		this.scriptedObjects["door2"].GetComponent<MapObjectBehaviour>().heightOffset = 0.2f;
		this.scriptedObjects["door2"].GetComponent<MapObjectBehaviour>().enabled = true;
		
		// Shows the fourth intro-credits text to the right of piero's feet, anchored to the new
		// playerObject.
		SingletonMonoBehaviour<GameUI>.instance.root_IntroCredits.ShowText(ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_4_top"),
		                                                                   ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_4_middle"),
		                                                                   ScriptLocalization.Get(Globals.Localization.LocCategories.CREDITS + "introCredits_4_bottom"),
		                                                                   piero.CharacterInput.FootPosition + new Vector3(0.75f, 0.05f, 0),
		                                                                   this.playerObject.transform, Vector2.zero, 2.0f, 1, null, 5, 22, 28);
	}
}
