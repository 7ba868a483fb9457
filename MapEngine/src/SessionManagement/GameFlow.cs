/*
 * Static entry points that create or load the save session and move the game between scenes.
 * CurrentSession is shared state: the return-to-menu path resets parts of it. The level loaders
 * pass the chosen level, checkpoint and localized titles to FootSceneInitializer through its
 * static fields, which are set before the scene changes. LoadLevel switches Unity scenes, while
 * SimulateWarp applies the same setup and asks an existing MapRenderer to load the level in place.
 * Both restore time scale and audio, so a paused or muted state does not carry into the next
 * level.
 */
using UnityEngine;
using System;
using Galaxy.Api;
using System.Xml.Serialization;

namespace SessionManagement
{
    public static class GameFlow
    {
        public static GameSession CurrentSession { get; private set; }

        #region SESSION CTRL

        public static void StartNewGame()
        {
            string sessionId = "default";

            // Any previous session is replaced. It is created with the fixed id "default" and null
            // as its second argument.
            CurrentSession = new GameSession(sessionId, null);


        }

        public static void LoadSavedGame(string username)
        {
            GameSession.SaveMode saveMode = GameSession.SaveMode.LocalBinarySerialization;
            // Local binary save is the default. GogCloud is used only when the Galaxy storage
            // interface is available.
            if (GalaxyInstance.Storage() != null)
                saveMode = GameSession.SaveMode.GogCloud;

            CurrentSession = GameSession.LoadSession(username, saveMode);
        }

        #endregion SESSION CTRL

        #region SCENE FLOW

        public static void ReturnToMenu(string levelToOpen = null)
        {
            FootSceneInitializer.EnableSidekickSpawner = false;

            // When a level name is given, the main menu receives it through a static field and
            // opens that level when it is enabled.
            if (!string.IsNullOrEmpty(levelToOpen))
                UI_MainMenu.OpenLevelOnEnable = levelToOpen;

            // Marks the splash sequence as already shown, so returning to the menu does not play
            // it again.
            UI_SplashSequence.AlreadyShown = true;

            // Unity's LoadScene completes on the next frame, so the cleanup below still runs
            // against the current scene's objects.
            UnityEngine.SceneManagement.SceneManager.LoadScene("MenuScene");

            if (CurrentSession != null && CurrentSession.CharactersIntroShown != null)
                CurrentSession.CharactersIntroShown.Clear();

            if (CurrentSession != null)
                CurrentSession.AbortStoryLevelProgression();

            //CUTSCENE CALLBACKS
            if (SingletonMonoBehaviour<FootSceneInitializer>.instance != null)
            {
                // If a FootSceneInitializer is present, its return callback runs and arena mode is
                // cleared. Otherwise CarSceneRenderer's last script name is cleared instead.
                if (SingletonMonoBehaviour<FootSceneInitializer>.instance.OnReturnToMenu != null)
                    SingletonMonoBehaviour<FootSceneInitializer>.instance.OnReturnToMenu();

                SingletonMonoBehaviour<FootSceneInitializer>.instance.IsArena = false;
            }
            else CarSceneRenderer.lastLoadedScriptName = null;


            AudioHelper.ClearSavedInstances();
        }

        /// <summary>
        /// New level load routine
        /// </summary>
        public static void LoadLevel(UI_LevelSelector.LevelLoaderDescription levelDescriptor, bool showLoadingScreen = false, bool stopMusic = true)
        {
            if (levelDescriptor.sceneType == Globals.SceneType.FootScene)
            {
                // Clears the previous level and starting position so the override set below
                // decides what loads.
                FootSceneInitializer.lastLoadedLevel = null;
                FootSceneInitializer.lastLoadedLevel_StartingPosition = null;
                FootSceneInitializer.ClearCheckpoint();
                // A checkpoint is stored only for a positive index. With index 0 the level starts
                // from the beginning, because the old checkpoint was just cleared.
                if(levelDescriptor.checkPointIndex > 0)
                {
                    FootSceneInitializer.SaveCheckpoint(levelDescriptor.checkPointPosition, levelDescriptor.checkPointIndex);
                }
                FootSceneInitializer.SetLevelLoadOverride(levelDescriptor.levelToLoad, levelDescriptor.preludeToLoad);
                GameObject player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
                // Retags the current player as untagged, so lookups by the player tag stop finding
                // this object.
                if (player != null)
                    player.gameObject.tag = Globals.TagDictionary.UNTAGGED;
                // Title and subtitle are localization keys in the LEVELS category. The localized
                // text is resolved now and stored for the next scene.
                FootSceneInitializer.LoadedLevel_Title = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + levelDescriptor.title);
                FootSceneInitializer.LoadedLevel_Subtitle = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + levelDescriptor.subtitle);
            }

            // Resets the time scale in case the game was paused or slowed, then unmutes audio and
            // drops saved audio instances.
            Time.timeScale = 1;
            AudioHelper.Mute(false);
            AudioHelper.ClearSavedInstances();

            // Music is stopped only when a MusicPlayer exists and stopMusic is true. Otherwise
            // playback continues across the load.
            if (SingletonMonoBehaviour<MusicPlayer>.instance != null && stopMusic)
            {
                SingletonMonoBehaviour<MusicPlayer>.instance.SaveDefaultMusicPart(0);
                SingletonMonoBehaviour<MusicPlayer>.instance.stopMusicOnDestroy = true;
                SingletonMonoBehaviour<MusicPlayer>.instance.StopMusic();
            }

            // The loading screen scene takes the descriptor and loads the level itself; otherwise
            // the override scene is used, falling back to "FootScene".
            if (showLoadingScreen)
            {
                UI_LoadingScreen.levelToLoad = levelDescriptor;
                UnityEngine.SceneManagement.SceneManager.LoadScene("LoadingScreenScene");
            }
            else if (string.IsNullOrEmpty(levelDescriptor.sceneOverride))
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("FootScene");
            }
            else
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(levelDescriptor.sceneOverride);
            }
        }

        public static void SimulateWarp(UI_LevelSelector.LevelLoaderDescription levelDescriptor)
        {
            // Repeats LoadLevel's foot-scene setup but does not retag the player or touch music.
            if (levelDescriptor.sceneType == Globals.SceneType.FootScene)
            {
                FootSceneInitializer.lastLoadedLevel = null;
                FootSceneInitializer.lastLoadedLevel_StartingPosition = null;
                FootSceneInitializer.ClearCheckpoint();
                if (levelDescriptor.checkPointIndex > 0)
                {
                    FootSceneInitializer.SaveCheckpoint(levelDescriptor.checkPointPosition, levelDescriptor.checkPointIndex);
                }
                FootSceneInitializer.SetLevelLoadOverride(levelDescriptor.levelToLoad, levelDescriptor.preludeToLoad);
                FootSceneInitializer.LoadedLevel_Title = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + levelDescriptor.title);
                FootSceneInitializer.LoadedLevel_Subtitle = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + levelDescriptor.subtitle);
            }

            Time.timeScale = 1;
            AudioHelper.Mute(false);
            AudioHelper.ClearSavedInstances();

            // Loads in place through the first MapRenderer found. If there is none, no load
            // starts.
            MapRenderer maprenderer = UnityEngine.Object.FindObjectOfType<MapRenderer>();
            if(maprenderer != null)
            {
                maprenderer.BeginLoadRoutine(levelDescriptor.levelToLoad, true, null);
            }
        }
        #endregion SCENE FLOW
    }
}
