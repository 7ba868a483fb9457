/*
 * Runs one arena round: a countdown that counted kills extend, a running score, and a speed
 * multiplier that grows with each counted kill and decays over time. UpdateTimer takes each
 * frame's elapsed time and, once the countdown is below zero, opens the game-over screen, posts
 * the score and returns true. RegisterKill has the shape of an OnDeath handler.
 */
using UnityEngine;

public class ArenaScore
{
    public float RemainingSeconds { get; private set; }
    public float ElapsedTime { get; private set; }
    public int TotalScore { get; private set; }
    public int TotalKills { get; private set; }
    public int KillsPerSecond { get; private set; }

    const float MULTIPLIER_SPEED_INCREASE = 0.1f;
    const float MULTIPLIER_SPEED_DECREASE = 0.025f;
    const float MULTIPLIER_SPEED_MAXVALUE = 1.75f;
    /// <summary>
    /// Stays between 1 and 1.75: RegisterKill raises it and UpdateTimer lowers it.
    /// </summary>
    float multiplier_speed = 1;


    public ArenaScore(float startingSeconds)
    {
        RemainingSeconds = startingSeconds;

        // Makes sure the arena HUD is visible, because RegisterKill and UpdateTimer write to it.
        if(!SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameObject.activeSelf)
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.gameObject.SetActive(true);
    }

    public bool UpdateTimer(float elapsed)
    {
        RemainingSeconds -= elapsed;
        ElapsedTime += elapsed;

        if (multiplier_speed > 1)
        {
            // Loses 2.5% of its value per second of Time.deltaTime and is clamped at 1, so a
            // streak fades when kills stop.
            multiplier_speed -= multiplier_speed * MULTIPLIER_SPEED_DECREASE * Time.deltaTime;
            if (multiplier_speed < 1)
                multiplier_speed = 1;
        }

        if (RemainingSeconds < 0)
        {
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.ShowGameOverScreen(this, UI_ArenaHUD.ArenaGameOverReason.TimeUp);

            //SEND SCORE
            int levelIndex = ArenaScript.GetCurrentArenaIndex();
            if (levelIndex != -1)
            {
                // An index of 3 gives arena_3_2p when a sidekick-tagged object exists and
                // arena_3_1p otherwise. An index of -1 skips the leaderboard, but the analytics
                // event is still sent.
                string leaderboard = string.Format("arena_{0}_{1}", levelIndex, GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null ? "2p" : "1p");
                Leaderboard.LeaderboardManager.Connector.SendScore(leaderboard, TotalScore);
            }

            AnalyticsManager.SendMilanoirEvent_PlayerDeath_Arena(levelIndex, Vector3.zero, GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null ? Globals.TagDictionary.PLAYER_SIDEKICK : Globals.TagDictionary.PLAYER,
                TotalScore, "time");

            return true;
        }

        return false;
    }

    public void RegisterKill(GameCharacter killedEnemy)
    {
        // Enemies killed while still under script control (walking in) give no time, points or bonus.
        if (killedEnemy.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled)
        {
            float bounty = killedEnemy.CharacterData.arena_timeBonus * multiplier_speed * killedEnemy.ScoreMultiplier;
            // The result is truncated: an arena_score of 7 at multiplier 1.21 and ScoreMultiplier
            // 1 gives 7*5*1.21 = 42.35, so 42 points.
            int points = (int)(killedEnemy.CharacterData.arena_score * 5 * multiplier_speed * killedEnemy.ScoreMultiplier);

            RemainingSeconds += bounty;
            TotalScore += points;

            //SHOW TEXT ON HUD
            UI_ArenaHUD.DeltaTextData parms;

            parms.value = bounty;
            parms.scoreType = UI_TimerDeltaText.ScoreType.Time;
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.AddDeltaText(parms);

            parms.value = points;
            parms.scoreType = UI_TimerDeltaText.ScoreType.Points;
            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.AddDeltaText(parms);

            SingletonMonoBehaviour<GameUI>.instance.root_ArenaHUD.SetScore(TotalScore);

            TotalKills++;

            //SPEED MULTIPLIER
            multiplier_speed *= 1 + MULTIPLIER_SPEED_INCREASE;
            if (multiplier_speed > MULTIPLIER_SPEED_MAXVALUE)
                multiplier_speed = MULTIPLIER_SPEED_MAXVALUE;

            // Unsubscribes, so a later OnDeath from the same enemy is not counted again.
            killedEnemy.OnDeath -= RegisterKill;
        }
    }
}
