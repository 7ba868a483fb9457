// Tests: the menu scene loaded through the start's setups.
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// MenuScene as the start builds it: the splash logos play, then the main menu shows with its default
/// button selected and usable. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class MenuTests
{
    [Fact]
    public void MenuScene_SplashGivesWayToMainMenu()
    {
        Engine.Reset();
        Player.Scenes.RegisterAll();
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "MenuTests_" + Path.GetRandomFileName());
        SceneManager.LoadScene("MenuScene");
        for (int frame = 0; frame < 400; frame++) Engine.Step();

        UI_MainMenu menu = Object.FindObjectOfType<UI_MainMenu>();
        Assert.NotNull(menu);
        Assert.False(Object.FindObjectOfType<UI_SplashSequence>().MilanoirLogo.gameObject.activeSelf);
        Assert.Same(menu.defaultButton_MainMenu.gameObject, EventSystem.current.currentSelectedGameObject);
        Assert.True(menu.defaultButton_MainMenu.IsInteractable());
    }
}
