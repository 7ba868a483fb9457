// Tests: services started by the menu scene: stats and achievements, leaderboards and their viewer.
using I2.Loc;
using Leaderboard;
using SessionManagement;
using StatsAndAchievements;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// MenuScene's ServicesManager signs in through GOGManager, then starts stats and leaderboards; the arena
/// menu's leaderboard viewer shows a board. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class ServicesTests
{
    /// <summary>Loads the menu (at the arena menu when asked), runs until the user is signed in, and
    /// clears the stats of earlier runs before the stats request is answered.</summary>
    static void SignedInMenu(string levelToOpen = null)
    {
        GameFlow.ReturnToMenu(levelToOpen);
        for (int frame = 0; frame < 30 && !(GOGManager.instance != null && GOGManager.instance.SignedIn); frame++) Engine.Step();
        Assert.True(GOGManager.instance.SignedIn);
        StatsManager.ResetStats(true);
        for (int frame = 0; frame < 10; frame++) Engine.Step();
    }

    /// <summary>Opens the viewer as the left stick does on the arena menu, and waits until its query is shown.</summary>
    static UI_LeaderboardViewer OpenViewer()
    {
        UI_LeaderboardViewer viewer = Object.FindObjectOfType<UI_LeaderboardViewer>();
        Input.SetAxis("HorizontalMenu", -1f);
        Engine.Step();
        Input.SetAxis("HorizontalMenu", 0f);
        for (int frame = 0; frame < 600 && viewer.CurrentStatus != UI_LeaderboardViewer.Status.Open; frame++) Engine.Step();
        return viewer;
    }

    [Fact]
    public void Stats_KillIsCommittedOnSceneLoadAndReadBack()
    {
        Start.Fresh();
        SignedInMenu();

        StatsManager.SetStat(StatsDictionary.IDs.KILL_COUNT, 1, true, true); // as a bullet's kill counts it
        Assert.True(StatsManager.ChangesPending);
        GameFlow.ReturnToMenu();
        for (int frame = 0; frame < 3; frame++) Engine.Step();

        Assert.False(StatsManager.ChangesPending);
        StatsManager.GetStat(StatsDictionary.IDs.KILL_COUNT, out int kills);
        Assert.Equal(1, kills);
    }

    [Fact]
    public void Leaderboard_SentScoreIsShownInTheTopEntries()
    {
        Start.Fresh();
        SignedInMenu("arenaSelect");
        Assert.True(LeaderboardManager.Connected);

        LeaderboardManager.Connector.SendScore("arena_0_1p", 123456); // as the first arena sends it at time up
        UI_LeaderboardViewer viewer = OpenViewer();

        Assert.Equal(UI_LeaderboardViewer.Filter.TopPlayers_1P, viewer.CurrentFilter);
        Transform row = viewer.leaderboardContainer.Find("Leaderboard").GetChild(0);
        Assert.True(row.gameObject.activeSelf);
        Assert.Equal("1.", row.Find("Number").GetComponent<Text>().text);
        Assert.Equal("123456", row.Find("Score").GetComponent<Text>().text);
        Assert.False(viewer.label_errorMessage.gameObject.activeSelf);

        Input.SetAxis("HorizontalMenu", 1f); // the next filter: the players around the user
        Engine.Step();
        Input.SetAxis("HorizontalMenu", 0f);
        for (int frame = 0; frame < 600 && viewer.CurrentStatus != UI_LeaderboardViewer.Status.Open; frame++) Engine.Step();
        Assert.Equal(UI_LeaderboardViewer.Filter.SurroundingPlayers_1P, viewer.CurrentFilter);
        Assert.True(row.gameObject.activeSelf);
        Assert.Equal("123456", row.Find("Score").GetComponent<Text>().text);

        Input.Press("Cancel");
        for (int frame = 0; frame < 300 && viewer.CurrentStatus != UI_LeaderboardViewer.Status.Closed; frame++) Engine.Step();
        Assert.Equal(UI_LeaderboardViewer.Status.Closed, viewer.CurrentStatus);
        Assert.False(viewer.leaderboardContainer.gameObject.activeSelf);
    }

    [Fact]
    public void Leaderboard_ViewerShowsTheErrorWithoutSignIn()
    {
        Start.Fresh();
        // A GOG manager on another object that never starts the SDK: the menu's ServicesManager then
        // removes itself and nobody signs in.
        GameObject other = new GameObject("OtherGOGManager");
        other.SetActive(false);
        other.AddComponent<GOGManager>().enabled = false;
        other.SetActive(true);
        // Earlier tests leave a connected board connector: connect anew, without sign-in, as a run
        // without it has it.
        LeaderboardManager.Initialize();
        GameFlow.ReturnToMenu("arenaSelect");
        for (int frame = 0; frame < 10; frame++) Engine.Step();
        Assert.Null(Object.FindObjectOfType<ServicesManager>());
        Assert.False(LeaderboardManager.Connected);

        UI_LeaderboardViewer viewer = OpenViewer();

        Assert.True(viewer.label_errorMessage.gameObject.activeSelf);
        Assert.Equal(ScriptLocalization.Get("menu/menu_generic_failedToGetData"), viewer.label_errorMessage.text);
        Assert.False(viewer.leaderboardContainer.Find("Leaderboard").GetChild(0).gameObject.activeSelf);
    }
}
