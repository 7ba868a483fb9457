using UnityEngine;
using System.Collections;
using MapEngine.Serialization;

/// <summary>
/// Sets up the on-foot scene: optional prelude comic, then level load, checkpoint restore, powerup
/// hiding and sidekick handling. The static fields outlive scene reloads, so they carry progress
/// across RestartCurrentScene.
/// </summary>
public class FootSceneInitializer : SingletonMonoBehaviour<FootSceneInitializer>
{
	//NOTE: remember to toggle the EnableSidekickSpawner flag in order to spawn a sidekick

	/// <summary>
	/// This is the level asset that is loaded by the FS Initializer by default. An
	/// override set through SetLevelLoadOverride replaces it.
	/// </summary>
	public TextAsset levelToLoad;
	/// <summary>
	/// Consumed once by InitializeMapRenderer and then cleared, so it applies to one load only.
	/// </summary>
	private static TextAsset levelToLoadOverride = null;

	[System.Serializable]
	public struct SidekickSpawnerData
	{
		public string id;
		public PlayerSidekickSpawner spawner;
	}
	/// <summary>
	/// Entry 0 is the default spawner when no id matches the level name; an empty array throws when
	/// a sidekick is spawned.
	/// </summary>
	public SidekickSpawnerData[] sidekickSpawner;
	
	public static LevelDataClass lastLoadedLevel = null;
	/// <summary>
	/// The starting position of the last loaded level
	/// </summary>
	public static Vector3? lastLoadedLevel_StartingPosition = null;
	/// <summary>
	/// The starting position of the last checkpoint hit in the last loaded level
	/// </summary>
	public static Vector3? LastLoadedLevel_CheckpointPosition { get; private set; }
	public static int LastLoadedLevel_CheckpointIndex { get; private set; }

	/// <summary>
	/// Powerups are keyed by world position, so two powerups at the same position count as one.
	/// </summary>
	public static System.Collections.Generic.HashSet<Vector3> lastLoadedLevel_PickedPowerups = new System.Collections.Generic.HashSet<Vector3>();

	public MapRenderer mapEngine;
	public MotionComic.MotionComicController comicEngine;

	public bool skipPrelude;
	/// <summary>
	/// Static so a scene reload does not replay the prelude; RestartCurrentScene(true) and
	/// SetLevelLoadOverride reset it.
	/// </summary>
	private static bool preludeAlreadyShown = false;
	private static MotionComic.MotionComicData preludeToShowOverride = null;
	public MotionComic.MotionComicData preludeData;
	private bool registeredWithMotionComicCompletion;

	public static string LoadedLevel_Title {
		get;set;
	}
	public static string LoadedLevel_Subtitle {
		get;set;
	}

	public static bool EnableSidekickSpawner = false;
	
	public bool forceSidekick;
	
	public System.Action OnReturnToMenu;
	
	public bool IsArena { get; set; }
	
	IEnumerator Start()
	{
		//Set UI
		bool waitUI = true;
		// Waits for the UI callback before anything else, since the map load callbacks show an
		// overlay through GameUI.
		GameUI.LoadUI(GameUI.UIMode.RoamScene, this, () => waitUI = false);
		while (waitUI)
			yield return null;
		
		//Check if there is a prelude to show first.
		//if this is not the first time back to the foot scene, there is no need to show the prelude.
		bool showPrelude = false;
		if(!skipPrelude && !preludeAlreadyShown)
		{
			if(preludeData!= null  || preludeToShowOverride != null )
			{
				// With a level override set, the prelude plays only if an override prelude came
				// with it.
				if(levelToLoadOverride == null || (preludeToShowOverride != null && !preludeAlreadyShown) )
				{
					if ( comicEngine != null )
					{
						if(preludeToShowOverride != null)
						{
							preludeData = preludeToShowOverride;
							preludeToShowOverride = null;
						}

						if(preludeData != null)
						{
							comicEngine.Initialize(preludeData, MotionComic.MotionComicController.MotionComicOnScreenMode.StandAlone, Color.black, forceAudioOn: true);
							// The map is loaded only after the comic completes; without this
							// handler a prelude run never loads a level.
							comicEngine.OnCompletion += InitializeMapRenderer;
							registeredWithMotionComicCompletion = true;
						}

						preludeAlreadyShown = true;
						showPrelude = true;
					}
					// Without a comic engine the prelude is skipped and the map loads at once.
				}
			}
		}

		if(!showPrelude)
		{
			//disable comics, was previously enabled
			if (comicEngine != null && comicEngine.rootObject.gameObject.activeSelf)
				comicEngine.rootObject.gameObject.SetActive(false);
			InitializeMapRenderer();
		}

		//Initialize sessionmanagement if not initialized automatically
		if ( SessionManagement.GameFlow.CurrentSession == null)
			SessionManagement.GameFlow.StartNewGame();
		
		forceSidekick = false;
		yield return null;
	}

	public void RestartCurrentScene(bool reset = false)
	{
		// Resets a paused or slowed timeScale before reloading, since it survives scene loads.
		Time.timeScale = 1f;
		if(reset)
		{
			skipPrelude = false; //set this variable as false in order make the prelude show again
			preludeAlreadyShown = false;
			
			lastLoadedLevel_StartingPosition = null;
			LastLoadedLevel_CheckpointPosition = null;
			LastLoadedLevel_CheckpointIndex = 0;
		}

		UnityEngine.SceneManagement.SceneManager.LoadScene("FootScene");
	}
	
	void InitializeMapRenderer()
	{
		// Registered on every call; OnDestroy removes it once per instance.
		WarpZone.OnPlayerWarpCompleted += OnPlayerWarpCallback;

		//Initialize renderer
		if ( mapEngine!= null)
		{
			mapEngine.OnMapLoadBegin += MapLoadBeginCallback;
			mapEngine.OnMapLoadFinish += MapLoadFinishnCallback;

			if(levelToLoadOverride != null)
			{
				levelToLoad = levelToLoadOverride;
				levelToLoadOverride = null;
			}
			// A previously loaded level wins over levelToLoad, so warps and restarts reload the
			// same map by its name under Resources.
			if(lastLoadedLevel != null)
			{
				string path = MapEngine.Serialization.PathNames.UniformSlashes("Serialized\\LevelData/" + lastLoadedLevel.levelName, '/');
				TextAsset serializedLevelAssetToLoadForced = Resources.Load<TextAsset >(path);
				if(serializedLevelAssetToLoadForced != null)
					mapEngine.BeginLoadRoutine(serializedLevelAssetToLoadForced);
			}
			else if (levelToLoad != null)
				mapEngine.BeginLoadRoutine(levelToLoad);
		}

		if(registeredWithMotionComicCompletion)
		{
			registeredWithMotionComicCompletion = false;
			// Unhooked so a later completion of the comic does not load the map a second time.
			comicEngine.OnCompletion -= InitializeMapRenderer;
		}
	}

	
	void MapLoadBeginCallback(LevelDataClass data)
	{
		this.IsArena = data.isArena;
	}

	
	void MapLoadFinishnCallback(LevelDataClass data, bool success)
	{
		// Stored even when success is false.
		lastLoadedLevel = data;

		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.WipeScreenOut, Color.white);
		
		
		//Look for the player. Use controller type 0 just in case
		GameObject player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
		// Spawner positions are only adjusted when no player object exists yet.
		if(player == null)
		{
			CharacterSpawner [] spawners = mapEngine.objectsRoot.GetComponentsInChildren<CharacterSpawner >();
			for(int i=0; i<spawners.Length; i++)
			{
				if (spawners[i].controllerMode == CharacterInput.ControllerMode.HumanPlayer)
				{
					// A checkpoint beats the level start; the start position is ignored when the
					// level forces its own respawn point.
					if (LastLoadedLevel_CheckpointPosition != null)
						spawners[i].transform.position = LastLoadedLevel_CheckpointPosition.GetValueOrDefault();
					else if(lastLoadedLevel_StartingPosition != null && !data.forceRespawnPosition)
						spawners[i].transform.position = lastLoadedLevel_StartingPosition.GetValueOrDefault();
				}
				else if ( (LastLoadedLevel_CheckpointPosition != null) && spawners[i].CheckpointIndex > 0 && LastLoadedLevel_CheckpointIndex >= spawners[i].CheckpointIndex )
				{
					spawners[i].StopAllCoroutines();
					spawners[i].enabled = false;
				}
			}
		}
		
		PickablePowerup[] pickables = mapEngine.objectsRoot.GetComponentsInChildren<PickablePowerup>();
		for(int i=0; i<pickables.Length; i++)
		{
			// Hidden only if picked before and tied to a checkpoint at or before the saved one;
			// without a checkpoint every powerup shows again.
			if((LastLoadedLevel_CheckpointPosition != null) &&
			   lastLoadedLevel_PickedPowerups.Contains(pickables[i].transform.position) &&
			   pickables[i].CheckpointIndex > 0 &&
			   LastLoadedLevel_CheckpointIndex >= pickables[i].CheckpointIndex )
			{
				pickables[i].gameObject.SetActive(false);
			}

			// Records picks by position so a later restore at a checkpoint can hide them.
			pickables[i].OnTrigger += (GameObject obj, PickablePowerup pUp, bool picked) => 
			{
				if(picked)
					lastLoadedLevel_PickedPowerups.Add(pUp.transform.position);
			};
		}

		if((EnableSidekickSpawner || forceSidekick) &&
		   GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) == null)
		{
			PlayerSidekickSpawner sideSpawn = FindObjectOfType<PlayerSidekickSpawner>();
			//player not found
			if(sideSpawn == null) 
			{
				//Instantiate stuff
				PlayerSidekickSpawner objectToSpawn = sidekickSpawner[0].spawner;

				string levelName = string.Empty;
				if(lastLoadedLevel != null)
					levelName = lastLoadedLevel.levelName;
				else if(levelToLoad != null)
					levelName = levelToLoad.name;

				if(!string.IsNullOrEmpty(levelName))
				{
					for(int i=0; i<sidekickSpawner.Length; i++)
					{
						// The last matching id wins.
						if(levelName == sidekickSpawner[i].id)
							objectToSpawn = sidekickSpawner[i].spawner;
					}
				}

				sideSpawn = GameObject.Instantiate(objectToSpawn) as PlayerSidekickSpawner;
				if(LastLoadedLevel_CheckpointPosition != null)
					sideSpawn.transform.position = LastLoadedLevel_CheckpointPosition.GetValueOrDefault();

				// Without a control suffix for the sidekick tag, the spawner waits for a second
				// player to press input.
				sideSpawn.waitPlayerInput = (string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK )));
				sideSpawn.ForbiddenZone = data.forbidSecondPlayer;
			}
			//player found
			else
			{
				sideSpawn.waitPlayerInput = false;
				// An existing spawner is disabled in levels that forbid a second player.
				sideSpawn.enabled = (!data.forbidSecondPlayer);
				sideSpawn.ForbiddenZone = data.forbidSecondPlayer;
				
				sideSpawn.waitRespawn = false;
				
				if(LastLoadedLevel_CheckpointPosition != null )
					sideSpawn.transform.position = LastLoadedLevel_CheckpointPosition.GetValueOrDefault();
			}
		}
		//No sidekick to spawn, but we have a sidekick in the current session, check if we should disable it or not
		else if(GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null)
		{
			if(data.forbidSecondPlayer == true)
			{
				PlayerSidekickSpawner spawner = FindObjectOfType<PlayerSidekickSpawner>();
				if(spawner != null)
					spawner.ForbiddenZone = data.forbidSecondPlayer;

				// Removes an existing sidekick when the new level forbids a second player.
				PlayerSidekickSpawner.KillSidekick(silent: true, releaseControlInterface: false, allowRejoin: true);
			}
		}

		//Since the whole world now flows in terms of time I need to bring the timeScale to the default.
		if(Time.timeScale < 1f)
			Time.timeScale = 1f;
		
		AnalyticsManager.SendMilanoirEvent_ScenarioLoaded(data.levelName,
		                                                  CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER),
		                                                  CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK));

		StatsAndAchievements.StatsHelper.ResetSentenzaCombo();
	}
	
	void OnPlayerWarpCallback(string fromID, string toID, WarpZone.WarpMode warpMode, Vector3 warpPosition)
	{
		if(warpMode == WarpZone.WarpMode.LoadMap)
		{
			// A map-loading warp starts a new level: the warp point becomes the start, and the
			// checkpoint and picked powerups are cleared.
			lastLoadedLevel_StartingPosition = warpPosition;
			LastLoadedLevel_CheckpointPosition = null;
			LastLoadedLevel_CheckpointIndex = 0;
			lastLoadedLevel_PickedPowerups.Clear();

			//if a sidekick exists, move it to the warp position of the loaded level.
			GameObject sidek = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK);
			if(sidek != null)
			{
				sidek.transform.position = warpPosition;
			}
		}
	}

	/// <summary>
	/// Clears lastLoadedLevel so the override asset is loaded instead of reloading the last level
	/// by name. A null prelude marks the prelude as shown, so none plays.
	/// </summary>
	public static void SetLevelLoadOverride(TextAsset levelAsset, MotionComic.MotionComicData prelude = null)
	{
		levelToLoadOverride = levelAsset;
		preludeToShowOverride = prelude;
		lastLoadedLevel = null;
		//It's null so there is no prelude, otherwise go on
		preludeAlreadyShown = prelude == null;
	}

	/// <summary>
	/// Index is compared against spawner and powerup CheckpointIndex on reload; pass increasing
	/// values along the level.
	/// </summary>
	public static void SaveCheckpoint(Vector3 position, int index)
	{
		LastLoadedLevel_CheckpointPosition = position;
		LastLoadedLevel_CheckpointIndex = index;
	}

	public static void ClearCheckpoint()
	{
		LastLoadedLevel_CheckpointPosition = null;
		LastLoadedLevel_CheckpointIndex = 0;
	}
	
	void OnDestroy()
	{
		if(mapEngine != null)
		{
			mapEngine.OnMapLoadBegin -= MapLoadBeginCallback;
			mapEngine.OnMapLoadFinish -= MapLoadFinishnCallback;
		}

		WarpZone.OnPlayerWarpCompleted -= OnPlayerWarpCallback;
	}
}
