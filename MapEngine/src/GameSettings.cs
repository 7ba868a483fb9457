using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using I2.Loc;

/// <summary>
/// The player's options. Every public static field is one option: the options menu reads and
/// writes it by name (UI_OptionElement.optionID), and it is saved in PlayerPrefs under the same
/// name.
/// </summary>
public static class GameSettings
{
    /// <summary>
    /// The value over Medium's is GetDifficultyFactor (Hard, 60, is 1.2); saved progress keeps
    /// the value. The last level is locked until the game has been finished once.
    /// </summary>
    public enum DifficultyLevel
    {
        Easy = 40,
        Medium = 50,
        Hard = 60,
        Hardcore = 70,
        HARDEST_LV1 = 80,
    }

    public enum SupportedLanguages
    {
        English,
        Italian,
        German,
    }

    /// <summary>
    /// When the aim tracer line is drawn: never, only while a second player is in, or always.
    /// </summary>
    public enum TracerOptions
    {
        Never,
        TwoPlayers,
        Always,
    }

    // Language codes of the terms table, in SupportedLanguages order
    private static readonly string[] LANGUAGE_CODES = { "en", "it", "de" };

    public static DifficultyLevel DIFFICULTY = DifficultyLevel.Medium;
    public static SupportedLanguages LANGUAGE = SupportedLanguages.English;
    public static string SCREENRESOLUTION = string.Format("{0}x{1}", Screen.width, Screen.height);

    public static float AUDIO_VOLUME_MUSIC = 1f;
    public static float AUDIO_VOLUME_FX = 1f;

    public static TracerOptions SHOW_AIM_TRACER = TracerOptions.TwoPlayers;
    public static bool SHOW_PATH_ARROWS = true;

    public static float AIMCURSOR_SPEED_MOUSE = 1f;
    public static float AIMCURSOR_SPEED_JOYPAD = 5f;
    public static float AIMCURSOR_ACCELERATION_JOYPAD = 1f;
    public static float AIM_ASSIST_GLOBAL_VALUE_KEYBOARD = 0.5f;
    public static float AIM_ASSIST_GLOBAL_VALUE_JOYPAD = 1f;
    public static float SENSITIVITY_STEERING_CHASESCENES = 1f;

    // Values before any load, restored by Load
    private static readonly Dictionary<FieldInfo, object> defaults = new Dictionary<FieldInfo, object>();

    static GameSettings()
    {
        foreach (FieldInfo field in Options())
        {
            defaults[field] = field.GetValue(null);
        }
    }

    private static FieldInfo[] Options()
    {
        return typeof(GameSettings).GetFields(BindingFlags.Public | BindingFlags.Static);
    }

    /// <summary>
    /// Puts every option back to its default, then, with loadGame, reads the values stored by Save
    /// over them. Options never stored keep their default.
    /// </summary>
    public static void Load(bool loadGame)
    {
        foreach (FieldInfo field in Options())
        {
            object value = defaults[field];
            if (loadGame)
            {
                if (field.FieldType == typeof(float))
                {
                    value = PlayerPrefs.GetFloat(field.Name, (float)value);
                }
                else if (field.FieldType == typeof(bool))
                {
                    value = PlayerPrefs.GetInt(field.Name, (bool)value ? 1 : 0) != 0;
                }
                else if (field.FieldType.IsEnum)
                {
                    value = Enum.ToObject(field.FieldType, PlayerPrefs.GetInt(field.Name, Convert.ToInt32(value)));
                }
                else if (field.FieldType == typeof(string))
                {
                    value = PlayerPrefs.GetString(field.Name, (string)value);
                }
            }
            field.SetValue(null, value);
        }
    }

    /// <summary>
    /// Stores every option; writeToDisk also flushes PlayerPrefs to its file at once.
    /// </summary>
    public static void Save(bool writeToDisk)
    {
        foreach (FieldInfo field in Options())
        {
            object value = field.GetValue(null);
            if (field.FieldType == typeof(float))
            {
                PlayerPrefs.SetFloat(field.Name, (float)value);
            }
            else if (field.FieldType == typeof(bool))
            {
                PlayerPrefs.SetInt(field.Name, (bool)value ? 1 : 0);
            }
            else if (field.FieldType.IsEnum)
            {
                PlayerPrefs.SetInt(field.Name, Convert.ToInt32(value));
            }
            else if (field.FieldType == typeof(string))
            {
                PlayerPrefs.SetString(field.Name, (string)value);
            }
        }
        if (writeToDisk)
        {
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Applies a "WxH" resolution, keeping the full screen mode; anything else is ignored.
    /// </summary>
    public static void ApplyScreenResolutionChange()
    {
        string[] size = SCREENRESOLUTION != null ? SCREENRESOLUTION.Split('x') : new string[0];
        int width, height;
        if (size.Length == 2 && int.TryParse(size[0], out width) && int.TryParse(size[1], out height))
        {
            Screen.SetResolution(width, height, Screen.fullScreen);
        }
    }

    public static void ApplyLanguageChange()
    {
        LocalizationManager.CurrentLanguageCode = LANGUAGE_CODES[(int)LANGUAGE];
    }

    public static void ApplyVolumeChange()
    {
        AudioHelper.SetBusVolume(AudioHelper.AUDIO_BUS_NAME_MUSIC, AUDIO_VOLUME_MUSIC);
        AudioHelper.SetBusVolume(AudioHelper.AUDIO_BUS_NAME_FX, AUDIO_VOLUME_FX);
    }

    /// <summary>
    /// Picks the language with the code (for example "it") and makes it the default as well, so a
    /// later Load keeps it when no language was stored. An unknown code changes nothing.
    /// </summary>
    public static void SetLanguageByCode(string code)
    {
        int index = Array.FindIndex(LANGUAGE_CODES, c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            LANGUAGE = (SupportedLanguages)index;
            defaults[typeof(GameSettings).GetField("LANGUAGE")] = LANGUAGE;
        }
    }

    /// <summary>
    /// The last difficulty is allowed only once the current profile has finished the game (or
    /// with the unlock cheat on), as the options menu shows it; otherwise it steps back one.
    /// </summary>
    public static void ValidateProfileDependantOptions()
    {
        if (DIFFICULTY == DifficultyLevel.HARDEST_LV1
            && SessionManagement.GameFlow.CurrentSession != null
            && !SessionManagement.GameFlow.CurrentSession.EverFinishedGame()
            && (SingletonMonoBehaviour<GameCheats>.instance == null || !SingletonMonoBehaviour<GameCheats>.instance.unlockAllLevels))
        {
            DIFFICULTY = DifficultyLevel.Hardcore;
        }
    }

    /// <summary>
    /// Scales counts, hit points and distances with the difficulty: 0.8 on Easy, 1 on Medium, up
    /// to 1.6 on the last level.
    /// </summary>
    public static float GetDifficultyFactor()
    {
        return (float)DIFFICULTY / (float)DifficultyLevel.Medium;
    }
}
