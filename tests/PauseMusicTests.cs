// Tests: pause and its in-game menu, the level's music and the HUD's health bar, through the start's setups and typed input.
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// FootScene as the start builds it: a Pause press stops time, the brains and the characters' input, shows
/// the in-game menu and mutes, and Cancel in the menu gives it all back; the level's music starts on map
/// load with its part; a hit lowers the player's health bar. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class PauseMusicTests
{
    /// <summary>Loads FootScene with the level (null: the first story level) and runs until the player is out.</summary>
    static GameCharacter LoadLevel(string level)
    {
        Start.Fresh();
        GameObject player = level != null ? Start.FootScene(level) : Start.FootScene();
        Assert.NotNull(player);
        return player.GetComponent<GameCharacter>();
    }

    [Fact]
    public void Pause_StopsTimeBrainsAndInput_CancelResumes()
    {
        LoadLevel("ai_test");
        Start.Type("wait 90");
        GameCharacter guard = GameObject.Find("guard").GetComponent<GameCharacter>();
        UI_InGameMenu menu = GameUI.instance.root_InGameMenu;

        Start.Type("press Pause");
        Vector3 guardAt = guard.transform.position;
        Start.Type("wait 30");
        Assert.Equal(0f, Time.timeScale);
        Assert.True(guard.CharacterInput.AIBrain.Paused);
        Assert.False(guard.CharacterInput.enabled);
        Assert.Equal(guardAt, guard.transform.position);
        Assert.True(menu.gameObject.activeSelf);
        Assert.True(AudioHelper.IsMuted());

        Start.Type("press Cancel");
        Assert.Equal(1f, Time.timeScale);
        Assert.False(guard.CharacterInput.AIBrain.Paused);
        Assert.True(guard.CharacterInput.enabled);
        Assert.False(menu.gameObject.activeSelf);
        Assert.False(AudioHelper.IsMuted());
    }

    [Fact]
    public void MapLoad_StartsLevelMusicWithItsPart()
    {
        LoadLevel(null);

        FMOD.Studio.PLAYBACK_STATE state;
        MusicPlayer.CurrentMusicInstance.getPlaybackState(out state);
        Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, state);
        Assert.Equal("mus_level_00", MusicPlayer.CurrentMusicName);
        Assert.Equal(1, MusicPlayer.instance.GetCurrentMusicPart());
    }

    [Fact]
    public void Hit_LowersHealthBar()
    {
        GameCharacter player = LoadLevel(null);
        Start.Type("wait 60");
        UI_HealthBar bar = GameUI.instance.GetSmallHealtBar(GameUI.SmallHealthBarType.Centered, player, new Vector2(0f, 0.1f));
        Image fill = bar.transform.Find("Fill").GetComponent<Image>();
        Assert.Equal(1f, fill.fillAmount);

        player.HitHealth(1, player.transform.position, Vector2.right);
        Start.Type("wait 1");
        Assert.Equal(player.Health.Percentage, fill.fillAmount);
        Assert.True(fill.fillAmount < 1f);
    }
}
