using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ArtificialIntelligence.Runtime;
using MotionComic;

//! Class that manages game pausing.
/*! 
Pause click can be detected in two ways: 1) using GetButtonDown based on controllers; or 2) calculate the presses manually.
Calculation mode exists because we found out that fullscreen mode has problems with Input.GetButtonDown.
*/
public class PauseManager: MonoBehaviour {

	//! [Deprecated] The Activation mode.
	public enum ActivationMode { 
		//! \deprecated [Deprecated] GetButtonDown means we will rely in Rewired Player's GetButtonDown.
		GetButtonDown, 

		//! \deprecated [Deprecated] TimedClick means that the button has to be clicked in a short amount of time.
		TimedClick 
	};

	//! Maximum press duration (in seconds) that still counts as a click in TimedClick mode.
	public const float BUTTON_CLICK_MAXTIME = 0.3f;

	//! Minimum press duration (in seconds) that counts as a click in TimedClick mode.
	public const float BUTTON_CLICK_MINTIME = 0.01f;

	//! [DEPRECATED] Activation mode of pausing. 
	/*! \deprecated It's unclear if the game really needs the TimedClick Activation mode? It seems we'll use GetButtonDown (in normal mode) based on controllers lately*/
	public ActivationMode activationMode;

	/// <summary>
	/// The iternal timer for checking whether button is clicked in a short amount of time or pressed down for
	/// certain amount of time.
	/// </summary>
	private float timer_buttonPress = 0;

	/// <summary>
	/// Name of the player who calls the pausing (or tries to call it).
	/// </summary>
	private string callingPlayer = null;

	/// <summary>
	/// The key for matching the input name in Rewired Player (and Input Manager).
	/// </summary>
	private readonly string CONTROLLER_NAME_PAUSE_BUTTON = "Pause";

	//! A dictionary saving a bunch of disabled character input controllers.
	/*! Key is the disabled character input and value is false. 
	if a new dictionary enty is added because one character input is disabled, the value will be false and the corresponding dict key is not in the 
	character input status dictionary because it's 
	*/
	private Dictionary<CharacterInput, bool> characterInputStatus;

	/// <summary>
	/// Gets a value indicating whether pausing is processing or not.
	/// </summary>
	/// <value><c>true</c> if pausing processing; unfinished yet; <c>false</c> otherwise.</value>
	public bool Pausing { 
		get; private set;
	}

	/// <summary>
	/// Gets a value indicating whether the game is paused.
	/// </summary>
	/// <value><c>true</c> if paused; otherwise, <c>false</c>.</value>
	public bool Paused { 
		get; private set;
	}

	// Update is called once per frame
	void Update () {
		
		bool pauseGame = false;


		// Once paused, the press always takes the GetButtonDown branch, so unpausing never uses
		// the timed click.
		if (activationMode == ActivationMode.GetButtonDown || Paused) {
			if (activationMode == ActivationMode.GetButtonDown) {
				foreach (Rewired.Player player in Rewired.ReInput.players.Players) {
					if (player.GetButtonDown(CONTROLLER_NAME_PAUSE_BUTTON)) {
						// Any Rewired player not named "PlayerSidekick" is treated as the main
						// player.
						if (player.name == "PlayerSidekick")
							callingPlayer = Globals.TagDictionary.PLAYER_SIDEKICK;
						else
							callingPlayer = Globals.TagDictionary.PLAYER;
						if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag (callingPlayer))) {
							pauseGame = true;
							if (callingPlayer == Globals.TagDictionary.PLAYER_SIDEKICK) {
								// A sidekick press is ignored while the sidekick is in a forbidden
								// zone or is script controlled.
								if ((FindObjectOfType<PlayerSidekickSpawner>() != null && FindObjectOfType<PlayerSidekickSpawner>().ForbiddenZone) 
									|| (PlayerSidekickSpawner.CurrentSidekick != null && PlayerSidekickSpawner.CurrentSidekick.CharacterInput.currentMode 
										== CharacterInput.ControllerMode.ScriptControlled)) {
									pauseGame = false;
								}
							}
						}
					}
				}
			} else {

                foreach (Rewired.Player player in Rewired.ReInput.players.Players)
                {
                    // This branch is unreachable: the outer condition only lets Paused or
                    // GetButtonDown through here, and GetButtonDown is handled above.
                    if (player.GetButtonUp(CONTROLLER_NAME_PAUSE_BUTTON))
                    {
                        if (player.name == "PlayerSidekick")
                            callingPlayer = Globals.TagDictionary.PLAYER_SIDEKICK;
                        else
                            callingPlayer = Globals.TagDictionary.PLAYER;
                        if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag (callingPlayer)))
                        {
                            pauseGame = true;
						}
					}
				}

			}
		} else {
			bool buttonPressed = false;
			string newCallingPlayer = null;

			foreach (Rewired.Player player in Rewired.ReInput.players.Players) {
				if (player.GetButton (CONTROLLER_NAME_PAUSE_BUTTON)) {
					if (player.name == "PlayerSidekick")
						newCallingPlayer = Globals.TagDictionary.PLAYER_SIDEKICK;
					else
						newCallingPlayer = Globals.TagDictionary.PLAYER;

					buttonPressed = true;
				}
			}

			if (buttonPressed) {
				timer_buttonPress += Time.deltaTime;

				// When the pressing player changes mid-hold, the timer restarts so the click is
				// timed from the new player.
				if (newCallingPlayer != callingPlayer) {
					timer_buttonPress = 0;
				}

				callingPlayer = newCallingPlayer;
			} else {
				// A click counts only when it is released after 0.01 s and before 0.3 s; longer
				// holds are dropped.
				if (timer_buttonPress >= BUTTON_CLICK_MINTIME && timer_buttonPress < BUTTON_CLICK_MAXTIME) {
					pauseGame = true;
				}
				timer_buttonPress = 0;
			}
		}

		// Presses in the first second after a level loads are ignored.
		if (pauseGame && Time.timeSinceLevelLoad >= 1) {
			// The game does not pause while an active motion comic is showing.
			if (!Paused && (FindObjectOfType<MotionComicController>() == null || !FindObjectOfType<MotionComicController>().gameObject.activeSelf)) {
				StartCoroutine (PauseRoutine_(callingPlayer));
				callingPlayer = null;
			} else if (Paused) {
				StartCoroutine (UnpauseRoutine_());
			}
		}
	}

	/// <summary>
	/// Set the game to pause or not to pause.
	/// </summary>
	/// <param name="pause">If set to <c>true</c>, try to pause the game. If <c>false</c>, tries to unpause.</param>
	/// <param name="callingPlayerTag">Sets the player that called the pausing. 
	/// Normally this is not necessary. Use when the player tag is unavoidable.
	/// The value must be in TagDictionary.</param>
	public void SetPause(bool pause, string callingPlayerTag){
		if (pause && !Paused && !Pausing) {
			StartCoroutine (PauseRoutine_(callingPlayerTag));
		} else if (!pause && Paused && !Pausing){
			StartCoroutine (UnpauseRoutine_());
		}
	}

	/// <summary>
	/// Routine to pause the game. 
	/// </summary>
	/// <param name="callingPlayerTag">Calling player tag.</param>
	IEnumerator PauseRoutine_ (string callingPlayerTag){ 
        // The routine refuses to run if time is already stopped, which keeps it from stacking with
        // other time freezes.
        if (Pausing || Paused || Time.timeScale == 0)
            yield break;
        
		Pausing = true;
		
		// This waits for any slow-motion effect to return to normal speed before freezing.
		while (Time.timeScale != 1)
			yield return null;
		
		Time.timeScale = 0;
		
		if (SingletonMonoBehaviour<ArtificialIntelligence.Runtime.AIExecutor>.instance != null) {
			// Pause() is retried every frame until the AI executor accepts it.
			while (!SingletonMonoBehaviour<ArtificialIntelligence.Runtime.AIExecutor>.instance.Pause () )
				yield return null;
		}
		
		MapRenderer mapEngine = FindObjectOfType<MapRenderer>();
		if (mapEngine != null) {
			foreach (Transform obj in mapEngine.objectsRoot.transform) {
				if (obj.GetComponent<CharacterInput> () != null) {
					
					// Inputs that were already disabled are recorded so unpausing does not turn
					// them back on. Add throws if the same input appears twice.
					if (obj.GetComponent<CharacterInput> ().enabled == false) {
						if (characterInputStatus == null)
							characterInputStatus = new Dictionary<CharacterInput, bool> ();
						characterInputStatus.Add (obj.GetComponent<CharacterInput> (), false);
					}
					
					obj.GetComponent<CharacterInput> ().enabled = false;
				}
			}
		}

        if (SingletonMonoBehaviour<GameUI>.instance != null)
        {
            SingletonMonoBehaviour<GameUI>.instance.root_InGameMenu.Show(callingPlayerTag);
        }

		AudioHelper.Mute (true);

		// Pausing stays true across all the yields above, so SetPause and the input checks cannot
		// start a second routine.
		Pausing = false;
		Paused = true;
	}

	/// <summary>
	/// Routine to unpause the game.
	/// </summary>
	IEnumerator UnpauseRoutine_ (){
        if (Pausing || !Paused)
            yield break;

        Pausing = true;

		if (SingletonMonoBehaviour<ArtificialIntelligence.Runtime.AIExecutor>.instance != null) {
			while (!SingletonMonoBehaviour<ArtificialIntelligence.Runtime.AIExecutor>.instance.Unpause () )
				yield return null;
		}

		MapRenderer mapEngine = FindObjectOfType<MapRenderer>();
		if (mapEngine != null) {
			foreach (Transform obj in mapEngine.objectsRoot.transform) {
				if (obj.GetComponent<CharacterInput> () != null) {
					
					// Only inputs that were enabled before the pause are re-enabled.
					if (characterInputStatus == null || !characterInputStatus.ContainsKey(obj.GetComponent<CharacterInput>()))
						obj.GetComponent<CharacterInput> ().enabled = true;
				}
			}
		}
		// Time resumes only after the AI and inputs are restored.
		Time.timeScale = 1;
		characterInputStatus = null;
        
        if (SingletonMonoBehaviour<GameUI>.instance != null)
        {
            SingletonMonoBehaviour<GameUI>.instance.root_InGameMenu.Hide();

        }

		AudioHelper.Mute (false);
		Pausing = false;
		Paused = false;
	}
}
