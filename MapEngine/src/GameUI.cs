/*
 * Builds and drives the HUD that lives in an additively loaded UI scene. LoadUI stores the mode in
 * a static field and loads "UIScene". A coroutine on the caller waits for the "UI Camera", layers
 * it above the main camera, scales the conversation UI and fires the callback. Start then reads
 * that static mode to enable the roam or car root, and in roam mode caches three hit masks. The
 * single-player and two-player switches toggle those masks, refresh them once they have a linked
 * health, and take pooled health bars from named children of root_HealthBars. Info texts are
 * addressed by child index through InfoTextIndex.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class GameUI : SingletonMonoBehaviour<GameUI>
{
    /// <summary>
    /// Screen height in pixels that makes one step of UI scale; WaitLoad divides the screen height
    /// by it.
    /// </summary>
    private const int REFERENCE_RESOLUTION_H = 360;
    public enum UIMode { RoamScene, CarScene }
    public Canvas mainCanvas;
    /// <summary>
    /// Static because LoadUI sets it before the UI scene, and with it this component, exists; Start
    /// reads it to pick the active root.
    /// </summary>
    public static UIMode mode;
    public RectTransform MainCanvasRT { get; private set; }

    public GameObject root_RoamScene;
    public GameObject root_CarScene;

    public UI_Overlay root_Overlay;
    public UI_GameWarnings root_GameWarnings;
    public UI_Conversation root_Conversations;
    public UI_InGameMenu root_InGameMenu;
    public UI_IntroCredits root_IntroCredits;
    public UI_ArenaHUD root_ArenaHUD;
    public RectTransform root_HealthBars;
    public UI_BossHealthBar root_BossHealthBars;
    public RectTransform root_InfoTexts;
    public UI_Inventory root_Inventory;
    public RectTransform root_playerCrosshair;

    /// <summary>
    /// Assigned only when Start runs in RoamScene mode, so the player-mode switches and
    /// RelinkHitmask depend on that mode.
    /// </summary>
    private UI_HitMask hitmask_full;
    private UI_HitMask hitmask_half_l;
    private UI_HitMask hitmask_half_r;

    void Start()
    {
        switch(mode)
        {
            case UIMode.RoamScene:
                root_CarScene.gameObject.SetActive(false);
                root_RoamScene.gameObject.SetActive(true);
                hitmask_full = root_RoamScene.transform.Find("HitMask_Full").GetComponent<UI_HitMask>();
                hitmask_half_l = root_RoamScene.transform.Find("HitMask_Half_L").GetComponent<UI_HitMask>();
                hitmask_half_r = root_RoamScene.transform.Find("HitMask_Half_R").GetComponent<UI_HitMask>();
                break;

            case UIMode.CarScene:
                root_CarScene.gameObject.SetActive(true);
                root_RoamScene.gameObject.SetActive(false);
                break;
        }
        if (mainCanvas != null)
        {
            MainCanvasRT = mainCanvas.GetComponent<RectTransform>();
            // Keeps the canvas width and halves its height.
            MainCanvasRT.sizeDelta = new Vector2(MainCanvasRT.sizeDelta.x, MainCanvasRT.sizeDelta.y * 0.5f);
        }
    }

    /// <summary>
    /// The wait coroutine runs on callingScript because this GameUI instance only appears once the
    /// additive scene has loaded.
    /// </summary>
    public static void LoadUI(UIMode mode, MonoBehaviour callingScript, System.Action OnLoad)
    {
        GameUI.mode = mode;
        UnityEngine.SceneManagement.SceneManager.LoadScene("UIScene", UnityEngine.SceneManagement.LoadSceneMode.Additive);
        callingScript.StartCoroutine(WaitLoad(OnLoad));
    }

    static IEnumerator WaitLoad(System.Action OnLoad)
    {
        // Polls by name once per frame; the camera appearing marks the UI scene as present, after
        // which instance is read.
        while (GameObject.Find("UI Camera") == null)
            yield return null;
        // One above the main camera's depth, so the UI camera renders after it and draws on top.
        GameObject.Find("UI Camera").GetComponent<Camera>().depth = Camera.main.depth + 1;
        // Screen.height / 360 is integer division, so 1080 gives 3, 1000 gives 2, and any height
        // under 360 gives 0.
        int scaleFactor = Mathf.FloorToInt(Screen.height / GameUI.REFERENCE_RESOLUTION_H);
        instance.root_Conversations.ChangeScale(scaleFactor, 1);
        if (OnLoad != null)
            OnLoad();
    }

    /// <summary>
    /// Each value is a child index under root_InfoTexts: TwoPlayerStatus is child 0 and
    /// LevelIntroSkip is child 1.
    /// </summary>
    public enum InfoTextIndex
    {
        TwoPlayerStatus,
        LevelIntroSkip
    }

    /// <summary>
    /// Replaces the full hit mask with left and right halves, gives each player a P1 or P2 health
    /// bar and sets up colored aim tracers.
    /// </summary>
    public void SwitchToTwoPlayerMode(GameCharacter firstPlayer, GameCharacter secondPlayer)
    {
        hitmask_full.gameObject.SetActive(false);
        hitmask_half_l.gameObject.SetActive(true);
        hitmask_half_r.gameObject.SetActive(true);
        
        StartCoroutine(SwitchToTwoPlayerMode_(firstPlayer, secondPlayer));

        // Health bars sit 0.1 above each character through the offset.
        GetSmallHealtBar(SmallHealthBarType.Player1, firstPlayer, new Vector2(0, 0.1f));
        GetSmallHealtBar(SmallHealthBarType.Player2, secondPlayer, new Vector2(0, 0.1f));

        // Tracers show in two-player mode unless the setting is Never. Each tracer's x scale is
        // reset to 0, and its color is translucent red for the first player and blue for the
        // second.
        if (GameSettings.SHOW_AIM_TRACER != GameSettings.TracerOptions.Never)
        {
            firstPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.gameObject.SetActive(true);
            firstPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.transform.localScale = new Vector3(0, firstPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.transform.localScale.y, 1);
            firstPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.SetColor(new Color(1, 0f, 0f, 0.4f));

            secondPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.gameObject.SetActive(true);
            secondPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.transform.localScale = new Vector3(0, secondPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.transform.localScale.y, 1);
            secondPlayer.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.SetColor(new Color(0.25f, 0.25f, 1f, 0.4f));
        }

        // Cancelling first keeps repeated calls from stacking invokes; the swap then runs every
        // second after a one-second delay.
        this.CancelInvoke("SwitchCrosshairDepth");
        InvokeRepeating("SwitchCrosshairDepth", 1, 1);
    }

    private IEnumerator SwitchToTwoPlayerMode_(GameCharacter firstPlayer, GameCharacter secondPlayer)
    {
        // Loops while neither half mask has a linkedHealth and moves on as soon as either gets
        // one.
        while (hitmask_half_l.linkedHealth == null && hitmask_half_r.linkedHealth == null)
        {
            yield return null;
        }
        // A zero-damage hit with each player's current HitPoints brings each half mask in line
        // with its player's health.
        hitmask_half_l.OnHit_Footscene(0, firstPlayer.Health.HitPoints);
        hitmask_half_r.OnHit_Footscene(0, secondPlayer.Health.HitPoints);
    }

    public void SwitchToSinglePlayerMode(GameCharacter player)
    {
        hitmask_full.gameObject.SetActive(true);
        hitmask_half_l.gameObject.SetActive(false);
        hitmask_half_r.gameObject.SetActive(false);

        StartCoroutine(SwitchToSinglePlayerMode_(player));
        // In single-player the tracer shows only when the setting is Always, in red.
        if (GameSettings.SHOW_AIM_TRACER != GameSettings.TracerOptions.Always)
        {
            player.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.gameObject.SetActive(false);
        }
        else
        {
            player.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.gameObject.SetActive(true);
            player.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().tracer.SetColor(new Color(1, 0f, 0f, 0.4f));
        }

        // For each of the P1 and P2 pools, every UI_HealthBar child is detached before ClearAll.
        // The block is skipped when the pool child is missing or has no active instances.
        if (instance.root_HealthBars.transform.Find("P1") != null && instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>() != null)
        {
            if (instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>().GetActiveInstances() > 0)
            {
                foreach (Transform child in instance.root_HealthBars.transform.Find("P1").transform)
                {
                    if (child.GetComponent<UI_HealthBar>() != null)
                    {
                        child.GetComponent<UI_HealthBar>().Detach();
                    }
                }
                instance.root_HealthBars.transform.Find("P1").GetComponent<GameobjectPool>().ClearAll();
            }
        }

        if (instance.root_HealthBars.transform.Find("P2") != null && instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>() != null)
        {
            if (instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>().GetActiveInstances() > 0)
            {
                foreach (Transform child in instance.root_HealthBars.transform.Find("P2").transform)
                {
                    if (child.GetComponent<UI_HealthBar>() != null)
                    {
                        child.GetComponent<UI_HealthBar>().Detach();
                    }
                }
                instance.root_HealthBars.transform.Find("P2").GetComponent<GameobjectPool>().ClearAll();
            }
        }
        // Stops the crosshair draw-order swapping started in two-player mode.
        this.CancelInvoke("SwitchCrosshairDepth");
    }

    private IEnumerator SwitchToSinglePlayerMode_(GameCharacter player)
    {
        while (hitmask_full.linkedHealth == null)
        {
            yield return null;
        }
        hitmask_full.OnHit_Footscene(0, player.Health.HitPoints);
    }

    public UnityEngine.UI.Text ShowInfoText(string text, InfoTextIndex index)
    {
        int i = (int)index;
        int childCount = 0;
        UnityEngine.UI.Text createdInfoText = null;
        foreach (Transform child in root_InfoTexts.transform)
        {
            // A child that is already active stays active and the indexed child is turned on, so
            // several info texts can show at once.
            child.gameObject.SetActive(childCount == i || child.gameObject.activeSelf);
            if (childCount == i && createdInfoText == null)
            {
                child.gameObject.GetComponent<UnityEngine.UI.Text>().text = text;
                createdInfoText = child.gameObject.GetComponent<UnityEngine.UI.Text>();
            }
            childCount++;
        }
        root_InfoTexts.gameObject.SetActive(true);

        // Stays null when root_InfoTexts has no child at the requested index.
        return createdInfoText;
    }

    public void HideInfoText(InfoTextIndex index)
    {
        int i = (int)index;
        int childCount = 0;
        bool otherChildrenActive = false;
        foreach (Transform child in root_InfoTexts.transform)
        {
            // Only the indexed child is hidden; any other active child records that the container
            // must stay visible.
            if (child.gameObject.activeSelf && childCount == i)
            {
                child.gameObject.SetActive(false);
            }
            else if (child.gameObject.activeSelf)
            {
                otherChildrenActive = true;
            }
            childCount++;
        }
        // The container is hidden only when no other info text is still active.
        if (!otherChildrenActive)
        {
            root_InfoTexts.gameObject.SetActive(false);
        }
    }

    public void RelinkHitmask()
    {
        hitmask_full.Relink();
    }

    public enum SmallHealthBarType { Centered, RightArrow, Player1, Player2 }
    /// <summary>
    /// Maps the type to the child name "C", "R", "P1" or "P2". It takes an item from that child's
    /// GameobjectPool and attaches it to the character at the given offset.
    /// </summary>
    public UI_HealthBar GetSmallHealtBar(SmallHealthBarType type, GameCharacter owner, Vector2 offset)
    {
        string join = string.Empty;
        switch (type)
        {
            case SmallHealthBarType.Centered:
                join = "C";
                break;
            case SmallHealthBarType.RightArrow:
                join = "R";
                break;
            case SmallHealthBarType.Player1:
                join = "P1";
                break;
            case SmallHealthBarType.Player2:
                join = "P2";
                break;
        }
        UI_HealthBar healthbar = instance.root_HealthBars.transform.Find(join).GetComponent<GameobjectPool>().GetItem(gameObject, Vector3.zero).GetComponent<UI_HealthBar>();
        healthbar.AttachToCharacter(owner, true, offset);

        return healthbar;
    }

    /// <summary>
    /// Same pool lookup as the character overload, but the bar attaches to a vehicle.
    /// </summary>
    public UI_HealthBar GetSmallHealtBar(SmallHealthBarType type, CarInput owner, Vector2 offset)
    {
        string join = string.Empty;
        switch (type)
        {
			case SmallHealthBarType.Centered:
                join = "C";
                break;
            case SmallHealthBarType.RightArrow:
                join = "R";
                break;
            case SmallHealthBarType.Player1:
                join = "P1";
                break;
            case SmallHealthBarType.Player2:
                join = "P2";
                break;
        }
        UI_HealthBar healthbar = instance.root_HealthBars.transform.Find(join).GetComponent<GameobjectPool>().GetItem(gameObject, Vector3.zero).GetComponent<UI_HealthBar>();
        healthbar.AttachToVehicle(owner, true, offset);

        return healthbar;
    }

    /// <summary>
    /// With exactly two crosshairs, moving the first to the last sibling swaps their draw order on
    /// each call, so each one takes its turn on top.
    /// </summary>
    void SwitchCrosshairDepth()
    {
        if (root_playerCrosshair.childCount == 2)
        {
            root_playerCrosshair.GetChild(0).SetAsLastSibling();
        }
    }
}
