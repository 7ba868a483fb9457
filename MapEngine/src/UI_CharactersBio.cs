/*
 * Runs the character biography browser: a vertical film strip of portraits with a shared text
 * panel for the selected one. OnEnable starts the intro animation, sets the back key label and
 * refreshes every entry, so previews and text match the current lock state and language. Update
 * steps the selection once per push of the vertical menu axis and slides the strip toward it. It
 * also fades the previews that are not selected and returns to the main menu on Cancel. An entry
 * unlocks through story progress in the current session or a cheat flag.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System;
using Rewired;
using static Globals.AnimatorHashes;
using SessionManagement;

public class UI_CharactersBio : MonoBehaviour {

    /// <summary>
    /// Number of entries. It is a float, so it is compared with int indices and cast back to int.
    /// portraits and the strip children are indexed up to BIOS_COUNT - 1.
    /// </summary>
    private const float BIOS_COUNT = 8.0f;

    public static readonly string CONTROLLERNAME_CANCEL = "Cancel";
    public static readonly string CONTROLLERNAME_BACK = "Back";
    
    /// <summary>
    /// Per-entry data: the name shown when unlocked, plus the unlocked (image_on) and locked
    /// (image_off) preview sprites.
    /// </summary>
    [Serializable]
    public struct CharacterBioPortrait
    {
        public string name;
        public Sprite image_on;
        public Sprite image_off;
    }

    /// <summary>
    /// Font, size and line spacing for the bio text when GameSettings.LANGUAGE matches language. An
    /// English entry serves as the fallback.
    /// </summary>
    [Serializable]
    public struct CharactersBioFontOverride
    {
        public GameSettings.SupportedLanguages language;
        public Font font;
        public int fontSize;
        public float spacing;
    }

    public int SelectionIndex_playerNumber { get; private set; }
    /// <summary>
    /// Stays true after a step until the axis returns within ±0.5.
    /// </summary>
    public bool InputLocked { get { return lockInput; }}


    public RectTransform filmSelector;
    public RectTransform filmElement;
    public Animator pointer;
    public Animator arrowUp;
    public Animator arrowDown;
    public Animator returnButton;

    public Image overlay;

    public CharacterBioPortrait[] portraits;
    public CharactersBioFontOverride[] fontsOverride;

    /// <summary>
    /// -1 means nothing is selected yet. Update treats -1 like a downward push, so the first
    /// unlocked frame moves the selection to 0.
    /// </summary>
    public int selectionIndex = -1;

    /// <summary>
    /// Lerp rate per second for both the strip scrolling and the preview fading; higher values
    /// converge faster.
    /// </summary>
    public float speed = 1.0f;

    private bool lockInput = false;

    private void OnEnable()
    {
        //Intro
        StartCoroutine(IntroAnimation(null));

        //Ritocco footer
        if ((Input.GetJoystickNames().Length == 0) || string.IsNullOrEmpty(Input.GetJoystickNames()[0]))
        {
            pointer.transform.Find("ButtonBack/Label").GetComponent<Text>().text = "ESC";
        }
        else
        {
            pointer.transform.Find("ButtonBack/Label").GetComponent<Text>().text = "B";
        }

        //Aggiornamento credits in base alla lingua selezionata
        for (int i = 0; i < BIOS_COUNT; i++)
        {
            // Every entry writes to the same text panel, so after this loop the panel holds entry
            // 7's data. The refresh below puts back the current selection's data.
            RefreshData(i);
        }

        //Aggiornamento data se serve un update immediato
        if (selectionIndex >= 0)
            RefreshData(selectionIndex);
    }

    private void Update()
    {
        //Motion
        if(ReInput.players.GetSystemPlayer().GetAxis("VerticalMenu") > 0.5F)
        {
            // A step happens only while lockInput is false. The lock clears only when the axis is
            // back within ±0.5 and selectionIndex is not -1, so holding the stick moves one step.
            if(!lockInput)
            {
                // Moving up clamps at 0, and at 0 the up arrow is hidden.
                selectionIndex--;
                if(selectionIndex < 0)
                    selectionIndex = 0;

                lockInput = true;
                arrowUp.SetTrigger(GenericAnimator.Parameters.OneShotTrigger2);
                
                //Frecce
                arrowUp.GetComponent<Image>().enabled = (selectionIndex > 0);
                arrowDown.GetComponent<Image>().enabled = (selectionIndex < (BIOS_COUNT - 1));

                RefreshData(selectionIndex);
            }
        }
        else if(ReInput.players.GetSystemPlayer().GetAxis("VerticalMenu") < -0.5F || selectionIndex == -1)
        {
            // When selectionIndex is -1 this branch runs with no input at all, stepping to 0 to
            // select the first entry.
            if(!lockInput)
            {
                selectionIndex++;
                // Moving down clamps at the last entry, 7, and there the down arrow is hidden.
                if(selectionIndex >= BIOS_COUNT)
                    selectionIndex = (int)BIOS_COUNT - 1;

                lockInput = true;
                arrowDown.SetTrigger(GenericAnimator.Parameters.OneShotTrigger2);

                //Frecce
                arrowUp.GetComponent<Image>().enabled = (selectionIndex > 0);
                arrowDown.GetComponent<Image>().enabled = (selectionIndex < (BIOS_COUNT - 1));

                RefreshData(selectionIndex);
            }
        }
        else
            lockInput = false;

        //Movimento della film strip
        float destination = selectionIndex * filmElement.rect.size.y;
        // Exponential smoothing toward index × element height. With an element 200 high and index
        // 3 the target is 600; at speed 1 and 60 fps each frame closes about 1/60 of the remaining
        // gap.
        filmSelector.anchoredPosition = new Vector2(0, Mathf.Lerp(filmSelector.anchoredPosition.y, destination, Time.deltaTime * speed));

        //Fade Controller
        int childCount = 0;
		// Only children named "Element_..." are counted, so childCount matches selectionIndex when
		// those children are in entry order. The selected preview fades toward alpha 1 and the
		// others toward 0.25.
		foreach(Transform child in filmSelector)
		{
            if (child.name.StartsWith("Element_"))
            {
                float targetAlpha = 0.0F;

                if (childCount == selectionIndex)
                    targetAlpha = Mathf.Lerp(child.Find("Preview").GetComponent<Image>().color.a, 1.0F, Time.deltaTime * speed);
                else
                    targetAlpha = Mathf.Lerp(child.Find("Preview").GetComponent<Image>().color.a, 0.25F, Time.deltaTime * speed);

                // Color.white times alpha scales RGB too, so previews that are not selected also
                // darken as well as turn transparent.
                child.Find("Preview").GetComponent<Image>().color = Color.white * targetAlpha;

                childCount++;
            }
		}

        // Go back
        if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_CANCEL))
        {
            // Hides this panel, re-enables the sibling Menu_0_main and resets its selection. The
            // parent must hold both that sibling and a UI_MainMenu.
            gameObject.SetActive(false);
            transform.parent.Find("Menu_0_main").gameObject.SetActive(true);
            transform.parent.GetComponent<UI_MainMenu>().ResetSelection();
        }
    }

    /// <summary>
    /// An unlocked entry writes its name, localized bio and image_on sprite to the shared panel. A
    /// locked one writes the localized locked label, an empty bio and image_off. Every font
    /// override matching the current language is applied in array order, so the last match wins.
    /// With no match the English entry is used, and without one the font is left unchanged.
    /// </summary>
    private void RefreshData(int index)
    {
        if (!GetLockStatus(index))
        {
            //Refresh bio
            pointer.transform.Find("TextContainer/Name").GetComponent<Text>().text = portraits[index].name;

            string key = string.Empty;
            // Maps an entry index to its localization key. An index outside 0 to 7 leaves key
            // empty.
            switch (index)
            {
                case 0:
                    key = "bio/BIO_PIERO";
                    break;
                case 1:
                    key = "bio/BIO_LANZETTA";
                    break;
                case 2:
                    key = "bio/BIO_TONY";
                    break;
                case 3:
                    key = "bio/BIO_CIRO";
                    break;
                case 4:
                    key = "bio/BIO_ELENA";
                    break;
                case 5:
                    key = "bio/BIO_LUCIA";
                    break;
                case 6:
                    key = "bio/BIO_AFRICANA";
                    break;
                case 7:
                    key = "bio/BIO_TORINESE";
                    break;
            }
            pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(key);

            //Anteprima sfondo
            filmSelector.transform.GetChild(index).Find("Preview").GetComponent<Image>().sprite = portraits[index].image_on;

            //FontSize
            bool found = false;
            for (int i = 0; i < fontsOverride.Length; i++)
            {
                if (GameSettings.LANGUAGE == fontsOverride[i].language)
                {
                    pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().font = fontsOverride[i].font;
                    // Font size is floored at 8.
                    pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().fontSize = Mathf.Max(8, fontsOverride[i].fontSize);
                    pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().lineSpacing = fontsOverride[i].spacing;
                    found = true;
                }
            }

            if (!found)
            {
                for (int i = 0; i < fontsOverride.Length; i++)
                {
                    if (fontsOverride[i].language == GameSettings.SupportedLanguages.English)
                    {
                        pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().font = fontsOverride[i].font;
                        pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().fontSize = Mathf.Max(8, fontsOverride[i].fontSize);
                        pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().lineSpacing = fontsOverride[i].spacing;
                    }
                }
            }
        }
        else
        {
            //Refresh bio info
            pointer.transform.Find("TextContainer/Name").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_generic_locked");
            pointer.transform.Find("TextContainer/Bio").GetComponent<Text>().text = string.Empty;

            //Anteprima sfondo
            filmSelector.transform.GetChild(index).Find("Preview").GetComponent<Image>().sprite = portraits[index].image_off;
        }
    }

    /// <summary>
    /// Returns true when the entry is locked. The unlockAllLevels cheat unlocks every entry, and
    /// with no current session every entry is locked. Otherwise entries 0 to 2 follow story
    /// progress keys 0 to 2 and entries 3 to 7 follow keys 4 to 8, skipping key 3. A key missing
    /// from storyProgress, or not completed, counts as locked.
    /// </summary>
    private bool GetLockStatus(int selectionIndex)
    {
        if ((SingletonMonoBehaviour<GameCheats>.instance != null) && SingletonMonoBehaviour<GameCheats>.instance.unlockAllLevels)
        {
            return false;
        }
        else
        {
            if (GameFlow.CurrentSession != null)
            {
                switch (selectionIndex)
                {
                    //Arena 1 perso al primo
                    case 0:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(0))
                            return !GameFlow.CurrentSession.storyProgress[0].completed;
                        else return true;

                    //Arena 2 perso al secondo
                    case 1:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(1))
                            return !GameFlow.CurrentSession.storyProgress[1].completed;
                        else return true;

                    //Arena 3 perso al terzo
                    case 2:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(2))
                            return !GameFlow.CurrentSession.storyProgress[2].completed;
                        else return true;

                    //Arena 4 perso al quinto
                    case 3:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(4))
                            return !GameFlow.CurrentSession.storyProgress[4].completed;
                        else return true;

                    //Arena 5 perso al sesto
                    case 4:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(5))
                            return !GameFlow.CurrentSession.storyProgress[5].completed;
                        else return true;

                    //Arena 6 perso al settimo
                    case 5:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(6))
                            return !GameFlow.CurrentSession.storyProgress[6].completed;
                        else return true;

                    //Arena 7 perso all'ottavo
                    case 6:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(7))
                            return !GameFlow.CurrentSession.storyProgress[7].completed;
                        else return true;

                    //Arena 8 perso al nono
                    case 7:
                        if (GameFlow.CurrentSession.storyProgress.ContainsKey(8))
                            return !GameFlow.CurrentSession.storyProgress[8].completed;
                        else return true;

                    default:
                        return true;
                }
            }
            else
                return true;
        }
    }

    /// <summary>
    /// Hides the panel, fires the intro triggers on both arrows and the pointer, then waits for the
    /// pointer to leave its Idle state. Alpha then rises by 0.7 per scaled second, about 1.4 s at
    /// normal speed, until it is full or the pointer is back in Idle. After that alpha snaps to 1
    /// and arrow visibility is set. OnFinish is optional; OnEnable passes null.
    /// </summary>
    private IEnumerator IntroAnimation(Action OnFinish)
    {
        //Setup pannello
        pointer.GetComponent<CanvasGroup>().alpha = 0.0F;

        //Sfoglio le frecce a giro
        arrowUp.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);
        arrowDown.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);

        //Animazione mano
        pointer.SetTrigger(GenericAnimator.Parameters.OneShotTrigger1);

        //Attendo che d? il La
        while (pointer.GetCurrentAnimatorStateInfo(0).shortNameHash == GenericAnimator.States.Idle)
        {
            yield return null;
        }

        //Fade in dell'indicazione
        while (pointer.GetCurrentAnimatorStateInfo(0).shortNameHash != GenericAnimator.States.Idle && pointer.GetComponent<CanvasGroup>().alpha < 1.0F)
        {
            pointer.GetComponent<CanvasGroup>().alpha += Time.deltaTime * 0.7f;
            yield return null;
        }

        //Setup in partenza
        pointer.GetComponent<CanvasGroup>().alpha = 1.0F;

        //Frecce
        arrowUp.GetComponent<Image>().enabled = (selectionIndex > 0);
        arrowDown.GetComponent<Image>().enabled = (selectionIndex < (BIOS_COUNT - 1));

        //Azioni di fine animazione
        if (OnFinish != null) OnFinish();
    }
}
