/*
 * Drives a vertical level menu. Update reads the Rewired system player's menu axes to move
 * selectionIndex and to switch between one and two players. It then slides the film strip toward
 * the chosen element and fades the previews. On a join input it reserves control suffixes for the
 * player and sidekick, then either starts DelayedLevelLoad or opens a sub-selector child.
 * RefreshData fills the pointer texts from descriptions, using GetLockStatus, which reads
 * GameFlow.CurrentSession.storyProgress unless the unlock-all cheat is on. OnEnable clears the
 * sub-selector flags, may jump to the level after the last completed one, and starts
 * IntroAnimation.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using SessionManagement;
using Globals;
using Rewired;

public class UI_LevelSelector : MonoBehaviour
{
    /// <summary>
    /// 0 means one player and 1 means two; RefreshData uses this value and 1 minus it as child
    /// indices of twoPlayersSelector, so it must stay 0 or 1.
    /// </summary>
    public int SelectionIndex_playerNumber { get; private set; }

    [Header("LEVEL SELECTOR")]
    public RectTransform filmSelector;
    public RectTransform filmElement;
    public RectTransform subSelector;

    /// <summary>
    /// -1 means nothing is selected yet; Update's down branch also fires while the value is -1, so
    /// the first unlocked frame moves it to 0.
    /// </summary>
    public int selectionIndex = -1;
    /// <summary>
    /// Multiplies Time.deltaTime in the Lerps for the film position and the preview alpha, so a
    /// higher value gives a faster approach.
    /// </summary>
    public float speed = 1f;

    [Header("UI ELEMENTS")]
    public Animator pointer;
    public Animator arrowUp;
    public Animator arrowDown;
    public Animator arrowLeft;
    public Animator confirmButton;
    public Animator returnButton;
    public Image overlay;
    public RectTransform twoPlayersSelector;

    [Header("UI PARAMETERS")]
    public string menuTag = string.Empty;
    /// <summary>
    /// Blocks all navigation in Update while a launch is pending; DelayedLevelLoad sets it and
    /// clears it again.
    /// </summary>
    bool loading;

    public UI_LeaderboardViewer leaderboardViewer;

    public LevelLoaderDescription[] descriptions;

    /// <summary>
    /// Rewired action name checked to close the sub-selector or to leave this menu for the main
    /// menu.
    /// </summary>
    public static readonly string CONTROLLERNAME_CANCEL = "Cancel";
    public static readonly string CONTROLLERNAME_BACK = "Back";

    /// <summary>
    /// Latch for vertical moves: set by an up or down step and cleared only on a frame when no menu
    /// axis passes 0.5, so a held stick moves one entry per push.
    /// </summary>
    bool lockInput = false;
    public bool InputLocked { get { return lockInput; } }

    /// <summary>
    /// When set, OnEnable selects the entry after the highest completed story index.
    /// </summary>
    public bool AutoGoToNextLevel;

    /// <summary>
    /// One menu entry. sceneType and levelToLoad decide whether DelayedLevelLoad loads anything.
    /// openSubSelector routes a confirm to the sub-selector child named after the index. title and
    /// subtitle are suffixes appended to a localization category. allow2Players gates the
    /// two-player option.
    /// </summary>
    [System.Serializable]
    public struct LevelLoaderDescription
    {
        public SceneType sceneType;
        public string sceneOverride;
        public bool openSubSelector;

        public string title;
        public string subtitle;

        public TextAsset levelToLoad;
        public int checkPointIndex;
        public Vector2 checkPointPosition; 
        public MotionComic.MotionComicData preludeToLoad;

        public bool allow2Players;
    }

    private void OnEnable()
    {
        // Without the unlock cheat, every entry loses its sub-selector, so a confirm always goes
        // straight to DelayedLevelLoad.
        if(GameCheats.instance == null || !GameCheats.instance.unlockAllLevels)
        {
            for(int i = 0; i < descriptions.Length; i++)
                descriptions[i].openSubSelector =  false;
        }

        //On enable, if AutoGoToNextLevel is on, get the last completed level of the current session and move the selectionIndex to the next level
        if(GameFlow.CurrentSession != null && AutoGoToNextLevel)
        {
            // Tracks the highest completed key. For example, completed keys 0, 1 and 2 give 2, so
            // the selection becomes 3, clamped to the last entry; with none completed it stays -1
            // and the selection becomes 0.
            int index = -1;
            foreach (KeyValuePair<int, GameLevelProgressData> st in GameFlow.CurrentSession.storyProgress)
            {
                if(st.Value.completed && st.Key > index)
                    index = st.Key;
            }

            // With an empty descriptions array, the clamp yields -1, which the range check below
            // then skips.
            selectionIndex = Mathf.Min(index + 1, descriptions.Length - 1);
        }

        // Guarded because selectionIndex may still be -1 here; RefreshData indexes descriptions
        // directly.
        if (selectionIndex >= 0 && selectionIndex < descriptions.Length)
            RefreshData(selectionIndex);

        StartCoroutine(IntroAnimation(null));

        // Shows "ESC" when no joystick is reported or the first name is empty, otherwise "B".
        if (Input.GetJoystickNames().Length == 0 || string.IsNullOrEmpty(Input.GetJoystickNames()[0]))
            pointer.transform.Find("ButtonBack/Label").GetComponent<Text>().text = "ESC";
        else
            pointer.transform.Find("ButtonBack/Label").GetComponent<Text>().text = "B";

        // Hides the sub-selector and all its children so that Update's sub-selector branch does
        // not swallow input on entry.
        if (subSelector != null)
        {
            subSelector.gameObject.SetActive(false);
            foreach (Transform t in subSelector.transform)
                t.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        bool intercept = false;

        // While the leaderboard is not Closed, navigation and launching are skipped and the film
        // keeps its x position instead of snapping to 0.
        if(leaderboardViewer != null && leaderboardViewer.CurrentStatus != UI_LeaderboardViewer.Status.Closed)
            intercept = true;

        if(!intercept)
        {
            //shut input down if loading or if the sub selection menu is visible
            if (loading || (subSelector != null && subSelector.gameObject.activeSelf))
            {
                //If the sub selection menu is visible, check for the cancel button to close it

                if (subSelector != null && subSelector.gameObject.activeSelf)
                {
                    // Cancel closes the open sub-selector; otherwise it is closed as soon as none
                    // of its children is active.
                    if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_CANCEL))

                        subSelector.gameObject.SetActive(false);

                    else
                    {
                        bool hasEnable = false;
                        foreach(Transform t in subSelector.transform)
                        {
                            if(t.gameObject.activeSelf)
                                hasEnable = true;
                        }

                        if(!hasEnable)
                            subSelector.gameObject.SetActive(false);
                    }
                }

                // Returning here also skips the film and preview animation for this frame.
                return;
            }

            //I/O UP

            if (ReInput.players.GetSystemPlayer().GetAxis("VerticalMenu") > 0.5f)
            {
                if (!lockInput)
                {
                    selectionIndex--;

                    // Clamps at the first entry; the step still plays the arrow trigger and takes
                    // the latch.
                    if (selectionIndex < 0)
                        selectionIndex = 0;

                    lockInput = true;
                    arrowUp.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                    // Hides each arrow at its end of the list.
                    arrowUp.GetComponent<Image>().enabled = selectionIndex > 0;
                    arrowDown.GetComponent<Image>().enabled = selectionIndex < descriptions.Length - 1;
                    RefreshData(selectionIndex);
                }
            }

            //I/O DOWN

            else if (ReInput.players.GetSystemPlayer().GetAxis("VerticalMenu") < -0.5f || selectionIndex == -1)
            {
                if (!lockInput)
                {
                    // From -1 this lands on 0, giving an initial selection without any input.
                    selectionIndex++;

                    // Clamps at the last entry, so with an empty array the index becomes -1.
                    if (selectionIndex > descriptions.Length - 1)
                        selectionIndex = descriptions.Length - 1;

                    lockInput = true;
                    arrowDown.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
                    arrowUp.GetComponent<Image>().enabled = selectionIndex > 0;
                    arrowDown.GetComponent<Image>().enabled = selectionIndex < descriptions.Length - 1;
                    RefreshData(selectionIndex);
                }
            }

            //I/O LEFT

            else if (ReInput.players.GetSystemPlayer().GetAxis("HorizontalMenu") < -0.5f)
            {
                // Left only goes back from two players to one; it does not take the vertical
                // latch.
                if (!lockInput && SelectionIndex_playerNumber == 1)
                {
                    SelectionIndex_playerNumber = 0;
                    RefreshData(selectionIndex);
                }
            }

            //I/O RIGHT

            else if (ReInput.players.GetSystemPlayer().GetAxis("HorizontalMenu") > 0.5f)
            {
                // Two players is offered only with enough devices and on an entry that allows it.
                if (!lockInput && InputHelper.EnoughDevicesForTwoPlayers() && descriptions[selectionIndex].allow2Players && SelectionIndex_playerNumber == 0)
                {
                    SelectionIndex_playerNumber = 1;
                    RefreshData(selectionIndex);
                }
            }

            //Reset the lock input
            else
                lockInput = false;

            // Runs every unlatched frame, so moving to an entry without allow2Players, or losing a
            // device, drops back to one player.
            if (!lockInput && SelectionIndex_playerNumber == 1)
            {
                if (!InputHelper.EnoughDevicesForTwoPlayers() || !descriptions[selectionIndex].allow2Players)
                {
                    SelectionIndex_playerNumber = 0;
                    RefreshData(selectionIndex);
                }
            }
        }

        //LEVEL SELECTION

        //Move the film on input
        float targetY = selectionIndex * filmElement.rect.size.y;
        // A confirm is ignored while the film is more than 20 units from its target. For example,
        // with 200-unit elements and selectionIndex 2 the target is 400, and a film at 390 counts
        // as stopped.
        bool isMoving = Mathf.Abs(filmSelector.anchoredPosition.y - targetY) > 20f;
        // The Lerp moves a fraction of the remaining distance each frame, so the film slows as it
        // nears targetY and never lands exactly on it.
        filmSelector.anchoredPosition = new Vector2(intercept ? filmSelector.anchoredPosition.x : 0f, Mathf.Lerp(filmSelector.anchoredPosition.y, targetY, Time.deltaTime * speed));
        // Counts only children whose names start with "Element_", so their sibling order must
        // match the description indices.
        int i = 0;
        foreach(Transform t in filmSelector.transform)
        {
            if(t.name.StartsWith("Element_"))
            {
                float value = 0f;
                if(i == selectionIndex)
                {
                    // The selected preview fades toward full alpha, and the others fade toward
                    // 0.25.
                    value = Mathf.Lerp(t.Find("Preview").GetComponent<Image>().color.a, 1f, Time.deltaTime * speed);
                }
                else
                {
                    value = Mathf.Lerp(t.Find("Preview").GetComponent<Image>().color.a, .25f, Time.deltaTime * speed);
                }
                // Multiplying white scales RGB too, so a dimmed preview at 0.25 is also darkened
                // to 0.25 grey.
                t.Find("Preview").GetComponent<Image>().color = Color.white * value;

                i++;
            }
        }

        //LEVEL LAUNCHER

        if(!intercept)
        {
            // The result is matched below against the keyboard and joypad suffix constants and
            // reserved as a control suffix; an empty string means no confirm this frame.
            string devInput = InputHelper.GetJoinInput(true);

            //I/O ACTION (MOUSE - CONFIRM - PLAYER JOIN)
            if (!isMoving && !lockInput && !string.IsNullOrEmpty(devInput) && selectionIndex < descriptions.Length)
            {
                bool isLocked = GetLockStatus(selectionIndex);
                // The click sound variant tells a loadable, unlocked entry apart from one that is
                // not.
                UI_MenuButton.PlayClickSound(descriptions[selectionIndex].levelToLoad != null && !isLocked);

                // Launching needs a level asset, a storyProgress entry at this index and an
                // unlocked state; otherwise only the click sound plays.
                if (descriptions[selectionIndex].levelToLoad != null && GameFlow.CurrentSession.storyProgress.ContainsKey(selectionIndex) && !isLocked)
                {
                    loading = true;

                    // In one-player mode, the device that confirmed becomes the player.
                    if (SelectionIndex_playerNumber == 0)
                    {
                        CharacterInput.ControlInterfaceNames.ReserveSuffix(devInput, TagDictionary.PLAYER);
                    }
                    else if(InputHelper.GetConnectedJoystickNumber() < 1 || !descriptions[selectionIndex].allow2Players)
                    {
                        // Two players was chosen, but with no joystick, or on an entry without
                        // two-player support, it falls back to a single player on the confirming
                        // device.
                        CharacterInput.ControlInterfaceNames.ReserveSuffix(devInput, TagDictionary.PLAYER);
                    }
                    else if(SelectionIndex_playerNumber == 1)
                    {

                        // With fewer than two joysticks, keyboard and joypad 1 pair up: whichever
                        // confirmed is the player and the other is the sidekick. Other devices
                        // reserve nothing.
                        if (InputHelper.GetConnectedJoystickNumber() < 2)
                        {
                            if(devInput == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD)
                            {
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD, TagDictionary.PLAYER);
                                // The sidekick spawner is switched on only for foot scenes.
                                if(descriptions[selectionIndex].sceneType == SceneType.FootScene)
                                    FootSceneInitializer.EnableSidekickSpawner = true;
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1, TagDictionary.PLAYER_SIDEKICK);
                            }
                            else if(devInput == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1 || devInput == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2)
                            {
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(devInput, TagDictionary.PLAYER);
                                if(descriptions[selectionIndex].sceneType == SceneType.FootScene)
                                    FootSceneInitializer.EnableSidekickSpawner = true;
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD, TagDictionary.PLAYER_SIDEKICK);
                            }
                        }
                        else
                        {
                            // With two or more joysticks, joypad 2 confirming makes joypad 1 the
                            // sidekick; any other device, keyboard included, takes the fallback.
                            if(devInput == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2)
                            {
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(devInput, TagDictionary.PLAYER);
                                if(descriptions[selectionIndex].sceneType == SceneType.FootScene)
                                    FootSceneInitializer.EnableSidekickSpawner = true;
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1, TagDictionary.PLAYER_SIDEKICK);
                            }
                            else
                            {
                                //Fallback. Player is joypad 1, while sidekick is joypad 2
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1, TagDictionary.PLAYER);
                                if(descriptions[selectionIndex].sceneType == SceneType.FootScene)
                                    FootSceneInitializer.EnableSidekickSpawner = true;
                                CharacterInput.ControlInterfaceNames.ReserveSuffix(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2, TagDictionary.PLAYER_SIDEKICK);
                            }
                        }
                    }

                    // Without a sub-selector for this entry, the level loads after a one-second
                    // overlay fade.
                    if (subSelector == null || !descriptions[selectionIndex].openSubSelector)
                    {
                        StartCoroutine(DelayedLevelLoad(descriptions[selectionIndex], 1f));
                    }
                    else
                    {
                        GameObject selectedButton = null;

                        foreach(Transform t in subSelector.transform)
                        {
                            // Sub-selector children are matched by name to the index, for example
                            // "2" for selectionIndex 2; every other child is hidden.
                            if(t.name == selectionIndex.ToString())
                            {
                                t.gameObject.SetActive(true);
                                selectedButton = t.gameObject;
                                // Passes the entry's two-player permission on to each launcher
                                // button inside the chosen child.
                                UI_Button_LevelLauncher[] btns = t.GetComponentsInChildren<UI_Button_LevelLauncher>();
                                foreach(UI_Button_LevelLauncher btn in btns)
                                    btn.levelLoadDescriptor.allow2Players = descriptions[selectionIndex].allow2Players;
                            }
                            else
                                t.gameObject.SetActive(false);
                        }

                        // If no child matches the index, the level loads directly, as if no
                        // sub-selector existed.
                        if(selectedButton == null)
                            StartCoroutine(DelayedLevelLoad(descriptions[selectionIndex], 1f));
                        else
                        {
                            StartCoroutine(DelayedSubSelectorEnable(selectedButton));
                            // loading can be released because the active sub-selector alone blocks
                            // navigation in Update.
                            loading = false;
                        }
                    }
                }
            }
            else if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_CANCEL))
            {
                // Cancel with nothing confirmed hides this menu, shows the sibling "Menu_0_main"
                // and resets the parent UI_MainMenu selection.
                gameObject.SetActive(false);
                transform.parent.Find("Menu_0_main").gameObject.SetActive(true);
                transform.parent.GetComponent<UI_MainMenu>().ResetSelection();
            }
        }
    }

    /// <summary>
    /// Writes the localized title. An unlocked entry gets its subtitle and the two-player selector;
    /// a locked one gets a generic locked subtitle and a hidden selector.
    /// </summary>
    private void RefreshData(int index)
    {
        pointer.transform.Find("TextContainer/Title").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + descriptions[index].title);
        if(!GetLockStatus(index))
        {
            pointer.transform.Find("TextContainer/Subtitle").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + descriptions[index].subtitle);
            twoPlayersSelector.gameObject.SetActive(descriptions[index].allow2Players);
            // The active player option takes the title's colour and the other turns grey, so
            // twoPlayersSelector needs at least two children.
            twoPlayersSelector.transform.GetChild(SelectionIndex_playerNumber).GetComponent<Text>().color = pointer.transform.Find("TextContainer/Title").GetComponent<Text>().color;
            twoPlayersSelector.transform.GetChild(1 - SelectionIndex_playerNumber).GetComponent<Text>().color = new Color(0.5f,0.5f,0.5f,1f);
        }
        else
        {
            pointer.transform.Find("TextContainer/Subtitle").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_generic_locked");
            twoPlayersSelector.gameObject.SetActive(false);
        }
            
    }

    /// <summary>
    /// Returns true when locked; the unlock cheat returns false for every index. A missing
    /// storyProgress entry counts as locked.
    /// </summary>
    bool GetLockStatus(int selectionIndex)
    {
        switch(menuTag)
        {
            // Arena entries follow story entries: 0 is always open, 1 follows story 3, 2 follows
            // story 4, 3 and 4 follow story 5, and any other index is locked.
            case "arena":
                if(GameCheats.instance == null || !GameCheats.instance.unlockAllLevels)
                {
                    switch(selectionIndex)
                    {
                        case 0:
                            return false;
                        case 1:
                            return GameFlow.CurrentSession.storyProgress.ContainsKey(3) ? GameFlow.CurrentSession.storyProgress[3].locked : true;
                        case 2:
                            return GameFlow.CurrentSession.storyProgress.ContainsKey(4) ? GameFlow.CurrentSession.storyProgress[4].locked : true;
                        case 3:
                        case 4:
                            return GameFlow.CurrentSession.storyProgress.ContainsKey(5) ? GameFlow.CurrentSession.storyProgress[5].locked : true;
                        default:
                            return true;
                    }
                }
                else
                    return false;
            default:
                if(GameCheats.instance == null || !GameCheats.instance.unlockAllLevels)
                    return GameFlow.CurrentSession.storyProgress.ContainsKey(selectionIndex) ? GameFlow.CurrentSession.storyProgress[selectionIndex].locked : true;
                else
                    return false;
        }
    }

    /// <summary>
    /// Hides the pointer and fires the intro triggers, waits for the pointer to leave Idle, then
    /// fades it in. It ends by setting arrow visibility for the current selection and calling
    /// OnFinish if given; OnEnable passes null.
    /// </summary>
    IEnumerator IntroAnimation(System.Action OnFinish)
    {
        pointer.GetComponent<CanvasGroup>().alpha = 0f;

        arrowUp.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        arrowDown.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        if (arrowLeft != null)
            arrowLeft.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        pointer.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        confirmButton.SetTrigger(AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        //Wait for the pointer animation to start
        while(pointer.GetCurrentAnimatorStateInfo(0).shortNameHash == AnimatorHashes.GenericAnimator.States.Idle)
            yield return null;

        // At 0.7 alpha per second the fade takes about 1.43 seconds, unless the pointer returns to
        // Idle first; either way alpha is then forced to 1.
        while (pointer.GetCurrentAnimatorStateInfo(0).shortNameHash != AnimatorHashes.GenericAnimator.States.Idle && pointer.GetComponent<CanvasGroup>().alpha < 1f)
        {
            pointer.GetComponent<CanvasGroup>().alpha += Time.deltaTime * 0.7f;
            yield return null;
        }

        pointer.GetComponent<CanvasGroup>().alpha = 1f;

        if (arrowLeft != null)
            arrowLeft.SetInteger(AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);

        arrowUp.GetComponent<Image>().enabled = selectionIndex > 0;
        arrowDown.GetComponent<Image>().enabled = selectionIndex < descriptions.Length - 1;

        if (OnFinish != null)
            OnFinish();
    }

    /// <summary>
    /// Loads only foot scenes that have a level asset, or car scenes. The overlay alpha follows
    /// elapsed over timeout, so with a timeout of 1 it is 0.5 after half a second; any other entry
    /// just clears loading.
    /// </summary>
    public IEnumerator DelayedLevelLoad(LevelLoaderDescription levelDescriptor, float timeout)
    {
        loading = true;

        if ((levelDescriptor.levelToLoad != null && levelDescriptor.sceneType == SceneType.FootScene) || levelDescriptor.sceneType == SceneType.CarScene)
        {
            float elapsed = 0f;

            if (overlay != null)
                overlay.gameObject.SetActive(true);

            while (elapsed < timeout)
            {
                if (overlay != null)
                    overlay.color = new Color(1f, 1f, 1f, elapsed / timeout);

                elapsed += Time.deltaTime;
                yield return null;
            }

            GameFlow.LoadLevel(levelDescriptor, true, true);
        }

        loading = false;
    }

    /// <summary>
    /// Waits one frame before showing the sub-selector. It clears the current selection, then
    /// selects the chosen child's first Text object so the menu starts on it.
    /// </summary>
    IEnumerator DelayedSubSelectorEnable(GameObject menuObj)
    {
        yield return null;
        subSelector.gameObject.SetActive(true);
        EventSystem.current.SetSelectedGameObject(null);
        EventSystem.current.SetSelectedGameObject(menuObj.GetComponentInChildren<Text>().gameObject);
    }
}
