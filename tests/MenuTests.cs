// Tests: the menu scene loaded through the start's setups.
using I2.Loc;
using SessionManagement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// MenuScene as the start builds it: the splash logos play, then the main menu shows with its default
/// button selected and usable; its menus are driven by typed input. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class MenuTests
{
    [Fact]
    public void MenuScene_SplashGivesWayToMainMenu()
    {
        Start.Fresh();
        SceneManager.LoadScene("MenuScene");
        for (int frame = 0; frame < 400; frame++) Engine.Step();

        UI_MainMenu menu = Object.FindObjectOfType<UI_MainMenu>();
        Assert.NotNull(menu);
        Assert.False(Object.FindObjectOfType<UI_SplashSequence>().MilanoirLogo.gameObject.activeSelf);
        Assert.Same(menu.defaultButton_MainMenu.gameObject, EventSystem.current.currentSelectedGameObject);
        Assert.True(menu.defaultButton_MainMenu.IsInteractable());
    }

    [Fact]
    public void Start_LevelSelectorConfirm_LoadsLevelThroughLoadingScreen()
    {
        StartMenu();
        Assert.Equal("mus_menu", MusicPlayer.CurrentMusicName);
        GameFlow.CurrentSession.SetStoryLevelCompletion(0, false); // a later run: the prelude was played
        Start.Type("press Join_Keyboard", "wait 60");
        UI_LevelSelector story = Object.FindObjectOfType<UI_LevelSelector>();
        Assert.Equal("Menu_1_levelSelect", story.name);
        Assert.Equal(1, story.selectionIndex);

        // the film has to settle on the chapter before a confirm is taken
        Start.Type("axis VerticalMenu 1", "wait 2", "axis VerticalMenu 0", "wait 200", "press Join_Keyboard", "wait 70");
        string title = ScriptLocalization.Get("levels/menu_levelSelect_levelTitle_0");
        Assert.Equal(title, GameObject.Find("CenterText").GetComponent<Text>().text);
        // the join press that confirmed reserved its device for the player
        Assert.Equal(CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD, CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER));

        // the chapter's prelude comic plays before the map loads
        Start.Type("wait 500");
        Assert.Equal("e1_l0_0_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.Equal(title, FootSceneInitializer.LoadedLevel_Title);
        Assert.Equal(ScriptLocalization.Get("levels/menu_levelSelect_levelDesc_0"), FootSceneInitializer.LoadedLevel_Subtitle);
    }

    [Fact]
    public void LevelSelector_TwoPlayersWithAJoystick_SpawnsTheSidekick()
    {
        StartMenu();
        GameFlow.CurrentSession.SetStoryLevelCompletion(0, false);
        // up to the first chapter, right to two players, confirmed on the keyboard
        Start.Type("joystick Pad", "press Join_Keyboard", "wait 60", "axis VerticalMenu 1", "wait 2", "axis VerticalMenu 0", "wait 2",
            "axis HorizontalMenu 1", "wait 2", "axis HorizontalMenu 0", "wait 200", "press Join_Keyboard");
        GameObject sidekick = null;
        for (int frame = 0; frame < 2000 && sidekick == null; frame++)
        {
            Engine.Step();
            sidekick = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK);
        }
        string sidekickSuffix = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);
        // the two-player choice outlives the scene: back to one player for the other tests
        GameFlow.ReturnToMenu();
        CharacterInput.ControlInterfaceNames.Clear();

        Assert.NotNull(sidekick);
        Assert.Equal(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1, sidekickSuffix);
    }

    [Fact]
    public void LevelSelector_LockedChapter_RefusesToLoad()
    {
        StartMenu();
        GameFlow.CurrentSession.SetStoryLevelCompletion(0, false);
        Start.Type("press Join_Keyboard", "wait 60");
        UI_LevelSelector story = Object.FindObjectOfType<UI_LevelSelector>();
        // chapter 2 gets level data: only its lock stands in the way
        story.descriptions[2].levelToLoad = story.descriptions[0].levelToLoad;
        Start.Type("axis VerticalMenu -1", "wait 2", "axis VerticalMenu 0", "wait 200", "press Join_Keyboard", "wait 90");

        Assert.Equal(2, story.selectionIndex);
        Assert.True(story.isActiveAndEnabled);
        Assert.Null(Object.FindObjectOfType<UI_LoadingScreen>());
        Assert.Equal(ScriptLocalization.Get("menu/menu_generic_locked"), story.pointer.transform.Find("TextContainer/Subtitle").GetComponent<Text>().text);
    }

    [Fact]
    public void Options_LanguageSwitch_RelabelsTheMenu()
    {
        StartMenu();
        Text label = OpenOptions().Find("Option_LANGUAGE/Label").GetComponent<Text>();
        string english = label.text;
        Assert.Equal(ScriptLocalization.Get("menu/menu_option_LANGUAGE"), english);

        Start.Type("axis HorizontalMenu 1", "wait 2", "axis HorizontalMenu 0", "wait 2");
        Assert.Equal(GameSettings.SupportedLanguages.Italian, GameSettings.LANGUAGE);
        Assert.Equal("it", LocalizationManager.CurrentLanguageCode);
        Assert.NotEqual(english, label.text);
        Assert.Equal(ScriptLocalization.Get("menu/menu_option_LANGUAGE"), label.text);
        Defaults();
    }

    [Fact]
    public void Options_ChangedValue_SurvivesRestart()
    {
        StartMenu();
        OpenOptions();
        Start.Type("axis VerticalMenu -1", "wait 2", "axis VerticalMenu 0", "wait 2", "axis HorizontalMenu 1", "wait 2", "axis HorizontalMenu 0", "wait 2", "press Cancel", "wait 2");
        Assert.True(Object.FindObjectOfType<UI_MainMenu>().levels[0].root.gameObject.activeSelf);

        // a new start: the defaults, then what the splash loads at boot
        Engine.Reset();
        GameSettings.Load(false);
        Assert.Equal(GameSettings.DifficultyLevel.Medium, GameSettings.DIFFICULTY);
        GameSettings.Load(true);
        Assert.Equal(GameSettings.DifficultyLevel.Hard, GameSettings.DIFFICULTY);
        Defaults();
    }

    /// <summary>A first start on fresh data: default options, the splash skipped key by key, the main menu shown.</summary>
    static void StartMenu()
    {
        Start.Fresh();
        Defaults();
        UI_SplashSequence.AlreadyShown = false;
        SceneManager.LoadScene("MenuScene");
        Start.Type("wait 2", "press Space", "wait 2", "press Space", "wait 120");
    }

    /// <summary>The options' defaults, applied (other tests read the language and difficulty).</summary>
    static void Defaults()
    {
        GameSettings.Load(false);
        GameSettings.ApplyLanguageChange();
    }

    /// <summary>Down twice to Options, confirmed: the options container.</summary>
    static Transform OpenOptions()
    {
        Start.Type("axis VerticalMenu -1", "wait 2", "axis VerticalMenu 0", "wait 2", "axis VerticalMenu -1", "wait 2", "axis VerticalMenu 0", "wait 2",
            "press Join_Keyboard", "wait 60");
        return Object.FindObjectOfType<UI_OptionsMenu>().container;
    }
}
