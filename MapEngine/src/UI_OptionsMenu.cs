/*
 * Drives a scrollable options screen. When enabled, it resets each selectable's colours, selects
 * the first selectable, has each UI_OptionElement reload its value and moves the container back to
 * the top. Start sizes rows and text from fontSize, hooks value-change handlers by optionID, fills
 * the resolution list from Screen.resolutions and may lock the last difficulty entry. Each frame,
 * Update closes the menu and saves settings on Escape or the Cancel button, and restores a
 * selection if none is set. It also eases the container toward a scroll target chosen from where
 * the selected element sits.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class UI_OptionsMenu : MonoBehaviour
{
    public EventSystem eventSystem;
    /// <summary>
    /// The container eases toward scrollOffset_target; scrollOffset_current is only written here,
    /// set to the target once the container is within SCROLL_SPEED of it.
    /// </summary>
    float scrollOffset_target = 0;
    float scrollOffset_current = 0;

    /// <summary>
    /// Serves both as the snap distance in Update and as the Lerp rate multiplier on
    /// Time.deltaTime.
    /// </summary>
    private const float SCROLL_SPEED = 1f;

    public RectTransform container;

    readonly string CONTROLLERNAME_CANCEL = "Cancel";
    readonly string CONTROLLERNAME_BACK = "Back";

    public int fontSize = 10;

    private void OnEnable()
    {
        // Puts every Selectable's texts, and an option's bar fill, back to the normal colour, so
        // no element keeps a leftover state colour before the first one is selected below.
        foreach (Selectable s in transform.GetComponentsInChildren<Selectable>())
        {
            foreach (Text t in s.transform.GetComponentsInChildren<Text>())
            {
                t.color = s.colors.normalColor;
            }
            UI_OptionElement o = s.GetComponent<UI_OptionElement>();
            if (o != null)
            {
                o.value_bar_fill.color = o.colors.normalColor;
            }
        }

        Selectable firstSelectable = transform.GetComponentInChildren<Selectable>();
        if (firstSelectable != null)
        {
            eventSystem.SetSelectedGameObject(firstSelectable.gameObject);
            firstSelectable.OnSelect(null);
        }


        foreach (UI_OptionElement o in this.gameObject.GetComponentsInChildren<UI_OptionElement>())
        {
            o.SetOptionValue();
        }

        // Zeroes both the scroll target and the container's y, keeping its x, so reopening the
        // menu starts at the top.
        this.scrollOffset_target = 0;
        if (this.container != null)
        {
            this.container.anchoredPosition = new Vector3(this.container.anchoredPosition.x, 0);
        }
    }

    // Use this for initialization
    void Start ()
    {
        foreach (UI_OptionElement o in this.gameObject.GetComponentsInChildren<UI_OptionElement>())
        {
            // Row height is fontSize + 4, so the default 10 gives 14-unit rows; a Bar option's bar
            // is half the font size tall, 5 units at the default.
            o.GetComponent<RectTransform>().sizeDelta = new Vector2(o.GetComponent<RectTransform>().sizeDelta.x, this.fontSize + 4);
            foreach (Text t in o.gameObject.GetComponentsInChildren<Text>(true))
            {
                t.fontSize = fontSize;
            }
            if (o.optionType == UI_OptionElement.OptionType.Bar)
            {
                o.value_bar.sizeDelta = new Vector2(o.value_bar.sizeDelta.x, fontSize * 0.5f);
            }
            if (o.optionID == "LANGUAGE")
            {
                o.OnValueChange += LanguageSwitch;
            }
            if (o.optionID == "AUDIO_VOLUME_MUSIC")
            {
                o.OnValueChange += VolumeSwitch_Music;
            }
            if (o.optionID == "AUDIO_VOLUME_FX")
            {
                o.OnValueChange += VolumeSwitch_FX;
            }
            if (o.optionID == "AIMCURSOR_SPEED_MOUSE")
            {
            }
            if (o.optionID == "AIM_ASSIST_GLOBAL_VALUE_KEYBOARD")
            {
            }
            if (o.optionID == "SCREENRESOLUTION")
            {
                List<string> resolutions = new List<string>();
                // Walks Screen.resolutions from last to first, keeps only sizes of at least
                // 640x360 and drops repeated width x height strings, so two entries for 1920x1080
                // at different refresh rates become one "1920x1080".
                for (int i = Screen.resolutions.Length - 1; i >= 0 ; i--)
                {
                    if(Screen.resolutions[i].width >= 640 && Screen.resolutions[i].height >= 360)
                    {
                        string res = string.Format("{0}x{1}", Screen.resolutions[i].width, Screen.resolutions[i].height);
                        if (!resolutions.Contains(res))
                        {
                            resolutions.Add(res);                            
                        }
                    }
                }
                // The array is replaced; each entry's localizedStringID holds the raw size text,
                // and its associatedValue holds its index in this list.
                o.stringOptions = new UI_OptionElement.StringedOption[resolutions.Count];
                for (int i = 0; i < resolutions.Count; i++)
                {
                    o.stringOptions[i].localizedStringID = resolutions[i];
                    o.stringOptions[i].associatedValue = i;
                }
            }
            if (o.optionID == "DIFFICULTY")
            {
                if ((SessionManagement.GameFlow.CurrentSession != null))
                {
                    // Locks the last difficulty entry while the session has never finished the
                    // game and there is either no GameCheats instance or its unlockAllLevels is
                    // off; with no current session, the lock flag is left as it is.
                    o.stringOptions[o.stringOptions.Length - 1].locked = !SessionManagement.GameFlow.CurrentSession.EverFinishedGame() && (SingletonMonoBehaviour<GameCheats>.instance == null || !SingletonMonoBehaviour<GameCheats>.instance.unlockAllLevels);
                }
            }
        }

        // Headers one level under the children of "Container" get a font two points larger than
        // the option text.
        foreach (Transform child in this.transform.Find ("Container")) {
			if (child.Find ("Header") != null)
		    {
				if(child.Find("Header").GetComponent<Text>() != null)
			    {
					child.Find("Header").GetComponent<Text>().fontSize = fontSize + 2;
				}
			}
		}
	}

    // Update is called once per frame
    void Update ()
    {
        // Hides this menu and, if a sibling "Menu_0_main" exists, shows it again and resets the
        // main menu's selection; it then applies the resolution, validates profile-dependent
        // options and saves.
        if (Input.GetKeyDown(KeyCode.Escape) || ReInput.players.GetSystemPlayer().GetButtonDown(this.CONTROLLERNAME_CANCEL))
        {
            this.gameObject.SetActive(false);
            if (transform.parent != null && transform.parent.Find("Menu_0_main") != null)
            {
                transform.parent.Find("Menu_0_main").gameObject.SetActive(true);
                transform.parent.GetComponent<UI_MainMenu>().ResetSelection();
            }
            GameSettings.ApplyScreenResolutionChange();
            GameSettings.ValidateProfileDependantOptions();
            GameSettings.Save(true);
        }

        // If the selection is lost, the first selectable is reselected, but only when its own
        // GameObject is active.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            Selectable firstSelectable = transform.GetComponentInChildren<Selectable>();
            if (firstSelectable != null && firstSelectable.gameObject.activeSelf)
            {
                this.eventSystem.SetSelectedGameObject(firstSelectable.gameObject);
                firstSelectable.OnSelect(null);
            }
        }


        if (this.container != null)
        {
            // While more than SCROLL_SPEED (1 unit) from the target, the container moves by a Lerp
            // factor of deltaTime; at 60 fps that covers about 1/60 of the remaining distance per
            // frame.
            if (Mathf.Abs(this.scrollOffset_target - container.anchoredPosition.y) > SCROLL_SPEED)
            {
                this.container.anchoredPosition = new Vector3(this.container.anchoredPosition.x, Mathf.Lerp(this.container.anchoredPosition.y, this.scrollOffset_target, Time.deltaTime * SCROLL_SPEED));
            }
            else
            {
                this.scrollOffset_current = this.scrollOffset_target;
            }
            // The selected element's y plus its parent's y gives its position within the
            // container's content.
            float po_y = this.eventSystem.currentSelectedGameObject.GetComponent<RectTransform>().anchoredPosition.y + this.eventSystem.currentSelectedGameObject.transform.parent.GetComponent<RectTransform>().anchoredPosition.y;
            // If the selection sits below the menu's height offset by the target, the target
            // becomes the element's negated y. If it sits above the first child's y minus the
            // target, the target becomes the element's y.
            if (po_y <= -(this.GetComponent<RectTransform>().rect.height) + this.scrollOffset_target)
            {
                this.scrollOffset_target = -this.eventSystem.currentSelectedGameObject.GetComponent<RectTransform>().anchoredPosition.y;
            }
            else if (po_y >= this.container.GetChild(0).GetComponent<RectTransform>().anchoredPosition.y - this.scrollOffset_target )
            {
                this.scrollOffset_target = +this.eventSystem.currentSelectedGameObject.GetComponent<RectTransform>().anchoredPosition.y;
            }

        }

    }

    void LanguageSwitch(float languageIndex)
    {
        // After the language is applied, refreshes every LabelLocalizer under the main menu,
        // inactive ones included, then reloads the Strings-type options so their shown labels use
        // the new language.
        GameSettings.ApplyLanguageChange();

        UI_MainMenu main = GameObject.FindObjectOfType<UI_MainMenu>();
        if (main != null)
        {
            foreach(LabelLocalizer locs in main.gameObject.GetComponentsInChildren<LabelLocalizer>(true))
            {
                locs.Refresh();
            }
        }

        foreach(UI_OptionElement options in this.gameObject.GetComponentsInChildren<UI_OptionElement>(true))
        {
            if (options.optionType == UI_OptionElement.OptionType.Strings)
            {
                options.SetOptionValue();
            }
        }
    }
    void VolumeSwitch_FX(float volumeValue)
    {
        GameSettings.ApplyVolumeChange();
        // Plays a revolver sound as a sample of the new effects volume, unless audio is muted.
        if (!AudioHelper.IsMuted())
        {
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_REVOLVER);
        }
    }
    void VolumeSwitch_Music(float volumeValue)
    {
        GameSettings.ApplyVolumeChange();
    }

    void ResolutionSwitch(float selectionIndex)
    {
    }
}
