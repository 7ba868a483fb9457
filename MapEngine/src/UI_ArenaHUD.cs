/*
 * Drives the arena heads-up display. It formats the running timer and score, and it unlocks each
 * score achievement once. It also spaces out pooled pop-up texts for time and point changes:
 * AddDeltaText queues them and Update spawns them. At the end of a match, ShowGameOverScreen fills
 * and animates the results panel, picks key labels by whether a joystick is reported, clears
 * health bars and hides crosshairs. It then starts a coroutine that eases time scale to zero and
 * waits for Submit (reload the scene) or Cancel (return to the menu).
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using static Globals.AnimatorHashes;
using SessionManagement;

public class UI_ArenaHUD : MonoBehaviour {

    /// <summary>
    /// One pending pop-up: the amount to show, and the score type that picks which pool Update
    /// draws it from.
    /// </summary>
    public struct DeltaTextData
    {
        public float value;
        public UI_TimerDeltaText.ScoreType scoreType;
    };

    public enum ArenaGameOverReason
    {
        Dead,
        TimeUp
    }

    #region Class vars

    public Text[] timer;
    public Text score;
    
	public GameobjectPool deltaTimeText;
	public GameobjectPool deltaScoreText;
	public GameObject gameOverScreen;

    #endregion

    #region Private vars

    /// <summary>
    /// Seconds that must pass between two pop-ups while another pop-up of the same kind is still
    /// active; reset after each spawn.
    /// </summary>
    public const float DELTA_TEXT_QUEUE_DELAY = 0.25F;

    /// <summary>
    /// Counts down only while the head entry is waiting. While the queue is empty it keeps its last
    /// value, so a new entry spawns at once only if the timer already ran out or its pool has no
    /// active instance.
    /// </summary>
    private float deltaTextQueueTimer;

    /// <summary>
    /// Each flag latches true the first time its tier is reached, so SetAchievementStatus is called
    /// at most once per tier for this component's lifetime.
    /// </summary>
    private bool achievementScoreReached_tier1;
    private bool achievementScoreReached_tier2;
    private bool achievementScoreReached_tier3;

    /// <summary>
    /// First-in first-out list: AddDeltaText appends at the end, and only index 0 is ever shown or
    /// removed.
    /// </summary>
    private List<DeltaTextData> deltaTextQueue = new List<DeltaTextData>();

    #endregion

    //Unity events
    void Update()
    {
        // Only the head entry is looked at each frame, so at most one pop-up spawns per frame.
        if (deltaTextQueue.Count > 0)
        {
            PooledObject item = null;

            switch (deltaTextQueue[0].scoreType)
            {
                case UI_TimerDeltaText.ScoreType.Time:
                    // Spawns when the spacing delay has elapsed, or right away if no time pop-up
                    // is currently active, so a lone change is not held back.
                    if ((deltaTextQueueTimer <= 0.0F) || (deltaTimeText.GetActiveInstances() == 0))
                        item = deltaTimeText.GetItem(gameObject, Vector3.zero);
                    break;

                case UI_TimerDeltaText.ScoreType.Points:
                    if ((deltaTextQueueTimer <= 0.0F) || (deltaScoreText.GetActiveInstances() == 0))
                        item = deltaScoreText.GetItem(gameObject, Vector3.zero);
                    break;
            }

            // A null item means the head entry is still waiting. It stays queued while the timer
            // counts down by Time.deltaTime, so the wait follows the game's time scale.
            if(item != null)
            {
                item.GetComponent<UI_TimerDeltaText>().SetText(deltaTextQueue[0].value, deltaTextQueue[0].scoreType);
                deltaTextQueue.RemoveAt(0);
                deltaTextQueueTimer = DELTA_TEXT_QUEUE_DELAY;
            }
            else
                deltaTextQueueTimer -= Time.deltaTime;
        }
    }

    #region UI Modifiers

    /// <summary>
    /// Splits seconds into zero-padded minutes, seconds and hundredths across the three timer
    /// labels. For example, 125.456 gives "02", "05" and "46", because 0.456 formatted as "0.00" is
    /// "0.46".
    /// </summary>
    public void SetTimer(float seconds)
    {
        //Timer semplice
        float fraction = seconds - (int)seconds;
        int minutes = (int)(seconds / 60F);
        // Remainder within the minute. Minutes of 100 or more print unpadded, for example "100".
        int secondsout = (int)seconds - minutes * 60;
        timer[0].text = string.Format("{0}{1}", minutes < 10 ? "0": string.Empty, minutes);
        timer[1].text = string.Format("{0}{1}", secondsout < 10 ? "0" : string.Empty, secondsout);
        // The hundredths are the two digits after the decimal point of fraction formatted as "0.00".
        timer[2].text = fraction.ToString("0.00").Split('.')[1];
    }

    public void SetScore(int value)
    {
        // With a culture whose group separator is a comma, 12345 formats as "12,345" and is then
        // shown as "12.345".
        score.text = value.ToString("#,##0").Replace(',','.');

        // The three tiers are checked independently, so one call with a large score can unlock
        // several achievements at once.
        if ((!achievementScoreReached_tier1)&&(value >= StatsAndAchievements.StatsDictionary.ARENA_SCORE_TARGET_TIER_1))
        {
		    achievementScoreReached_tier1 = true;
		    StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.ARENA_SCORE_10000, true);
        }

        if ((!achievementScoreReached_tier2) && (value >= StatsAndAchievements.StatsDictionary.ARENA_SCORE_TARGET_TIER_2))
        {
            achievementScoreReached_tier2 = true;
            StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.ARENA_SCORE_50000, true);
        }

        if ((!achievementScoreReached_tier3) && (value >= StatsAndAchievements.StatsDictionary.ARENA_SCORE_TARGET_TIER_3))
        {
            achievementScoreReached_tier3 = true;
            StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.ARENA_SCORE_100000, true);
        }
    }

    #endregion

	/// <summary>
	/// Runs the end-of-match sequence in order. The panel is filled on this component, but it is
	/// shown, animated and relabelled through the GameUI singleton's root_ArenaHUD, and the input
	/// coroutine runs on that instance as well. Setting time scale to 0.99 starts the coroutine's
	/// slow-down loop, whose condition needs a value above 0.1.
	/// </summary>
	public void ShowGameOverScreen(ArenaScore finalScore, ArenaGameOverReason reason)
	{
		//1. Rallentare istantaneamente i nemici
		Time.timeScale = 0.99F;

		FillGameOverScreen(finalScore, reason);
		
		//3. Show
		SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.gameObject.SetActive(true);
		SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.GetComponent<Animator>().SetBool(GenericAnimator.Parameters.PermanentOneShot, true);
		SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.GetComponent<Animator>().SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);

        // If no joystick is reported, or the first joystick name is empty, the buttons show
        // keyboard keys; otherwise they show gamepad buttons.
        if ((Input.GetJoystickNames().Length == 0) || string.IsNullOrEmpty(Input.GetJoystickNames()[0]))
        {
		    SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.transform.Find("ScoreList/Button_Quit/Label").GetComponent<Text>().text = "ESC";
		    SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.transform.Find("ScoreList/Button_Retry/Label").GetComponent<Text>().text = "SPC";
        }
        else
        {
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.transform.Find("ScoreList/Button_Quit/Label").GetComponent<Text>().text = "B";
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameOverScreen.transform.Find("ScoreList/Button_Retry/Label").GetComponent<Text>().text = "A";
        }

		//4. Start listening actions
		SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.StartCoroutine(ListenForGameOverInput());
		
		//5. Clear foreach health bar attached, and a few other stuff
		if (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null)
		{
			// Runs only when a PLAYER_SIDEKICK-tagged object exists. Each player's health bar pool
			// is handled only if its child exists, has a GameobjectPool and has active instances.
			// The bars are detached before ClearAll empties the pool.
			if(SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P1") != null && SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>() != null && SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>().GetActiveInstances() > 0)
			{
				foreach(Transform obj in SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P1").transform)
				{
					if(obj.GetComponent<UI_HealthBar>() != null)
						obj.GetComponent<UI_HealthBar>().Detach();
				}
				
				SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>().ClearAll();
			}

			if(SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P2") != null && SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>() != null && SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>().GetActiveInstances() > 0)
			{
				foreach(Transform obj in SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P2").transform)
				{
					if(obj.GetComponent<UI_HealthBar>() != null)
						obj.GetComponent<UI_HealthBar>().Detach();
				}
				
				SingletonMonoBehaviour<GameUI>.instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>().ClearAll();
			}

			GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<CharacterInput>().aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
		}
		
		// The main player's crosshair is hidden in every case. This needs a PLAYER-tagged object
		// with a CharacterInput.
		GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CharacterInput>().aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
	}

	/// <summary>
	/// Phase one lowers time scale by real elapsed time each frame, so going from 0.99 to 0.1 takes
	/// about 0.89 real seconds; the scale is then pinned to 0. Phase two polls the system player
	/// every frame with no exit of its own: Submit reloads the active scene, and Cancel returns to
	/// the arena select menu.
	/// </summary>
	private IEnumerator ListenForGameOverInput()
	{
		while(Time.timeScale > 0.1F)
		{
			// Uses unscaledDeltaTime because scaled delta time shrinks as timeScale falls.
			Time.timeScale -= Time.unscaledDeltaTime;
			if(Time.timeScale < 0.0F)
				Time.timeScale = 0.0F;

			yield return null;
		}

		Time.timeScale = 0.0F;

		while(true)
		{
			//Retry
			if(ReInput.players.GetSystemPlayer().GetButtonDown("Submit"))
			{
				UI_MenuButton.PlayClickSound(false);
                // Time scale is global and survives scene loads, so it is restored to 1 before the
                // reload.
                Time.timeScale = 1.0F;
                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
			}
			
			//Quit
			else if(ReInput.players.GetSystemPlayer().GetButtonDown("Cancel"))
			{
                GameFlow.ReturnToMenu("arenaSelect");
			}

			yield return null;
		}
	}

	/// <summary>
	/// Only queues the entry. Update displays it later, at most one entry per frame, spaced by
	/// DELTA_TEXT_QUEUE_DELAY.
	/// </summary>
	public void AddDeltaText(DeltaTextData data)
	{
		deltaTextQueue.Add(data);
	}

	/// <summary>
	/// Writes into the rows named "0" to "3" and the GameOverReason text under ScoreList/List, and
	/// blanks row "3". Elapsed time uses the same mm:ss:hh layout as SetTimer, so 65.5 seconds
	/// shows "01:05:50".
	/// </summary>
	public void FillGameOverScreen(ArenaScore finalScore, ArenaGameOverReason reason)
	{
		//Prepare stuff
		Transform ListTransform = gameOverScreen.transform.Find("ScoreList/List");
		
		//Score totale
		FillScoreValue(ListTransform.Find("0"), I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_score"), finalScore.TotalScore.ToString());

		//Reason from enum
		float fraction = finalScore.ElapsedTime - (int) finalScore.ElapsedTime;
		int minutes = (int)(finalScore.ElapsedTime / 60F);
		int seconds = (int)(finalScore.ElapsedTime - minutes * 60);
        
        // Any other reason value leaves the previous GameOverReason text in place.
        switch(reason)
		{
			case ArenaGameOverReason.Dead:
				ListTransform.Find("GameOverReason").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_youDead");
			break;

			case ArenaGameOverReason.TimeUp:
				ListTransform.Find("GameOverReason").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_timeUp");
			break;
		}

		//Elapsed time
		FillScoreValue(ListTransform.Find("1"), I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_totalTime"),
		string.Format ("{0}{1}:{2}{3}:{4}", minutes < 10 ? "0": string.Empty, minutes, 
		seconds < 10 ? "0" : string.Empty, seconds, fraction.ToString("0.00").Split('.')[1] ));

		//Kills
		FillScoreValue(ListTransform.Find("2"), I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_kills"), finalScore.TotalKills.ToString());

		//Vuoto
		FillScoreValue(ListTransform.Find("3"), string.Empty, string.Empty);
	}

	/// <summary>
	/// Each row must have "Text" and "Value" children that carry Text components.
	/// </summary>
	private void FillScoreValue(Transform ScoreTransform, string label, string value)
	{
		ScoreTransform.Find("Text").GetComponent<Text>().text = label;
		ScoreTransform.Find("Value").GetComponent<Text>().text = value;
	}
}
