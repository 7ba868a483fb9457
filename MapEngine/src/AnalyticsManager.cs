/*
 * Sends custom events through Unity Analytics: each method builds a new string-keyed dictionary
 * and hands it to Analytics.CustomEvent under a fixed event name. The event names and parameter
 * keys written here are what the sent data is grouped by. The methods share no state, need no call
 * order and do no formatting, so callers pass values already in their final form, such as a
 * resolution string. Positions are split into separate position_x and position_y floats, and z is
 * dropped, since each parameter is a single key and value.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

/// <summary>
/// Game events sent through the engine's analytics: each a name and its parameters, named as the
/// arguments are.
/// </summary>
public static class AnalyticsManager
{
    /// <summary>
    /// Passes an empty dictionary rather than null, so the event goes out with no parameters; the
    /// main menu uses this for plain navigation events such as opening the Extra menu.
    /// </summary>
    public static void SendEvent(string eventName)
    {
        Analytics.CustomEvent(eventName, new Dictionary<string, object>());
    }

    public static void SendMilanoirEvent_GameStartup(string screenResolution)
    {
        Analytics.CustomEvent("GameStartup", new Dictionary<string, object> { { "screenResolution", screenResolution } });
    }

    /// <summary>
    /// The interface suffixes say which device each player uses; null when there is no sidekick.
    /// </summary>
    public static void SendMilanoirEvent_LevelStart(int levelIndex, string playerInterface, string sidekickInterface)
    {
        Analytics.CustomEvent("LevelStart", new Dictionary<string, object> { { "levelIndex", levelIndex }, { "playerInterface", playerInterface }, { "sidekickInterface", sidekickInterface } });
    }

    /// <summary>
    /// Uses the same three keys as the level start event, plus deathCount and difficulty sent as
    /// raw integers.
    /// </summary>
    public static void SendMilanoirEvent_LevelUnlock(int levelIndex, string playerInterface, string sidekickInterface, int deathCount, int difficulty)
    {
        Analytics.CustomEvent("LevelUnlock", new Dictionary<string, object> { { "levelIndex", levelIndex }, { "playerInterface", playerInterface }, { "sidekickInterface", sidekickInterface },
            { "deathCount", deathCount }, { "difficulty", difficulty } });
    }

    public static void SendMilanoirEvent_ControllerID(string controllerName)
    {
        Analytics.CustomEvent("ControllerID", new Dictionary<string, object> { { "controllerName", controllerName } });
    }

    public static void SendMilanoirEvent_ScenarioLoaded(string levelName, string playerInterface, string sidekickInterface)
    {
        Analytics.CustomEvent("ScenarioLoaded", new Dictionary<string, object> { { "levelName", levelName }, { "playerInterface", playerInterface }, { "sidekickInterface", sidekickInterface } });
    }

    public static void SendMilanoirEvent_PlayerDeath_Footscene(int levelIndex, string levelName, Vector3 position, string characterTag, int difficulty)
    {
        // Only x and y of the position are sent, so two deaths that differ only in z report the
        // same spot.
        Analytics.CustomEvent("PlayerDeath_Footscene", new Dictionary<string, object> { { "levelIndex", levelIndex }, { "levelName", levelName }, { "position_x", position.x }, { "position_y", position.y },
            { "characterTag", characterTag }, { "difficulty", difficulty } });
    }

    /// <summary>
    /// The cause is "dead" for a death and "time" for running out of time.
    /// </summary>
    public static void SendMilanoirEvent_PlayerDeath_Arena(int arenaIndex, Vector3 position, string characterTag, int score, string cause)
    {
        // Sent with the same flattened position and characterTag keys as the on-foot death, but
        // with score and cause in place of the level index, name and difficulty.
        Analytics.CustomEvent("PlayerDeath_Arena", new Dictionary<string, object> { { "arenaIndex", arenaIndex }, { "position_x", position.x }, { "position_y", position.y },
            { "characterTag", characterTag }, { "score", score }, { "cause", cause } });
    }

    /// <summary>
    /// scrollDistance is sent as the float it arrives as, with no rounding.
    /// </summary>
    public static void SendMilanoirEvent_PlayerDeath_ChaseScene(string sceneName, float scrollDistance)
    {
        Analytics.CustomEvent("PlayerDeath_ChaseScene", new Dictionary<string, object> { { "sceneName", sceneName }, { "scrollDistance", scrollDistance } });
    }
}
