/*
 * Shows and edits one setting held in a public static field of GameSettings, found by reflection
 * from optionID. Start sets up the layout for the option type, localizes the label and calls
 * SetOptionValue, which reads the field and passes it to the SetValue overload for its type to
 * fill the value text or bar. Horizontal moves in OnMove call IncrementOptionValue, which writes
 * the stepped, clamped value back, redisplays it and then reports GetValue through OnValueChange.
 * Landing on a locked string entry runs a blink animation that blocks input and then steps back
 * one entry.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using System;
using UnityEngine.EventSystems;
using System.Collections;

public class UI_OptionElement : Selectable
{
  #region Fields

  /// <summary>
  /// OptionType decides how SetValue formats a value, while the field's type decides which overload
  /// runs; an overload throws GameOptionException for option types it does not handle.
  /// </summary>
  public enum OptionType
  {
    Float = 0,
    Int = 1,
    OnOff = 2,
    Bar = 3,
    Strings = 4,
  }

  public OptionType optionType = OptionType.Float;

  /// <summary>
  /// Name of the GameSettings field shown here; when it is empty, every access method does nothing
  /// and returns false or 0.
  /// </summary>
  public string optionID;
  public string localizedLabelID;
  public static string CONTROLLERNAME_HORIZONTAL = "HorizontalMenu"; //to be able to distinguish the main menu 

  /// <summary>
  /// The bounds clamp values in IncrementOptionValue and map Bar values onto a 0..1 fill, so a Bar
  /// needs maxValue different from minValue.
  /// </summary>
  public float  minValue;
  public float  maxValue;
  /// <summary>
  /// Step applied per horizontal move, taking its sign from the move direction.
  /// </summary>
  public float  increment;

  /// <summary>
  /// Enum settings index these entries by enum position, float settings pick the nearest
  /// associatedValue, and string settings match on localizedStringID.
  /// </summary>
  public StringedOption[] stringOptions;
  /// <summary>
  /// When false, a step that would bring the value to zero or below (for Bar, to the bottom of the
  /// range) is dropped.
  /// </summary>
  public bool allowZero = false;
  public bool dontLocalizeStringedOptions = false;

  [Header("Elements")]
  public Text             label;
  public Text             value_label;
  public RectTransform     value_bar;
  public Image            value_bar_background;
  public Image            value_bar_fill;

  /// <summary>
  /// Set while ForbidAnimation runs, so OnMove ignores input and a locked entry does not restart
  /// the animation.
  /// </summary>
  private bool lockSelectionInput;
  public System.Action<float> OnValueChange;

  [Serializable]
  public struct StringedOption
  {
    /// <summary>
    /// Also serves as the stored value of string settings, and as the raw label text when
    /// dontLocalizeStringedOptions is set.
    /// </summary>
    public string localizedStringID;
    public float associatedValue;
    public bool locked;
  }
  #endregion

  #region Unity lifecycle

  protected override void OnEnable()
  {
    base.OnEnable();
    // Deactivating the object stops a running ForbidAnimation before it restores the flag, so it
    // is cleared here to keep input from staying locked.
    lockSelectionInput = false;
  }

  protected override void Start()
  {
    // Outside play mode, neither base.Start nor any child component is touched.
    if (Application.isPlaying)
    {
      base.Start();
      switch (optionType)
      {
      case OptionType.Bar:
        value_bar.gameObject.SetActive(true);
        break;
      case OptionType.OnOff:
      case OptionType.Strings:
        value_bar.gameObject.SetActive(false);
        value_label.horizontalOverflow = HorizontalWrapMode.Overflow;
        break;
      default:
        value_bar.gameObject.SetActive(false);
        value_label.horizontalOverflow = HorizontalWrapMode.Wrap;
        break;
      }

      #region Label localization
      // An explicit label key takes priority; otherwise the key is built from optionID, e.g.
      // "speed" gives "menu_option_speed"; with neither, the localizer keeps its current key.
      if (!string.IsNullOrEmpty(localizedLabelID))
      {
          label.GetComponent<LabelLocalizer>().localizationID = localizedLabelID;
      }
      else if (!string.IsNullOrEmpty(optionID))
      {
          label.GetComponent<LabelLocalizer>().localizationID = "menu_option_" + optionID;
      }

      label.GetComponent<LabelLocalizer>().Refresh();
      #endregion
      SetOptionValue();
    }
  }

  #endregion

  #region Option access

  /// <summary>
  /// Returns false when optionID is empty, no such field exists, or its type is unsupported.
  /// </summary>
  public bool SetOptionValue()
  {
    bool found = false;
    if (!string.IsNullOrEmpty(optionID))
    {
      Type settingsType = typeof(GameSettings);
      System.Reflection.FieldInfo info = settingsType.GetField(optionID);
      if (info != null)
      {
        found = true;
        object val = info.GetValue(System.Reflection.BindingFlags.Static);
        if (info.FieldType == typeof(float))
        {
          SetValue((float)val);
        }
        else if (info.FieldType == typeof(short) || info.FieldType == typeof(int) || info.FieldType == typeof(long))
        {
          SetValue((int)val);
        }
        else if (info.FieldType == typeof(bool))
        {
          SetValue((bool)val);
        }
        else if (info.FieldType.IsEnum)
        {
          // Enums are shown by their position in Enum.GetValues, which SetValue(int) uses as an
          // index into stringOptions.
          int valueIndex = 0;
          try
          {
            valueIndex = Array.IndexOf(Enum.GetValues(info.FieldType), val);
          }
          catch (IndexOutOfRangeException)
          {
            valueIndex = 0;
          }
          SetValue(valueIndex);
        }
        else if (info.FieldType == typeof(string))
        {
          SetValue((string)val);
        }
        else
        {
          found = false;
        }
      }
    }
    return found;
  }
  /// <summary>
  /// Returns SetOptionValue's result once the field was handled, so the label always shows the
  /// value actually stored.
  /// </summary>
  public bool IncrementOptionValue(float increment)
  {
    bool found = false;
    if (!string.IsNullOrEmpty(optionID))
    {
      Type settingsType = typeof(GameSettings);
      System.Reflection.FieldInfo info = settingsType.GetField(optionID);
      if (info != null)
      {
        found = true;
        object val = info.GetValue(System.Reflection.BindingFlags.Static);
        if (info.FieldType == typeof(float))
        {
          if (!allowZero)
          {
            // Example: a non-Bar float at 0.5 with step -0.5 would reach 0, so the step is dropped
            // and 0.5 stays.
            if (optionType != OptionType.Bar && ((float)val + increment <= 0) ||
              optionType == OptionType.Bar && ((float)val + increment - minValue) / (maxValue - minValue) <= 0)
            {
              increment = 0;
            }
          }
          // Clamping comes after the zero check, so a stored value always lies within
          // minValue..maxValue.
          info.SetValue(null, Mathf.Clamp((float)val + increment, minValue, maxValue));
        }
        else if (info.FieldType == typeof(short) || info.FieldType == typeof(int) || info.FieldType == typeof(long))
        {
          if (!allowZero)
          {
            if (optionType != OptionType.Bar && ((int)val + increment <= 0) ||
              optionType == OptionType.Bar && ((int)val + increment - minValue) / (maxValue - minValue) <= 0)
            {
              increment = 0;
            }
          }
          // The bounds are widened to whole numbers: minValue 0.5 and maxValue 9.5 allow 0..10.
          info.SetValue(null, Mathf.RoundToInt(Mathf.Clamp((int)val + increment, Mathf.FloorToInt(minValue), Mathf.CeilToInt(maxValue))));
        }
        else if (info.FieldType == typeof(bool))
        {
          // Any positive step sets true and any other sets false, so right turns the option on and
          // left turns it off.
          info.SetValue(null, (increment > 0) ? true : false);
        }
        else if (info.FieldType.IsEnum)
        {
          // Enums step by declaration position and stop at the first and last values instead of
          // wrapping.
          int valueIndex = Array.IndexOf(Enum.GetValues(info.FieldType), val);
          valueIndex = Mathf.Clamp(valueIndex + (int)increment, 0, Enum.GetValues(info.FieldType).Length - 1);
          int integralVal = (int)Enum.GetValues(info.FieldType).GetValue(valueIndex);
          object enumVal = Enum.ToObject(info.FieldType, integralVal);
          info.SetValue(null, enumVal);
        }
        else if (info.FieldType == typeof(string))
        {
          // If no entry matches the current string, nothing is written, though the display is
          // still refreshed.
          int id = -1;
          for (int idx = 0; idx < stringOptions.Length && id == -1; idx++)
          {
            if ((string)val == stringOptions[idx].localizedStringID)
            {
              id = idx;
            }
          }

          if (id != -1)
          {
            id += (int)increment;
            // String options wrap: stepping back from the first entry gives the last, and past the
            // last gives the first.
            if (id < 0)
            {
              id = stringOptions.Length - 1;
            }
            else if (id >= stringOptions.Length)
            {
              id = 0;
            }
            info.SetValue(null, stringOptions[id].localizedStringID);
          }
        }
        else
        {
          found = false;
        }
      }
    }
    if (found)
    {
      return SetOptionValue();
    }
    return found;
  }
  #endregion

  #region Set value from type and value

  public void SetValue(float value)
  {
    switch (optionType)
    {
    case OptionType.Float:
      value_label.text = value.ToString("0.0");
      break;
    case OptionType.Int:
      value_label.text = ((int)value).ToString();
      break;
    case OptionType.Bar:
      // Example: min 0, max 10, value 3.7 gives 0.37, which snaps to the nearest 0.05 step (7.4
      // rounds to 7) and shows "0.35".
      float normalizedValue = (value - minValue) / (maxValue - minValue);
      normalizedValue = Mathf.RoundToInt(normalizedValue / 0.05f) * 0.05f;
      value_label.text = Mathf.Clamp(normalizedValue, 0, 1).ToString("0.00");
      value_bar_fill.fillAmount = Mathf.Clamp(normalizedValue, 0, 1);
      break;
    case OptionType.Strings:
      // The nearest associatedValue wins, and the strict comparison keeps the earlier entry on
      // ties; with values 0, 1, 2 an input of 1.4 shows entry 1.
      float smallestDelta = float.MaxValue;
      for (int i = 0; i < stringOptions.Length; i++)
      {
        if (Mathf.Abs(value - stringOptions[i].associatedValue) < smallestDelta)
        {
          if (!dontLocalizeStringedOptions)
          {
            value_label.text = ScriptLocalization.Get(stringOptions[i].localizedStringID);
          }
          else
          {
            value_label.text = stringOptions[i].localizedStringID;
          }
          smallestDelta = Mathf.Abs(value - stringOptions[i].associatedValue);
        }
      }
      break;
    default:
      throw new GameOptionException("Wrong option format");
    }
  }

  public void SetValue(int value)
  {
    switch (optionType)
    {
    case OptionType.Float:
      value_label.text = value.ToString("0.0");
      break;
    case OptionType.Int:
      value_label.text = value.ToString();
      break;
    case OptionType.Strings:
      if (!dontLocalizeStringedOptions)
      {
        // Here value is an index into stringOptions, taken from an enum's position.
        value_label.text = ScriptLocalization.Get(stringOptions[value].localizedStringID);
      }
      else
      {
        value_label.text = stringOptions[value].localizedStringID;
      }
      // A locked entry starts the blink animation, which later steps back one entry.
      if (stringOptions[value].locked && !lockSelectionInput)
      {
        StartCoroutine(ForbidAnimation(AudioHelper.AUDIO_FX_NAME_WEAPON_NOAMMO));
      }
      break;
    default:
      throw new GameOptionException("Wrong option format");
    };
  }

  public void SetValue(bool value)
  {
    switch (optionType)
    {
    case OptionType.OnOff:
      // The ON and OFF text is written as is, without localization.
      value_label.text = value ? "ON" : "OFF";
      break;
    case OptionType.Int:
      value_label.text = value ? "1" : "0";
      break;
    default:
      throw new GameOptionException("Wrong option format");
    }
  }

  public void SetValue(string value)
  {
    switch (optionType)
    {
    case OptionType.Strings:
      value_label.text = value;
      break;
    default:
      throw new GameOptionException("Wrong option format");
    }
  }

  #endregion

  #region Get value

  /// <summary>
  /// Returns the setting in numeric form: floats and ints as they are, bools as 1 or 0, and strings
  /// as the associatedValue of the entry matching the raw ID or its localized text, with 0 when
  /// nothing matches.
  /// </summary>
  public float GetValue()
  {
    if (!string.IsNullOrEmpty(optionID))
    {
      Type settingsType = typeof(GameSettings);
      System.Reflection.FieldInfo info = settingsType.GetField(optionID);
      if (info != null)
      {
        object val = info.GetValue(System.Reflection.BindingFlags.Static);
        if (info.FieldType == typeof(float))
        {
          return (float)val;
        }
        else if (info.FieldType == typeof(short) || info.FieldType == typeof(int) || info.FieldType == typeof(long))
        {
          return (int)val;
        }
        else if (info.FieldType == typeof(bool))
        {
          return ((bool)val) ? 1 : 0;
        }
        else if (info.FieldType.IsEnum)
        {
          // Unlike SetOptionValue, this returns the enum's cast value rather than its position in
          // the declaration list.
          return (int)val;
        }
        else if (info.FieldType == typeof(string))
        {
          for (int i = 0; i < stringOptions.Length; i++)
          {
            if ((string)val == stringOptions[i].localizedStringID
              || !dontLocalizeStringedOptions && (string)val == ScriptLocalization.Get(stringOptions[i].localizedStringID))
            {
              return stringOptions[i].associatedValue;
            }
          }
          return 0;
        }
      }
    }
    return 0;
  }
  #endregion

  #region UI Callbacks

  public override void OnMove(AxisEventData eventData)
  {
    base.OnMove(eventData);
    //check that the option exists and is enabled prior to moving the value
    if (!lockSelectionInput)
    {
      // Only horizontal moves past 0.5 in either direction change the value; base.OnMove has
      // already handled navigation.
      if (eventData.moveVector.x > 0.5f || eventData.moveVector.x < -0.5f)
      {
        IncrementOptionValue(increment * Mathf.Sign(eventData.moveVector.x));
        if (OnValueChange != null)
        {
          OnValueChange(GetValue());
        }
      }
    }
  }

  public override void OnSelect(BaseEventData eventData)
  {
    base.OnSelect(eventData);
    // Colors come from the Selectable's color block, so all three graphics must be assigned.
    label.color = colors.highlightedColor;
    value_label.color = colors.highlightedColor;
    value_bar_fill.color = colors.highlightedColor;
  }

  public override void OnDeselect(BaseEventData eventData)
  {
    base.OnDeselect(eventData);
    label.color = colors.normalColor;
    value_label.color = colors.normalColor;
    value_bar_fill.color = colors.normalColor;
  }

  private IEnumerator ForbidAnimation(string soundName)
  {
    // The previous lock state is restored at the end rather than simply cleared.
    bool lockStatus = lockSelectionInput;
    lockSelectionInput = true;
    int blinkCount = 0;

    if (soundName != null)
    {
      AudioHelper.PlaySound(soundName);
    }
    // Five steps 0.1 s apart, about half a second: steps 0, 2 and 4 are highlighted and steps 1
    // and 3 are red.
    while (blinkCount < 5)
    {
      if (blinkCount % 2 == 0)
      {
        value_label.color = colors.highlightedColor;
      }
      else
      {
        value_label.color = Color.red;
      }
      blinkCount++;
      yield return new WaitForSeconds(0.1f);
    }
    // restore previous index
    IncrementOptionValue(-1);
    lockSelectionInput = lockStatus;
    value_label.color = colors.highlightedColor;
  }

  #endregion
}

/// <summary>
/// Thrown by the SetValue overloads when the option type does not fit the value's type.
/// </summary>
public class GameOptionException
  : Exception
{
  public GameOptionException(string message) : base(message)
  {
  }
}
