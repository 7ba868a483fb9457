/*
 * Scripts the opening of a night-time foot level. After base initialization it starts a level-skip
 * listener and a background walker. Unless the level was loaded from a checkpoint, it then plays
 * the player's opening line and waits for the player to reach one of two platform areas. The
 * enemies then walk in and speak, a checkpoint is saved, and the chase begins: the camera zooms
 * out and the enemies go back to their AI. InitialSetup subscribes OnPlayerSpot on every tagged
 * enemy, so being spotted runs a sequence that freezes everyone, zooms on the spotter and restarts
 * the scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SceneScript_e1_l4_intro0_metro : SceneScript
{
	
	public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
	
	Vector3 PlayerStartPosition = new Vector3(-6.77f, -2.86F, 0f);
	/// <summary>
	/// Foot positions recorded in InitialSetup before the enemies are hidden below the background;
	/// EnemyArrival walks them back to these points.
	/// </summary>
	public Dictionary<string, Vector2> enemyStartPos = new Dictionary<string, Vector2>();
	
    #region initializers

	IEnumerator Start()
	{
		yield return Initialize(Globals.SceneType.FootScene);
		
		StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 5));

        StartCoroutine(WalkingLady());

		// A saved checkpoint means this is a restart, so the intro dialogue and the platform wait
		// are skipped and the enemies arrive at once.
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
		{
            yield return IntroConvo();

			yield return WaitActivation();			
		}

		yield return EnemyArrival();
		
		// Started rather than awaited, so Start finishes while the chase runs on its own.
		StartCoroutine(StartChase());
	}



	protected override IEnumerator InitialSetup()
	{
		ForcePlayerGunLock();

		// Stays on until WaitActivation or StartChase clears it.
		playerCharacter.CharacterInput.ForceWalk = true;

		FindObjectsByName(new string[] {"enemy1", "enemy2" });

        // Must run before the repositioning below, or EnemyArrival would walk the enemies to their
        // hidden spot. Dictionary.Add throws if a key is already present.
        enemyStartPos.Add("enemy1", scriptedCharacters["enemy1"].CharacterInput.FootPosition);
        enemyStartPos.Add("enemy2", scriptedCharacters["enemy2"].CharacterInput.FootPosition);

        // Keeps x and drops each enemy 0.5 units below the background's lower edge, out of view
        // until EnemyArrival. The two-argument Vector3 sets z to 0.
        scriptedCharacters["enemy1"].transform.position = new Vector3(scriptedCharacters["enemy1"].transform.position.x, mapEngine.backgroundBounds.bounds.min.y - 0.5f);
        scriptedCharacters["enemy2"].transform.position = new Vector3(scriptedCharacters["enemy2"].transform.position.x, mapEngine.backgroundBounds.bounds.min.y - 0.5f);
        
        // OnMapLeave sets 0.7 when the map is left.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.45f);

        GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);

		// Each enemy with a CharacterInput is scripted, has its gun locked and reports spotting.
		// The inner loop makes every pair ignore each other's collisions, with each pair visited
		// once in each direction. Objects without CharacterInput are skipped.
		foreach (GameObject enemy1 in enemies)
		{
			if (enemy1.GetComponent<CharacterInput>() != null)
			{
				enemy1.GetComponent<CharacterInput>().SwitchToScriptedMode();
				enemy1.GetComponent<CharacterInput>().OnPlayerSpot += OnPlayerSpot;
				enemy1.GetComponent<CharacterInput>().LockGunDraw = true;

                foreach (GameObject enemy2 in enemies)
                {
                    if (enemy1 != enemy2)
                    {
                        if (enemy2.GetComponent<CharacterInput>() != null)
                        {
                            enemy1.GetComponent<CharacterInput>().IgnoreCollision(enemy2.GetComponent<CharacterInput>(), true);
                        }
                    }
                }
			}
		}
		yield return 0;
	}

	protected override void OnMapLeave ()
	{
		base.OnMapLeave ();

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

	#endregion

	#region events
	
	/// <summary>
	/// Each spot event starts a new PlayerSpot_ coroutine.
	/// </summary>
	void OnPlayerSpot(CharacterInput enemy)
    {
		StartCoroutine(PlayerSpot_(enemy));
	}
	
	#endregion
	
	#region sequences
	
	IEnumerator IntroConvo()
	{
		// The player stays scripted until the dialogue's completion callback clears wait, which is
		// polled once per frame.
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		
		yield return new WaitForSeconds(.5f);		
		
		bool wait = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l4_intro0_metro-00"
			}
		},
		delegate ()
		{
			wait = false;
		});

		while (wait)
		{
			yield return 0;
		}
		
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
	}
	
	IEnumerator WaitActivation()
	{
		Rect[] activationAreas = new Rect[2];
		
		// Size is set before center so the rect ends up centred. Area 0 spans x -7 to -5 and y
		// -2.55 to -0.95. Area 1 spans x -6.1 to -5.1 and y -3.95 to -2.65, so the two do not
		// overlap.
		activationAreas[0] = new Rect{size = new Vector2(2f, 1.6f), center = new Vector2(-6f, -1.75f)};
		activationAreas[1] = new Rect{size = new Vector2(1f, 1.3f), center = new Vector2(-5.6f, -3.3f)};
		
        // Polls once per frame until the player's foot position lies inside either area.
        while (!activationAreas[0].Contains(playerCharacter.CharacterInput.FootPosition) && !activationAreas[1].Contains(playerCharacter.CharacterInput.FootPosition))
        {
            // wait for player to reach platform
            yield return 0;
        }
        
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // Foot collision is disabled while GoTo moves the player to the area's centre, and
        // restored once the move completes.
        playerCharacter.CharacterInput.EnableFootCollision(false);
        
        bool wait = true;
		if (activationAreas[0].Contains(playerCharacter.CharacterInput.FootPosition))
		{
			GoTo(playerCharacter, activationAreas[0].center, true, 2f, delegate()
			{
				wait = false;
				// Area 0 faces the player at π/2 (1.5707964), while area 1 faces 0.
				playerCharacter.CharacterInput.SetLookingDirection(1.5707964f);
			});
		}
		else
		{
			GoTo(playerCharacter, activationAreas[1].center, true, 2f, delegate()
			{
				wait = false;
				playerCharacter.CharacterInput.SetLookingDirection(0f);
			});	
		}
		
		while (wait)
		{
			yield return 0;
		}
		
        playerCharacter.CharacterInput.EnableFootCollision(true);
		playerCharacter.CharacterInput.RestoreFromScriptedMode();
		// This clears ForceWalk only on the non-checkpoint path. StartChase clears it on both
		// paths.
		playerCharacter.CharacterInput.ForceWalk = false;
	}
	
	IEnumerator EnemyArrival()
	{
		playerCharacter.CharacterInput.SwitchToScriptedMode();
		
		bool wait = true;
		
		// Places the camera so its left edge sits 0.5 units left of the player and its bottom edge
		// on the background's bottom. For example, with the player at x -6 and a half-width of 4,
		// the centre is at -2.5 and the left edge at -6.5.
		MoveCamera(new Vector2((playerCharacter.transform.position.x - 0.5f) + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
					   		   mapEngine.backgroundBounds.bounds.min.y +  GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y), 1f, delegate(){
					   			wait = false;
					   		   }, 3, false);
		
		while (wait)
            yield return 0;
		
		// Two flags are needed because the two GoTo moves finish independently. The loop below
		// waits for both.
		bool wait2 = true;
		wait = true;
        
        // Lets the enemies climb from below the background without colliding on the way.
        scriptedCharacters["enemy1"].CharacterInput.EnableFootCollision(false);
        scriptedCharacters["enemy2"].CharacterInput.EnableFootCollision(false);

		GoTo(scriptedCharacters["enemy1"], enemyStartPos["enemy1"], true, 3f, delegate()
		{
			wait = false;
        });
		GoTo(scriptedCharacters["enemy2"], enemyStartPos["enemy2"], true, 3f, delegate()
		{
			wait2 = false;
		});
		
		while (wait || wait2)
		{
			yield return 0;
		}

        scriptedCharacters["enemy1"].CharacterInput.EnableFootCollision(true);
        scriptedCharacters["enemy2"].CharacterInput.EnableFootCollision(true);

        playerCharacter.CharacterInput.SetLookingDirection(0f);
		
		// The enemies' lines play only on a first run, but the player's reply below always plays.
		if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
		{
			wait = true;
			
			motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left = false,
					portraitID = "enm01",
					localizedTextID = "sceneScript_e1_l4_intro0_metro-01"
				}
			},
			delegate ()
			{
				wait = false;
			});
			
			while (wait)
			{
				yield return 0;
			}
			
			wait = true;
			
			motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
			{
				new MotionComicRPGConvo.RPGCOnvoData
				{
					left = false,
					portraitID = "enm02",
					localizedTextID = "sceneScript_e1_l4_intro0_metro-02"
				}
			},
			delegate ()
			{
				wait = false;
			}, false, true);		
			
			while (wait)
			{
				yield return 0;
			}
		}
		wait = true;
		
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l4_intro0_metro-03"
			}
		},
		delegate ()
		{
			wait = false;
		});			
		
		while (wait)
		{
			yield return 0;
		}
		
		// Saving here makes a later restart skip both the intro dialogue and the enemies' lines.
		FootSceneInitializer.SaveCheckpoint(playerCharacter.transform.position, 1);
	}

    IEnumerator StartChase()
    {
        // Switching to Native only reads its size. The camera is reset to X2 straight away, and
        // the loop eases from the original size to the Native size.
        float cameraSize_from = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        float cameraSize_to = mapEngine.MapCamera.orthographicSize;
        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);

        float progress = 0;

        while (progress < 1)
        {
            // Progress rises 4.5 per second, so the zoom takes about 0.22 s. Mathf.Lerp clamps
            // progress above 1, and Native is forced exactly afterwards.
            progress += Time.deltaTime * 4.5f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            // Each frame keeps the camera's bottom-left corner pinned to the background's
            // bottom-left as its size changes.
            mapEngine.SnapToPosition(new Vector2(mapEngine.backgroundBounds.bounds.min.x + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.x,
                                                 mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y));
            yield return 0;
        }

        mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);

        EnableCameraCursorTarget();

        playerCharacter.CharacterInput.ForceWalk = false;
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        yield return new WaitForSeconds(.5f + .05f);

		GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
		
		foreach (GameObject enemy1 in enemies)
		{
			if (enemy1.GetComponent<CharacterInput>() != null)
			{				
				// Enemies are handled one at a time. Each one waits until its current movement
				// path is null before patrol resumes, so later enemies wait on earlier ones.
				enemy1.GetComponent<CharacterInput>().RestoreFromScriptedMode();

                while ( enemy1.GetComponent<CharacterInput>().AIBrain.CurrentMovementPath != null )
                {
                    yield return 0;
                }
                                
                enemy1.GetComponent<CharacterInput>().RestoreLastPatrol();
			}
		}
    }

	IEnumerator PlayerSpot_(CharacterInput enemy)
	{
		GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
		
		foreach (GameObject enemy1 in enemies)
		{
			if (enemy1.GetComponent<CharacterInput>() != null)
			{				
				enemy1.GetComponent<CharacterInput>().SwitchToScriptedMode();
				// Aims every enemy at the player's position at the moment of the spot. The aim
				// does not follow the player afterwards.
				enemy1.GetComponent<CharacterInput>().SetAimTarget(playerCharacter.transform.position);
			}
		}

		mapEngine.ShakeCamera(2, .75f);
        GameUI.instance.root_Overlay.FlashScreen(Color.white, 1f);

        // Control is taken only after any vault ends, and the axis is zeroed so the player stops
        // moving.
        while (playerCharacter.CharacterInput.IsVaulting)
        {
            yield return 0;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;

        yield return new WaitForSeconds(1f);

		float cameraSize_from = mapEngine.MapCamera.orthographicSize;
		// Setting X2 here only reads its size. The first lerp frame then returns the camera close
		// to its previous size and eases toward X2 over about 0.5 s, following the spotting enemy.
		mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.X2);
		float cameraSize_to = mapEngine.MapCamera.orthographicSize;

		float progress = 0;

		bool waitConvo = true;
		motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
		{
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID = "piero",
				localizedTextID = "sceneScript_e1_l1_0_ringhiera-20"
			}
		},
		delegate ()
		{
			waitConvo = false;
		});
		
		EnableCameraCursorTarget(false);

		while (progress < 1)
        {
			mapEngine.SetTarget(enemy.transform.position);
			progress += Time.deltaTime * 2f;
            mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            yield return 0;
        }

		// The quote appears while the player's dialogue, already shown above, is still open. The
		// scene waits for that dialogue to close before fading.
		enemy.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l4_intro0_metro-04"), 4f, true);
		
		while (waitConvo)
		{
			yield return 0;
		}

		GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.7f);
		
		yield return new WaitForSeconds(1.5f);

		// StopAllCoroutines halts every coroutine this script started, including WalkingLady and
		// any chase loop.
		FootSceneInitializer.instance.RestartCurrentScene(false);
        StopAllCoroutines();
	}

    /// <summary>
    /// Fa camminare una signora sullo sfondo verso destra finche' non supera il bordo dello sfondo,
    /// poi la disattiva.
    /// </summary>
    IEnumerator WalkingLady()
    {
        // The object is looked up only if it is not already registered. If the lookup fails, the
        // second check ends the coroutine without moving anything.
        if (!scriptedObjects.ContainsKey("walkingLady"))
        {
            FindObjectByName("walkingLady", "walkingLady");
        }
        if (scriptedObjects.ContainsKey("walkingLady"))
        {
            // Moves the object one unit per second until it is two units past the background's
            // right edge.
            while (scriptedObjects["walkingLady"].transform.position.x < mapEngine.backgroundBounds.bounds.max.x + 2)
            {
                scriptedObjects["walkingLady"].transform.Translate(Vector2.right*Time.deltaTime);
                yield return 0;
            }
            scriptedObjects["walkingLady"].gameObject.SetActive(false);
        }
    }
	
	#endregion
}
