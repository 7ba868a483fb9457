using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using MapEngine.Serialization;
using MapEngine.ScriptManager;
using Globals;

#pragma warning disable 0618

// Used to spawn characters on trigger, this will overwrite the CharacterInput
// and allow for replacing this with a different script
// This script will be destroyed after spawning
[ExecuteInEditMode]
[MapSerialization (MapSerialization.MapSerializationType.CharacterSpawner)]
public class CharacterSpawner : MonoBehaviour 
{
	// Notified when a new character is created tied to this spawner instance
	public System.Action<GameCharacter> OnSpawn;


	public GameCharacter characterPrefab;
	public CharacterData characterData;
	
	// Delay before actually spawning this character
	public float spawnDelay;
	public bool waitDeath;

	// Wait trigger before spawning
	public bool triggered;
	// This cariable is used at runtime to know when the trigger has been actually set by the
	// trigger. Hence, don't use this externally but always use triggered variable
	private bool triggerSet;

	// Immediately draw gun, avoid quick-draw sequence
	public bool gunAlreadyDrawn;
	
	// Aware of the player immediately? Used for forcedMovement characters where
	// external forces may block the progress of an enemy
	public bool alreadyAwareOfPlayer;

	public bool permanent;

	
	#region Quantity and control mode
	
	// How many characters to spawn
	public int spawnCount = 1;
	// What a control mode each character has;
	// npc characters wont inherit spawnAngle and characterName and the
	// spawned character is not childed under the map environment (hence don't get removed 
	// when loading a new only partial map level

	// Player --> the new character will be the only one available and will be childed under
	// the MapEnvironment, the previous (if any) player will be destroyed
	//
	// Dummy --> AI is disabled but the character can be controlled by an external script
	
	// Boss --> The character is a boss and will batch enemies granted by basic enemies,
	// this only exists in the SpawnedCharacters list, W/o using it, it's the same as enemy
	
	// AI --> Same as Enemy, but don't call registerKill when hp reaches 0
	
	// HumanPlayer & NonHumanPlayer are deprecated
	public CharacterInput.ControllerMode controllerMode = CharacterInput.ControllerMode.AI;

	#endregion
	
	// Minimum difficulty to allow spawning of this character
	public int minimumDifficulty;

	// Rotation angle offset of the character as it's spawned
	// Defaults to 180 (facing down)
	public float spawnAngle = 180;

	// Used in Editor only when editing spawner preview to actually see how the character is going
	// to look like under an idle rotation
	[HideInInspector]
	public float idleRotationAngle = 90;
	
	// If left to empty then the script will use the prefab name
	public string characterName = "Character";

	// Character tag to use in place of the default one associated to this control type
	// (NOTE: Dosen't change targetable tags for proper AI work)
	public string tagOverride;

	// Character behaviour to use as default behaviour
	public ArtificialIntelligence.DataStructures.MovementBehaviours startingBehaviour;
	
	// Characters actually spawned
	public List<GameCharacter> SpawnedCharacters { get; set; }
	
	// How many characters remains to be spawned
	public int RemainingSpawns
	{
		get 
		{
			// Clamped at zero because spawnCount can be changed after characters have spawned.
			return Mathf.Max (spawnCount - SpawnedCharacters.Count, 0);
		}
	}
	
	// False when there is no more character alive
	public bool SomeoneStillAlive
	{
		get 
		{
			for (int i = 0; i < SpawnedCharacters.Count; i ++)
				if (SpawnedCharacters[i].Health.HitPoints > 0)
					return true;
			
			return false;
		}
	}
	
	// Number of characters spawned alive
	public int AliveCount
	{
		get 
		{
			int count = 0;
			for (int i = 0; i < SpawnedCharacters.Count; i ++)
				if (SpawnedCharacters[i].Health.HitPoints > 0)
					count ++;
			
			return count;
		}
	}

	public int CheckpointIndex { get; set; }

	private void Awake ()
	{
		// Created in Awake so SpawnSingle and the count properties work before Start runs.
		SpawnedCharacters = new List<GameCharacter> ();
		
		// Disable the visual preview of this character (only used in editor)
		if (Application.isPlaying)
			transform.Find ("Preview").gameObject.SetActive (false);
	}
	
	private IEnumerator Start ()
	{
		// ExecuteInEditMode also runs Start in the editor, where nothing should be spawned.
		if (!Application.isPlaying)
			yield break;

		// Spawn a character only if we got the right difficulty
		if (minimumDifficulty > 0)
		{
			GameSettings.DifficultyLevel difficulty = GameSettings.DIFFICULTY;
			
			// If Fusion mode & Footsteps-Scene are enabled skip difficulty to harder settings for non-posible difficulties
			if(FindObjectOfType<PlayerSidekickSpawner>() != null || FootSceneInitializer.EnableSidekickSpawner ||
			   (SingletonMonoBehaviour<FootSceneInitializer>.instance != null && SingletonMonoBehaviour<FootSceneInitializer>.instance.forceSidekick))
			{
				// Moves up one difficulty step but never into the last enum value; e.g. with 5
				// levels the index stops at 3.
				int index = System.Array.IndexOf(System.Enum.GetValues(typeof(GameSettings.DifficultyLevel)), GameSettings.DIFFICULTY);
				
				if(index < System.Enum.GetValues(typeof(GameSettings.DifficultyLevel)).Length - 2)
					index++;

				difficulty = (GameSettings.DifficultyLevel)System.Enum.GetValues(typeof(GameSettings.DifficultyLevel)).GetValue(index);
			}
			
			// Compares the enum's underlying integer with minimumDifficulty, so the enum order
			// matters.
			if ((int)difficulty < minimumDifficulty)
				yield break;
		}

		// Wait for trigger to be ON
		if (triggered)
		{
			// Clearing triggered from outside also ends the wait and lets the spawn go ahead.
			while (!triggerSet && triggered)
				yield return null;
			
			// Reset trigger
			triggerSet = false;
		}

		// With a single spawn the delay comes first; with several it is applied only between
		// spawns.
		if (spawnCount <= 1)
			yield return new WaitForSeconds (spawnDelay);

		// Player cannot have multiple clones (only one player character is allowed)
		if (controllerMode == CharacterInput.ControllerMode.HumanPlayer)
		{
			// Only the HumanPlayer mode is guarded; a player already in the scene cancels this
			// spawner entirely.
			if (GameObject.FindGameObjectWithTag (TagDictionary.PLAYER) != null)
			{
				// Kill myself and create nothing
				Destroy (gameObject);
				yield break;
			}
			else
				// Do not spawn multiple players
				spawnCount = 1;
		}

		// Make sure count is not zero or negative
		if (spawnCount < 1)
			spawnCount = 1;

		for (int i = 0; i < spawnCount; i ++)
		{
			// Spawn one character
			GameCharacter character = SpawnSingle ();

			// if to spawn next character only when character is not active anymore
			while (waitDeath && (character.CharacterInput.enabled || character.Health.HitPoints > 0))
				yield return null;

			if (i < spawnCount - 1)
				yield return new WaitForSeconds (spawnDelay);
		}

		// Kill the spawner prefab playing this script
		Destroy (gameObject);
	}

	private void Update ()
	{
		// Update visual spawner preview
		if (!Application.isPlaying && characterData != null)
			transform.Find ("Preview").GetComponent<SpriteRenderer> ().sprite = characterData.defaultImage;
	}
	
	public GameCharacter SpawnSingle ()
	{
		// Spawn a character at the given position
		GameCharacter instantiatedCharacter = Instantiate (characterPrefab) as GameCharacter;
		
		// Null when SpawnSingle is called before Awake, e.g. in the editor.
		if (SpawnedCharacters != null)
			SpawnedCharacters.Add (instantiatedCharacter);

		instantiatedCharacter.renderer_top.sprite = characterData.defaultImage;

		// Parent character under this game object
		instantiatedCharacter.transform.parent = transform.parent;
		instantiatedCharacter.transform.localScale = Vector3.one;
		instantiatedCharacter.transform.position = transform.position;
		instantiatedCharacter.name = characterName;
		instantiatedCharacter.spawnerPosition = transform.position;
		instantiatedCharacter.OriginatingSpawner = this;

		// Make sure to copy over name of a character in case they need to be removed later
		if (GetComponent<ScriptUniqueID> () != null)
		{
			ScriptUniqueID id = instantiatedCharacter.GetComponent<ScriptUniqueID> ();
			if (id == null)
				id = instantiatedCharacter.gameObject.AddComponent<ScriptUniqueID> ();
			// The ID moves from the spawner to the character; clearing it first avoids two objects
			// holding the same ID.
			string _id = GetComponent<ScriptUniqueID> ().id;
			GetComponent<ScriptUniqueID> ().ClearID ();
			id.SetUniqueID (_id);
		}

		// Load character data
		instantiatedCharacter.LoadData (characterData);

		// If the character can have multiple behaviours select the starting one chosen by the user
		if (instantiatedCharacter.CharacterInput.AIBrain != null)
		{
			// Both are set so the character returns to this behaviour as its default.
			instantiatedCharacter.CharacterInput.AIBrain.MovementBehaviour = startingBehaviour;
			instantiatedCharacter.CharacterInput.AIBrain.DefaultMovementBehaviour = startingBehaviour;

			// If the character starting behaviour is an idle stance rotation start automatically performing idle rotation pattern
			if (startingBehaviour == ArtificialIntelligence.DataStructures.MovementBehaviours.IdleRotation)
				instantiatedCharacter.CharacterInput.StartCoroutine (instantiatedCharacter.CharacterInput.InPlaceIdleRotation (5.0f, idleRotationAngle));

			// Set forced awareness of character if we are already aware of player position
			if (alreadyAwareOfPlayer || startingBehaviour == ArtificialIntelligence.DataStructures.MovementBehaviours.SeekEnemy)
			{
				// A character starting on SeekEnemy without alreadyAwareOfPlayer gets a partial
				// awareness of 0.75 instead of 1.
				if(GameObject.FindGameObjectWithTag(TagDictionary.PLAYER) != null && GameObject.FindGameObjectWithTag (TagDictionary.PLAYER).GetComponent<GameCharacter> () != null)
				{
					if (alreadyAwareOfPlayer)
						instantiatedCharacter.CharacterInput.AIBrain.AwarnessMap[GameObject.FindGameObjectWithTag (TagDictionary.PLAYER).GetComponent<GameCharacter> ().GetInstanceID ()] = 1.0f;
					else
						instantiatedCharacter.CharacterInput.AIBrain.AwarnessMap[GameObject.FindGameObjectWithTag (TagDictionary.PLAYER).GetComponent<GameCharacter> ().GetInstanceID ()] = 0.75f;
				}
			}
		}

		// Assign control type
		CharacterInput characterInput = instantiatedCharacter.GetComponent<CharacterInput> ();

		if (characterInput != null)
		{
			characterInput.currentMode = controllerMode;
			// Also stores the mode as the saved one, so a later restore does not revert it.
			characterInput.ForceSavedMode (controllerMode);
			CameraTarget cameraTarget = characterInput.GetComponent<CameraTarget> ();
			// Throws if the prefab has no CameraTarget.
			cameraTarget.enabled = controllerMode == CharacterInput.ControllerMode.HumanPlayer;

			// Set looking angle
			// Set character immediately looking at starting direction
			characterInput.SetLookingDirection (spawnAngle * Mathf.Deg2Rad, true);

			if (controllerMode != CharacterInput.ControllerMode.HumanPlayer)
			{
				// Non-players have no crosshair; aimCrosshair stays null afterwards, so later code
				// must not use it.
				Destroy (characterInput.aimCrosshair.gameObject);
				characterInput.aimCrosshair = null;

				// NPC characters have a different tag (controlled by JoystickMapVes which assignes character tags based on controlled
				// player number settings)
				if (string.IsNullOrEmpty (tagOverride))
					characterInput.gameObject.tag = TagDictionary.ENEMY;
				else
					characterInput.gameObject.tag = tagOverride;

				// In harder difficulty settings NPC have increased accuracy preset
				if (GameSettings.DIFFICULTY >= GameSettings.DifficultyLevel.HARDEST_LV1)
				{
					// Arena scenes keep the normal tuning even on the hardest difficulties.
					if(SingletonMonoBehaviour<FootSceneInitializer>.instance == null || !SingletonMonoBehaviour<FootSceneInitializer>.instance.IsArena)
					{
						// Minimum aiming precision
						instantiatedCharacter.CharacterInput.aimPrecision = Mathf.Max (instantiatedCharacter.CharacterInput.aimPrecision, 0.9f);
						// speed up melee enemies
						if(characterData.weaponData != null)
						{
							if(characterData.weaponData.bulletType == BulletManager.BulletType.Melee || characterData.weaponData.bulletType == BulletManager.BulletType.MeleeInstantKill)
							{
								// 20% faster for melee spawns
								instantiatedCharacter.CharacterInput.speed *= 1.2f; 
							}
						}
					}
				}
			}
			else
			{
				// The check runs before this character is tagged, so it only finds players that
				// were already present.
				if (GameObject.FindGameObjectWithTag (TagDictionary.PLAYER) != null)
					if (string.IsNullOrEmpty (tagOverride) || tagOverride != TagDictionary.PLAYER_SIDEKICK)
						Debug.LogWarning ("Multiple players detected!!!");

				// Detect map renderer
				cameraTarget.mapRenderer = GameObject.FindObjectOfType<MapRenderer> ();
				// Player has a specific tag - Not needed with Fusion Mod/Games
				if(string.IsNullOrEmpty (tagOverride))
				{
					characterInput.gameObject.tag = TagDictionary.PLAYER;
				}
				else
				{
					characterInput.gameObject.tag = tagOverride;
				}
				
				// register with the player aim scope
				characterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().RegisterWithOwner();
				
				// register instance id as current player id.
				Globals.Globals.currentPlayerInstanceID = instantiatedCharacter.GetInstanceID();
				

				// Disable camera tracking of player when sidekick is spawned
				cameraTarget.enabled = !characterInput.CompareTag (TagDictionary.PLAYER_SIDEKICK);


				// Snap map renderer to player position at this time
				if (cameraTarget.mapRenderer != null && cameraTarget.enabled)
				{
					cameraTarget.mapRenderer.SnapToPosition (characterInput.transform.position);
					if (characterInput.GetComponent<CameraTarget> () != null)
						characterInput.GetComponent<CameraTarget> ().Target = characterInput.transform.position;
				}

				// Assign boundaries method execution on bounds change to keep player inside the specified bounds
				if (FindObjectOfType<MapRenderer> () != null)
					FindObjectOfType<MapRenderer> ().OnBoundsChange += characterInput.ReEnterBoundaries;

				// In harder difficulty settings players have shorter invulnerability window
				if (GameSettings.DIFFICULTY >= GameSettings.DifficultyLevel.HARDEST_LV1)
				{
					if(SingletonMonoBehaviour<FootSceneInitializer>.instance == null || !SingletonMonoBehaviour<FootSceneInitializer>.instance.IsArena)
					{
						// Set after LoadData, so it overrides the value from the character data.
						instantiatedCharacter.Health.InvulnerabilityWindow = 0.22f;
					}
				}
			}

			// Draw gun immediately
			if (gunAlreadyDrawn)
				characterInput.DrawGun (null, true);
		}

		// Register death event to track kills during this level
		instantiatedCharacter.Health.OnDeath += instantiatedCharacter.RegisterKill;

		if (OnSpawn != null)
			OnSpawn (instantiatedCharacter);

		return instantiatedCharacter;
	}

	public void SetTrigger ()
	{
		// Consumed once by Start, which resets it after the wait.
		triggerSet = true;
	}
}
