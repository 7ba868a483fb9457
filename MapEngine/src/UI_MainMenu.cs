/*
 * Drives the main menu screen. On enable it resets the selection, starts the intro fade, can
 * reopen a named submenu, and picks a random background that Update drifts and bounces inside the
 * container. Every button goes through DelayedButtonAction, which sets waitingAction for the
 * length of the delay; Update reads that flag each frame to switch UI input and navigation off, so
 * no other press gets through until the action runs. Start sets the time scale, the canvas
 * matching and the version label, which fades out after a few seconds. The static firstBoot and
 * OpenLevelOnEnable keep their values across scene loads, so a first story start can jump straight
 * to the first level, and another scene can ask for a submenu when it comes back.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.UI;
using SessionManagement;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using Rewired;
using I2.Loc;


public class UI_MainMenu
  : MonoBehaviour
{

  #region Fields
  public RectTransform container;
  public Animator backgroundAnimator;
  public Selectable defaultButton_MainMenu;
  public EventSystem eventSystem;
  public Text label_version;
  public Canvas canvas;

  /// <summary>
  /// Pairs a submenu name with its root. OnEnable matches OpenLevelOnEnable against name, and
  /// levels[0] is used as the main menu whose Buttons child ResizeMenu and DisableQuitButton look
  /// up.
  /// </summary>
  [Serializable]
  public struct MenuLevelData
  {
    public string name;
    public RectTransform root;
  }
  public MenuLevelData[] levels;

  public Image backgroundRenderer;
  public Sprite[] backgroundImages;
  /// <summary>
  /// Unit drift direction of the background. OnEnable gives it its first value, and Update flips
  /// one component and rerolls the other at each edge.
  /// </summary>
  private Vector2 backgroundDirection;
  /// <summary>
  /// Units per second in anchoredPosition space, multiplied by the unit direction and
  /// Time.deltaTime.
  /// </summary>
  private const float BACKGROUND_SCROLL_SPEED = 2.6f;

  private bool skipIntro = false;
  private bool quitting = false;
  /// <summary>
  /// True while a DelayedButtonAction is pending; the button handlers return early while it is set,
  /// and Update switches UI input off.
  /// </summary>
  private bool waitingAction = false;
  private string lastJoinActionSuffix = String.Empty;

  public bool showVersionLabel = true;

  /// <summary>
  /// Static, so it keeps its value across scene loads for the whole run; only Button_Start's
  /// redirect to the first level clears it.
  /// </summary>
  private static bool firstBoot = true;
  #endregion Fields


  #region Unity lifecycle
  void Start()
  {
    // NOTE: to fix loading drop bug on some computer.
    Time.timeScale = 1.0f;
    // Clears the registered control interface names so each visit to the menu starts with no
    // reserved suffixes; Button_Start may reserve the player's suffix again.
    CharacterInput.ControlInterfaceNames.Clear();
    // When the canvas is shorter than the scaler's reference height, matching is set fully to
    // height (1) so the menu fits vertically instead of scaling by width.
    if ((canvas.GetComponent<RectTransform>().sizeDelta.y) < ((canvas.GetComponent<CanvasScaler>().referenceResolution.y)))
    {
      canvas.GetComponent<CanvasScaler>().matchWidthOrHeight = 1;
    }

    // Set and animate the version text
    label_version.gameObject.SetActive(this.showVersionLabel);
    label_version.text = string.Format("{0}", Application.version);
    // Version strings that contain "build" are lower-cased, "build" is replaced by a dot and
    // spaces are removed, so "1.2 Build 7" becomes "1.2.7".
    if (label_version.text.ToLowerInvariant().Contains("build"))
    {
      label_version.text = label_version.text.ToLowerInvariant().Replace("build", ".");
      label_version.text = label_version.text.Replace(" ", string.Empty);
    }
    StartCoroutine(VersionLabelFadeout());
  }

  void OnEnable()
  {
    ResetSelection();

    // Launch initial animations
    backgroundAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
    StartCoroutine(InitialFade());
    skipIntro = false;

    // OpenLevelOnEnable is a one-shot request. The last entry with a matching name wins, and the
    // request is cleared whether or not anything matched. Only on a match are all level roots
    // hidden before that one is shown.
    if (!String.IsNullOrEmpty(OpenLevelOnEnable))
    {
      // look for the level menu that should get opened
      RectTransform levelRoot = null;
      foreach (MenuLevelData lvl in levels)
      {
        if (lvl.name == OpenLevelOnEnable)
        {
          levelRoot = lvl.root;
        }
      }
      OpenLevelOnEnable = null;
      // if a level has been found, make it appear
      if (levelRoot != null)
      {
        foreach (MenuLevelData lvl in levels)
        {
          lvl.root.gameObject.SetActive(false);
        }
        levelRoot.gameObject.SetActive(true);
      }
    }

    // Setup the dynamic background.
    backgroundRenderer.sprite = backgroundImages[UnityEngine.Random.Range(0, backgroundImages.Length)];
    // The background is sized at half its texture's pixel dimensions and starts centred, so a
    // 2048x1024 texture gives a 1024x512 rect.
    backgroundRenderer.GetComponent<RectTransform>().sizeDelta = new Vector2(0.5f * backgroundRenderer.sprite.texture.width, 0.5f * backgroundRenderer.sprite.texture.height);
    backgroundRenderer.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    // A normalized vector has length 1 unless it is zero, so this loop replaces the initial zero
    // vector or a zero roll; on later enables the previous unit direction is kept.
    while (backgroundDirection.magnitude < 0.5f)
    {
      backgroundDirection = new Vector2(UnityEngine.Random.Range(-1.0f, 1.0f), UnityEngine.Random.Range(-1.0f, 1.0f)).normalized;
    }


  }

  void Update()
  {
    #region Handle buttons start on first frame
    // Selects the default button again whenever nothing is selected while the main buttons are
    // visible, so directional input always has an element to start from.
    if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null
      && defaultButton_MainMenu.gameObject.activeInHierarchy)
    {
      UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(defaultButton_MainMenu.gameObject);
    }
    #endregion Handle buttons start on first frame

    #region Help leave level select
    // Cancel on the system player sets skipIntro, which InitialFade checks each frame, and
    // restarts the background animator at Loop2 from its beginning.
    if (ReInput.players.GetSystemPlayer().GetButtonDown("Cancel"))
    {
      skipIntro = true;
      backgroundAnimator.Play(Globals.AnimatorHashes.GenericAnimator.States.Loop2, 0, 0f);
    }
    #endregion Help leave level select

    #region Fixed cursor bug
    // Runs every frame, so anything that shows or unlocks the cursor is undone on the next frame.
    if (Cursor.visible || Cursor.lockState != CursorLockMode.Locked)
    {
      Cursor.visible = false;
      Cursor.lockState = CursorLockMode.Locked;
    }
    #endregion

    // prevent button spamming
    UnityEngine.EventSystems.EventSystem.current.currentInputModule.enabled = !waitingAction;
    // Both values are recomputed every frame, so input comes back on the frame after
    // DelayedButtonAction clears waitingAction; ResetSelection also forces both back on at once.
    UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents = !waitingAction;

    // Move background
    RectTransform rt = backgroundRenderer.GetComponent<RectTransform>();
    // The step is direction × deltaTime × 2.6, which at 60 fps is about 0.043 units a frame along
    // the unit direction.
    rt.anchoredPosition += backgroundDirection * Time.deltaTime * BACKGROUND_SCROLL_SPEED;

    // Bounce on y: when moving down, the direction flips once the image's top edge (centre plus
    // half its scaled height) reaches the container's top edge; when moving up, it flips once the
    // image's bottom edge reaches the container's bottom. After the flip x is rerolled in −1..1
    // and the vector is normalized again.
    if ((backgroundDirection.y < 0 && (rt.anchoredPosition.y + rt.sizeDelta.y * rt.transform.localScale.y * 0.5f <= container.sizeDelta.y * 0.5f))
      || (backgroundDirection.y > 0 && (rt.anchoredPosition.y - rt.sizeDelta.y * rt.transform.localScale.y * 0.5f >= -container.sizeDelta.y * 0.5f)))
    {
      backgroundDirection.y *= -1;
      backgroundDirection.x = UnityEngine.Random.Range(-1.0f, 1.0f);
      backgroundDirection.Normalize();
    }
    // The same rule on x: moving left flips when the right edge reaches the container's right
    // edge, moving right flips when the left edge reaches its left edge, and then y is rerolled.
    if ((backgroundDirection.x < 0 && (rt.anchoredPosition.x + rt.sizeDelta.x * rt.transform.localScale.x * 0.5f <= container.sizeDelta.x * 0.5f))
      || (backgroundDirection.x > 0 && (rt.anchoredPosition.x - rt.sizeDelta.x * rt.transform.localScale.x * 0.5f >= -container.sizeDelta.x * 0.5f)))
    {
      backgroundDirection.x *= -1;
      backgroundDirection.y = UnityEngine.Random.Range(-1.0f, 1.0f);
      backgroundDirection.Normalize();
    }
    lastJoinActionSuffix = InputHelper.GetJoinInput(true);
  }

  #endregion Unity lifecycle


  #region Extended functionnalites

  #region Quit button
  /// <summary>
  /// Hides the last child of the main menu's ButtonsRoot and rewires the wrap-around navigation, so
  /// the new last button (the second-to-last child) goes down to the first button and the first
  /// goes up to it.
  /// </summary>
  private void DisableQuitButton()
  {
    Transform buttonLayer = levels[0].root.Find("Buttons/ButtonsRoot");
    buttonLayer.GetChild(buttonLayer.childCount - 1).gameObject.SetActive(false);
    // update Navigation
    UnityEngine.UI.Navigation navigation = buttonLayer.GetChild(buttonLayer.childCount - 2).GetComponent<Selectable>().navigation;
    navigation.selectOnDown = buttonLayer.GetChild(0).GetComponent<Selectable>();
    // Navigation is a struct, so the edited copy only takes effect once it is assigned back; the
    // same is done for the first button below.
    buttonLayer.GetChild(buttonLayer.childCount - 2).GetComponent<Selectable>().navigation = navigation;
    navigation = buttonLayer.GetChild(0).GetComponent<Selectable>().navigation;
    navigation.selectOnUp = buttonLayer.GetChild(buttonLayer.childCount - 2).GetComponent<Selectable>();
    buttonLayer.GetChild(0).GetComponent<Selectable>().navigation = navigation;
  }
  #endregion//Quit button

  #region Intro animation
  /// <summary>
  /// Runs in two phases. First the background layers fade, driven by the default button animator's
  /// progress. Then the button panel fades in along with the Bkg animator's one-shot, after which
  /// the buttons become interactable and the default one is selected. skipIntro cuts either phase
  /// short.
  /// </summary>
  IEnumerator InitialFade()
  {
    // Setup fades
    float targetAlpha = 0.7508f;
    float progress = 0;

    // The button panel starts invisible and not interactable, so no button can be pressed before
    // the fade ends.
    this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().interactable = false;
    this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().alpha = 0;
    this.transform.Find("Menu_0_main/Buttons").GetComponent<CanvasGroup>().alpha = 0;

    // Backgrounds first
    while (progress < 1)
    {
      if (skipIntro)
      {
        progress = 1;
      }
      // With targetAlpha 0.7508, Layer2 goes from alpha 1 down to 0.7508 as progress runs from 0
      // to 1 (about 0.875 at 0.5). Layer3 goes from 0 to 1, and Layer4 reaches full alpha once
      // progress is a quarter of the way.
      backgroundAnimator.transform.Find("Layer2").GetComponent<Image>().color = new Color(1, 1, 1, 1 - progress * (1 - targetAlpha));
      backgroundAnimator.transform.Find("Layer3").GetComponent<Image>().color = new Color(1, 1, 1, progress);
      backgroundAnimator.transform.Find("Layer4").GetComponent<Image>().color = new Color(1, 1, 1, Mathf.Clamp(progress * 4f, 0, 1));
      if (!skipIntro)
      {
        // Progress follows normalizedTime on layer 0 of the default button's animator, so this
        // phase ends when that animation finishes its first pass.
        progress = defaultButton_MainMenu.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime;
      }
      yield return null;
    }

    this.transform.Find("Menu_0_main/Buttons/Bkg").GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
    backgroundAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
    // Waits one frame after setting the trigger before revealing the panel and polling the Bkg
    // animator's state.
    yield return null;
    this.transform.Find("Menu_0_main/Buttons").GetComponent<CanvasGroup>().alpha = 1;

    // Then the buttons
    while (this.transform.Find("Menu_0_main/Buttons/Bkg").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.OneShot1 &&
      this.transform.Find("Menu_0_main/Buttons/Bkg").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime < 1
      )
    {
      // ButtonsRoot alpha tracks normalizedTime of the Bkg one-shot. The loop exits when that
      // animator leaves OneShot1 or finishes it, and on skip the alpha jumps to 1.
      this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().alpha = this.transform.Find("Menu_0_main/Buttons/Bkg").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime;
      if (skipIntro)
      {
        this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().alpha = 1;
        break;
      }
      yield return null;
    }
    // Set unconditionally, because the loop can end with alpha still below 1 when the state
    // changes early.
    this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().alpha = 1;
    this.transform.Find("Menu_0_main/Buttons/ButtonsRoot").GetComponent<CanvasGroup>().interactable = true;
    yield return null;
    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(defaultButton_MainMenu.gameObject);
    defaultButton_MainMenu.GetComponent<Animator>().SetTrigger("Highlighted");
  }
  #endregion Intro animation

  #region Menu selection
  /// <summary>
  /// To be called by external scripts making the menu visible,
  /// to assure a correct starting selection
  /// </summary>
  public void ResetSelection()
  {
    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(defaultButton_MainMenu.gameObject);
    defaultButton_MainMenu.GetComponent<Animator>().SetTrigger("Highlighted");
    // Sets selectionIndex to -1 on the first UI_LevelSelector found among the children, inactive
    // ones included, so this also works while the level menu is hidden.
    GetComponentInChildren<UI_LevelSelector>(true).selectionIndex = -1;
    lastJoinActionSuffix = String.Empty;
    
    waitingAction = false;
    // Switches input and navigation back on immediately instead of waiting for the next Update.
    if (UnityEngine.EventSystems.EventSystem.current != null)
    {
      if (UnityEngine.EventSystems.EventSystem.current.currentInputModule != null)
      {
        UnityEngine.EventSystems.EventSystem.current.currentInputModule.enabled = true;
      }
      UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents = true;
    }
    ResizeMenu();
  }

  private void ResizeMenu()
  {
    // For German, every Image under the main menu's Buttons is stretched 25% wider. Every other
    // language resets them to unit scale, which undoes the stretch after a language switch.
    if (GameSettings.LANGUAGE == GameSettings.SupportedLanguages.German)
    {
      foreach (Image buttonImage in levels[0].root.transform.Find("Buttons").GetComponentsInChildren<Image>(true))
      {
        buttonImage.transform.localScale = new Vector3(1.25f, 1, 1);
      }
    }
    else
    {
      foreach (Image buttonImage in levels[0].root.transform.Find("Buttons").GetComponentsInChildren<Image>(true))
      {
        buttonImage.transform.localScale = new Vector3(1, 1, 1);
      }
    }
  }

  #endregion Menu selection


  IEnumerator VersionLabelFadeout()
  {
    // Waits 3 seconds, then lowers alpha by 0.75 per second, so a fully opaque label disappears in
    // about 1.33 s; the colour is also forced to white. The loop stops if the label is destroyed.
    yield return new WaitForSeconds(3.0f);
    while (label_version != null && label_version.color.a > 0)
    {
      label_version.color = new Color(1, 1, 1, label_version.color.a - Time.deltaTime * 0.75f);
      yield return null;
    }
  }

  #region Buttons
  #region Start
  public void Button_Start()
  {
    if (waitingAction)
    {
      return;
    }
    
    // rename the local player interface if necessary
    if (firstBoot)
    {
      // On a first start with story entry 0 not completed and no unlockAllLevels cheat, the suffix
      // from InputHelper.GetJoinInput(false) is reserved for the player tag before the delayed
      // action runs.
      if (SessionManagement.GameFlow.CurrentSession != null && !SessionManagement.GameFlow.CurrentSession.storyProgress[0].completed)
      {
        if ((!SingletonMonoBehaviour<GameCheats>.instance) || SingletonMonoBehaviour<GameCheats>.instance == null || !SingletonMonoBehaviour<GameCheats>.instance.unlockAllLevels)
        {
          string playerInterfaceSuffix = InputHelper.GetJoinInput(false);
          CharacterInput.ControlInterfaceNames.ReserveSuffix(playerInterfaceSuffix, Globals.TagDictionary.PLAYER);
        }
      }
    }
    StartCoroutine(DelayedButtonAction(delegate
    { 
      // The same conditions are checked again when the delay ends. If they still hold, a level
      // selector with no menuTag has its first description's level and prelude set as the load
      // override, and FootScene is loaded instead of the level select. Otherwise the main menu is
      // swapped for the level select.
      if (firstBoot && SessionManagement.GameFlow.CurrentSession != null && !SessionManagement.GameFlow.CurrentSession.storyProgress[0].completed)
      {
        if ((!SingletonMonoBehaviour<GameCheats>.instance) || SingletonMonoBehaviour<GameCheats>.instance == null || !SingletonMonoBehaviour<GameCheats>.instance.unlockAllLevels)
        {
          for (int lvl = 0; lvl < levels.Length; lvl++)
          {
            if (levels[lvl].root.GetComponent<UI_LevelSelector>() != null && string.IsNullOrEmpty(levels[lvl].root.GetComponent<UI_LevelSelector>().menuTag))
            {
              FootSceneInitializer.SetLevelLoadOverride(levels[lvl].root.GetComponent<UI_LevelSelector>().descriptions[0].levelToLoad, levels[lvl].root.GetComponent<UI_LevelSelector>().descriptions[0].preludeToLoad);
              SceneManager.LoadScene("FootScene");
            }
          }
          // Cleared only on this path, so later starts in the same run go to the level select.
          firstBoot = false;
          return;
        }
      }
      transform.Find("Menu_0_main").gameObject.SetActive(false);
      transform.Find("Menu_1_levelSelect").gameObject.SetActive(true);     
    }));
  }
  #endregion Start

  #region Continue
  public void Button_Continue()
  {
  }
  #endregion Continue

  #region Arena
  /// <summary>
  /// Like the other menu buttons, it is ignored while an action is pending; after the default 0.55
  /// s delay the main menu is hidden and the arena select is shown.
  /// </summary>
  public void Button_Arena()
  {
    if (waitingAction)
    {
      return;
    }
    StartCoroutine(DelayedButtonAction(delegate
    {
      transform.Find("Menu_0_main").gameObject.SetActive(false);
      transform.Find("Menu_2_ArenaSelect").gameObject.SetActive(true);
    }));
  }
  #endregion Arena

  #region Extra
  public void Button_Extra()
  {
    if (waitingAction)
    {
      return;
    }
    StartCoroutine(DelayedButtonAction(delegate
    {
      transform.Find("Menu_0_main").gameObject.SetActive(false);
      transform.Find("Menu_4_extra").gameObject.SetActive(true);
      // The analytics event is sent only when the delayed switch actually runs, not on the press.
      AnalyticsManager.SendEvent("Navigation_OpenExtra");
    }));
  }
  #endregion Extra

  #region Options
  public void Button_Options()
  {
    if (waitingAction)
    {
      return;
    }
    StartCoroutine(DelayedButtonAction(delegate
    {
      transform.Find("Menu_0_main").gameObject.SetActive(false);
      transform.Find("Menu_3_Options").gameObject.SetActive(true);
    }));
  }
  #endregion Options

  #region Quit
  public void Button_Quit()
  {
    if (waitingAction)
    {
      return;
    }
    // quitting is never reset, so Quit can start only one delayed action, and that action uses a 1
    // s delay instead of the default.
    if (!quitting)
    {
      quitting = true;
      StartCoroutine(DelayedButtonAction(delegate
      {
        Application.Quit();
      }, 1));
    }
  }
  #endregion Quit

  /// <summary>
  /// Holds waitingAction for the whole wait and clears it just before invoking the action, so the
  /// action itself may start another delayed action.
  /// </summary>
  IEnumerator DelayedButtonAction(System.Action action, float delay = 0.55f)
  {
    waitingAction = true;
    yield return new WaitForSeconds(delay);
    waitingAction = false;
    action.Invoke();
  }

  #endregion Buttons

  /// <summary>
  /// Static request that OnEnable reads and then clears: set it to a MenuLevelData name before the
  /// menu is enabled to open that submenu instead of the main one.
  /// </summary>
  public static string OpenLevelOnEnable { get; set; }
  #endregion Extended functionnalites
}
