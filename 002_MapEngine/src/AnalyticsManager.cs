using UnityEngine;

/// <summary>
/// Game events for an analytics service. No service is linked into this build, so every event
/// is dropped; the calls stay so the game reports the same moments when one is.
/// </summary>
public static class AnalyticsManager
{
    public static void SendEvent(string eventName)
    {
    }

    public static void SendMilanoirEvent_GameStartup(string screenResolution)
    {
    }

    /// <summary>
    /// The interface suffixes say which device each player uses; null when there is no sidekick.
    /// </summary>
    public static void SendMilanoirEvent_LevelStart(int levelIndex, string playerInterface, string sidekickInterface)
    {
    }

    public static void SendMilanoirEvent_LevelUnlock(int levelIndex, string playerInterface, string sidekickInterface, int deathCount, int difficulty)
    {
    }

    public static void SendMilanoirEvent_ControllerID(string controllerName)
    {
    }

    public static void SendMilanoirEvent_ScenarioLoaded(string levelName, string playerInterface, string sidekickInterface)
    {
    }

    public static void SendMilanoirEvent_PlayerDeath_Footscene(int levelIndex, string levelName, Vector3 position, string characterTag, int difficulty)
    {
    }

    /// <summary>
    /// The cause is "dead" for a death and "time" for running out of time.
    /// </summary>
    public static void SendMilanoirEvent_PlayerDeath_Arena(int arenaIndex, Vector3 position, string characterTag, int score, string cause)
    {
    }

    public static void SendMilanoirEvent_PlayerDeath_ChaseScene(string sceneName, float scrollDistance)
    {
    }
}
