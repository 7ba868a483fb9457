/*
 * Shows one tutorial popup at a time on a UI canvas, placing it by turning a world position into a
 * viewport anchor point, and runs coroutines that watch the player and decide when each tutorial
 * prompt appears and whether the tutorial was completed. Popup prefabs load from Resources, trying
 * a copy suffixed with the current language code first. The single visible popup is tracked by its
 * ID, anchor transform and offset. Hiding it clears that state at once and hands the old instance
 * to a coroutine that plays its exit animation before destroying it. Scene loads and map load
 * starts both hide the popup, and a separate pooled arrow can be shown and kept on a world point
 * each frame.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MapEngine.Serialization;
using Rewired;

public class Tutorial : SingletonMonoBehaviour<Tutorial> {
    /// <summary>
    /// Resources path prefix; the popup ID is appended, and for the localized attempt also "_" plus
    /// the language code, e.g. "Prefabs/TutorialPopup/TutorialPopup_Duck_" followed by the code.
    /// </summary>
    private const string PREFABS_PATH = "Prefabs/TutorialPopup/";
    /// <summary>
    /// Set by CheckControlMode and sent to the popup Animator as the integer PlatformIndex, so the
    /// enum order is what the animator receives.
    /// </summary>
    private ControlType controlType;
    /// <summary>
    /// activePopup, activePopupID, anchor and anchorOffset describe the one visible popup and are
    /// cleared together by HideActivePopup; anchor and offset are only read by the popout
    /// animation.
    /// </summary>
    private GameObject activePopup;
    private string activePopupID;
    private Transform anchor;
    private Vector2? anchorOffset;
    public Camera UICamera;
    public Canvas canvas;
    public GameobjectPool pathArrowsPool;
    /// <summary>
    /// The arrow most recently handed out by ShowTempArrow; AnchorArrow_ compares against it each
    /// frame to know when to stop following.
    /// </summary>
    private PooledObject tempArrow;

    /// <summary>
    /// Subscribes to MapRenderer only if one exists when Start runs; OnDestroy looks it up again
    /// the same way to unsubscribe.
    /// </summary>
    private void Start() {
        CheckControlMode();
        if (FindObjectOfType<MapRenderer>() != null) {
            FindObjectOfType<MapRenderer>().OnMapLoadBegin += Tutorial_OnMapLoadBegin; ;
        }
        SceneManager.sceneLoaded += SceneLoadedCallback;
    }

    private void Tutorial_OnMapLoadBegin(LevelDataClass obj) {
        HideActivePopup();

    }

    private void OnDestroy() {
        if (FindObjectOfType<MapRenderer>() != null) {
            FindObjectOfType<MapRenderer>().OnMapLoadBegin -= Tutorial_OnMapLoadBegin;
        }
        SceneManager.sceneLoaded -= SceneLoadedCallback;
    }

    /// <summary>
    /// Built to be called every frame: with the same ID nothing is reloaded and the popup is only
    /// repositioned. The anchor and offset are stored only when a new popup is created.
    /// </summary>
    public void ShowPopup(string popupID, Vector3 position, Transform anchorObject = null, Vector2? anchorOffset = null, bool clampInsideScreenX = false, bool clampInsideScreenY = false) {

        // A different ID replaces the current popup instantly, without the popout animation that
        // HideActivePopup plays.
        if (activePopup != null && popupID != activePopupID) {
            Destroy(activePopup.gameObject);
        }

        if (activePopupID != popupID) {

            GameObject localizedPopup = null;
            // If loading the localized prefab throws, localizedPopup stays null and the
            // unlocalized prefab is used instead.
            try {
                localizedPopup = Resources.Load<GameObject>(PREFABS_PATH + popupID + "_" + LocalizationManager.CurrentLanguageCode);
            }
            catch {
                localizedPopup = null;
            }
            if (localizedPopup == null) {
                activePopup = Instantiate(Resources.Load<GameObject>(PREFABS_PATH + popupID));
            }
            else {
                activePopup = (GameObject)Instantiate(localizedPopup);
            }
            if (activePopup != null) {
                activePopupID = popupID;
                this.anchor = anchorObject;
                this.anchorOffset = anchorOffset;
                activePopup.transform.SetParent(transform);
                activePopup.GetComponent<Animator>().Play("Popup");
                CheckControlMode();
                // Control mode is rechecked on each new popup so the prompt matches the current
                // input device.
                activePopup.GetComponent<Animator>().SetInteger("PlatformIndex", (int)controlType);
            }
        }

        // Repositioning is skipped only when the requested position equals the popup's current
        // transform position.
        if (activePopup != null && position != activePopup.transform.position) {
            Vector3 viewportPos = UnityEngine.Camera.main.WorldToViewportPoint(position);
            // Half the popup size as a fraction of the canvas size; e.g. a 200-wide popup on a
            // 1600-wide canvas gives 0.0625, so a clamped x stays within [0.0625, 0.9375] and the
            // popup stays on screen. The y clamp uses fixed bounds of 0 to 0.8 instead.
            Vector2 BoundsOffset = new Vector2((activePopup.GetComponent<RectTransform>().sizeDelta.x * .5f) / canvas.GetComponent<RectTransform>().sizeDelta.x,
                (activePopup.GetComponent<RectTransform>().sizeDelta.y * .5f) / canvas.GetComponent<RectTransform>().sizeDelta.y);

            activePopup.GetComponent<RectTransform>().anchorMin = new Vector2(clampInsideScreenX? Mathf.Clamp(viewportPos.x, BoundsOffset.x, 1 - BoundsOffset.x) : viewportPos.x,
                clampInsideScreenY ? Mathf.Clamp(viewportPos.y, 0f, 0.8f): viewportPos.y);
            // Collapsing both anchors to one viewport point and zeroing anchoredPosition puts the
            // popup's pivot exactly on that point.
            activePopup.GetComponent<RectTransform>().anchorMax = activePopup.GetComponent<RectTransform>().anchorMin;
            activePopup.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// State is cleared before the exit animation finishes, so a later ShowPopup with the same ID
    /// creates a fresh instance while the old one animates out. Passing true first stops every
    /// coroutine started on this component.
    /// </summary>
    public void HideActivePopup(bool stopAllCoroutines = false) {
        if (stopAllCoroutines) {
            StopAllCoroutines();
        }
        if (activePopup != null) {
            StartCoroutine(PopoutAnimation_(activePopup.GetComponent<Animator>(), anchor, anchorOffset));
            activePopupID = null;
            activePopup = null;
            anchor = null;
            anchorOffset = null;
        }
    }

    /// <summary>
    /// Matches the ID case-insensitively and hides only when it is the active popup, so one
    /// tutorial cannot hide another's prompt.
    /// </summary>
    public void HideActivePopup(string popupID) {
        if (activePopup != null && string.Equals(activePopupID, popupID, System.StringComparison.OrdinalIgnoreCase)) {
            HideActivePopup(false);
        }
    }

    /// <summary>
    /// Anchor and offset arrive as parameters because the fields are cleared right after this
    /// starts. The single yield lets the Animator enter Popout before normalizedTime on layer 0 is
    /// read, and the loop keeps the popup on its anchor until the clip reaches 1.
    /// </summary>
    System.Collections.IEnumerator PopoutAnimation_(Animator animator, Transform anchor, Vector2? anchorOffset) {
        animator.Play("Popout");
        yield return null;
        while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)  {            
            if (anchor != null) {
                FixToScreenCoordinates(animator.transform, anchor.transform.position, anchorOffset.HasValue ? anchorOffset.Value : Vector2.zero);
            }
            yield return null;
        }
        Destroy(animator.gameObject);
    }

    private void FixToScreenCoordinates(Transform transform, Vector3 worldCoords, Vector2 offset) {
        // The offset is added in world XY, and the Vector2 cast drops z, before conversion to
        // viewport coordinates.
        Vector3 viewportPos = UnityEngine.Camera.main.WorldToViewportPoint((Vector3)((Vector2)worldCoords + offset));
        transform.GetComponent<RectTransform>().anchorMin = viewportPos;
        transform.GetComponent<RectTransform>().anchorMax = viewportPos;
        transform.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
    }

    private void CheckControlMode() {
        // Any suffix other than the keyboard one is treated as a controller.
        if (CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD) {
            controlType = ControlType.KeyboardMouse;
        } else {
            controlType = ControlType.XboxController;
        }
    }

    private void SceneLoadedCallback(Scene scene, LoadSceneMode mode) {
        HideActivePopup();
    }

    public GameObject GetActivePopup() {
        return activePopup;
    }

    /// <summary>
    /// A missing direction case leaves only the FadeIn trigger. Once tempArrow is reassigned, the
    /// previous arrow's coroutine stops moving it; only HideTempArrow returns the current arrow to
    /// the pool.
    /// </summary>
    public PooledObject ShowTempArrow(Vector2 position, WarpZone.FixedOutboundDirection direction) {
        tempArrow = pathArrowsPool.GetItem(this.gameObject, Vector3.zero);
        if (tempArrow != null) {
            tempArrow.GetComponent<Animator>().SetTrigger("FadeIn");
            switch (direction) {
                case WarpZone.FixedOutboundDirection.East:
                    tempArrow.GetComponent<Animator>().SetTrigger("Right");
                    break;
                case WarpZone.FixedOutboundDirection.West:
                    tempArrow.GetComponent<Animator>().SetTrigger("Left");
                    break;
                case WarpZone.FixedOutboundDirection.North:
                    tempArrow.GetComponent<Animator>().SetTrigger("Up");
                    break;
                case WarpZone.FixedOutboundDirection.South:
                    tempArrow.GetComponent<Animator>().SetTrigger("Down");
                    break;
                default:
                    break;
            }
        }
        // Started even when the pool gave nothing back; the coroutine then ends at once.
        StartCoroutine(AnchorArrow_(position));

        return tempArrow;
    }

    public void HideTempArrow() {
        if (tempArrow != null) {
            tempArrow.DestroyPooled();
            tempArrow = null;
        }
    }

    System.Collections.IEnumerator AnchorArrow_(Vector2 position) {
        // Captures the arrow so the loop can detect when tempArrow is replaced or cleared.
        PooledObject arrow = tempArrow;
        if (arrow != null) {
            RectTransform rt = arrow.GetComponent<RectTransform>();
            if (rt != null) {
                // The loop runs until this object is deactivated or tempArrow no longer refers to
                // this arrow, either because it was hidden or a new arrow was shown.
                while (gameObject.activeSelf && tempArrow == arrow) {
                    Vector2 screenPos = (Vector2)UnityEngine.Camera.main.WorldToViewportPoint(position);

                    // Viewport y within [-0.1, 1.1] is remapped into the camera's rect, e.g. with
                    // rect.y 0.1 a y of 0 becomes 0.1 and 1 becomes 0.9. Lerp clamps t, so y
                    // between -0.1 and 0 maps to rect.y, and values further out are left
                    // unchanged.
                    if (screenPos.y >= -.1f && screenPos.y <= 1.1f) {
                        screenPos.y = Mathf.Lerp(UnityEngine.Camera.main.rect.y, 1f - UnityEngine.Camera.main.rect.y, screenPos.y);
                    }

                    rt.anchorMin = screenPos;
                    rt.anchorMax = screenPos;
                    rt.anchoredPosition = Vector2.zero;
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Snapshots enemies once, waits until the player is within activationDistance of the surface,
    /// then shows the prompt on frames where a living, non-ignored enemy is within the player's
    /// weapon range of the surface. With a null surface it yields one frame and invokes neither
    /// callback.
    /// </summary>
    public IEnumerator RicochetTutorial(RicochetSurface ricochetObject, GameCharacter player, float activationDistance, System.Action OnActivation, System.Action OnCompletion, bool SideVersion = false, bool waitEnemies = false) {
        GameObject[] remainingEnemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
        if (ricochetObject != null) {

            while (((Vector2)player.transform.position - (Vector2)ricochetObject.transform.position).magnitude > activationDistance) {
                yield return null;
            }
            if (OnActivation != null) {
                OnActivation();
            }
            string popupName = "TutorialPopup_Ricochet";
            // The same offset is applied to the popup's position and passed as the anchor offset
            // used during its popout.
            Vector3 offset = new Vector3(0, .55f, 0);
            if (SideVersion) {
                popupName = "TutorialPopup_Ricochet_R";
                offset = new Vector3(1.25f, -.2f, 0);
            }

            while (ricochetObject != null && ricochetObject.HitPoints > 0 && remainingEnemies != null) {

                bool someoneClose = false;
                for (int i = 0; i < remainingEnemies.Length; i++) {
                    // An enemy counts only if it is in range, has a GameCharacter, is not on the
                    // surface's IgnoreList and has Health with hit points left.
                    if (((Vector2)remainingEnemies[i].transform.position - (Vector2)ricochetObject.transform.position).magnitude < player.CharacterInput.WeaponData.range && remainingEnemies[i].GetComponent<GameCharacter>() != null)
                        if (ricochetObject.IgnoreList == null || !ricochetObject.IgnoreList.Contains(remainingEnemies[i].GetComponent<GameCharacter>()))
                            if (remainingEnemies[i].GetComponent<GameCharacter>().Health != null && remainingEnemies[i].GetComponent<GameCharacter>().Health.HitPoints > 0) {
                                someoneClose = true;
                            }
                }
                if (someoneClose) {
                    ShowPopup(popupName, ricochetObject.transform.position + offset, ricochetObject.transform, (Vector2)offset);
                } else {
                    instance.HideActivePopup(popupName);
                    if (!waitEnemies) {
                        // With no enemy close and waitEnemies false, nulling the list ends the
                        // loop; with waitEnemies true the list is refreshed and watching
                        // continues.
                        remainingEnemies = null;
                    } else {
                        remainingEnemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);
                    }
                }
                yield return null;
            }
            instance.HideActivePopup(popupName);
            if (OnCompletion != null) {
                OnCompletion();
            }
        } else {
            yield return null;
        }
    }

    /// <summary>
    /// Waits until the player picks up a throwable, then keeps the prompt above the player's head
    /// while it is held. Completion is true only if the player is alive and the throwable is gone.
    /// </summary>
    public IEnumerator MolotovTutorial(GameCharacter player, System.Action OnActivation, System.Action<bool> OnCompletion) {
        // Computed once from the top renderer's half height, scaled by 1.1, and reused as both
        // popup height and anchor offset.
        float headOffset = player.renderer_top.bounds.extents.y * 1.1f;

        while (player != null && player.Health.HitPoints > 0 && player.CharacterInput.ThrowableWeapon == null) {
            yield return null;
        }

        if (OnActivation != null) {
            OnActivation();
        }

        while (player != null && player.Health.HitPoints > 0 && player.CharacterInput.ThrowableWeapon != null) {
            instance.ShowPopup("TutorialPopup_Molotov", player.transform.position + Vector3.up * headOffset, player.transform, Vector2.up * headOffset);
            yield return null;
        }

        if (OnCompletion != null) {
            OnCompletion(player != null && player.Health.HitPoints > 0 && player.CharacterInput.ThrowableWeapon == null);
        }
        instance.HideActivePopup("TutorialPopup_Molotov");
    }

    /// <summary>
    /// Runs until the player's x passes xTarget + 0.8. The prompt shows from xTarget - 0.2 onward
    /// while not vaulting, e.g. for xTarget 10 between x 9.8 and 10.8.
    /// </summary>
    public IEnumerator VaultTutorial(GameCharacter player, float xTarget, System.Action<bool> OnCompletion) {
        bool completed = false;
        while (player.transform.position.x < xTarget + .8f) {
            if (player.transform.position.x >= xTarget - .2f && !player.CharacterInput.IsVaulting) {
                float headOffset = player.renderer_top.bounds.extents.y * 1.1f;
                instance.ShowPopup("TutorialPopup_Vault", player.transform.position + Vector3.up * headOffset, player.transform, Vector2.up * headOffset);
            } else {
                instance.HideActivePopup("TutorialPopup_Vault");
                // Holds IsVaulting from the last frame outside the prompt case, so the result
                // reflects whether the player was vaulting when last outside it.
                completed = player.CharacterInput.IsVaulting;
            }
            yield return null;
        }
        instance.HideActivePopup("TutorialPopup_Vault");
        if (OnCompletion != null) {
            OnCompletion(completed);
        }
    }

    /// <summary>
    /// Waits until the feet are within activationDistance of target, then shows the prompt at a
    /// fixed point above target. Ducking time accumulates across separate ducks.
    /// </summary>
    public IEnumerator DuckTutorial(GameCharacter player, Vector2 target, float activationDistance, CoverObject cover = null, System.Action<bool> OnCompletion = null) {
        float duckTime = 0;
        bool completed = false;
        while (((Vector2)player.CharacterInput.FootPosition - target).magnitude > activationDistance) {
            yield return null;
        }
        float headOffset = player.renderer_top.bounds.extents.y * 1.2f;
        // Ends when more than 1.5 s of ducking has accumulated or the feet move at least twice the
        // activation distance away.
        while (duckTime <= 1.5f && ((Vector2)player.CharacterInput.FootPosition - target).magnitude < activationDistance * 2) {
            instance.ShowPopup("TutorialPopup_Duck", target + Vector2.up * headOffset);
            if (player.CharacterInput.IsDucking) {
                duckTime += Time.deltaTime;
            }
            yield return null;
        }

        instance.HideActivePopup("TutorialPopup_Duck");
        completed = duckTime >= 1.5f;
        if (OnCompletion != null) {
            OnCompletion(completed);
        }

    }

    /// <summary>
    /// A single frame of rolling while within 1.5 times the activation distance marks success. The
    /// loop ends only when the player leaves that radius.
    /// </summary>
    public IEnumerator RollTutorial(GameCharacter player, Vector2 target, float activationDistance, CoverObject cover = null, System.Action<bool> OnCompletion = null) {
        bool completed = false;
        while (((Vector2)player.CharacterInput.FootPosition - target).magnitude > activationDistance) {
            yield return null;
        }
        float headOffset = player.renderer_top.bounds.extents.y * 1.2f;
        while (((Vector2)player.CharacterInput.FootPosition - target).magnitude <= activationDistance * 1.5f) {
            instance.ShowPopup("TutorialPopup_Roll", target + Vector2.up * headOffset);
            if (player.CharacterInput.IsRolling) {
                completed = true;
            }
            yield return null;
        }

        instance.HideActivePopup("TutorialPopup_Roll");
        if (OnCompletion != null) {
            OnCompletion(completed);
        }
    }

    /// <summary>
    /// Inside the window, a duck prompt shows until the first ducking frame and then a fire prompt
    /// shows; releasing duck goes back to the duck prompt. The coroutine ends after two shots or
    /// when the player passes xTarget + 0.8.
    /// </summary>
    public IEnumerator CoverAndShootTutorial(GameCharacter player, float xTarget, System.Action<bool> OnCompletion) {
        float duckTime = 0;
        bool completed = false;
        // Shot-detection baseline, falling back to maxAmmo at zero ammo; e.g. ammo 6 sets it to 6,
        // and a shot to 5 counts once and moves it to 5.
        int startingAmmo = player.CharacterInput.AmmoCount > 0 ? player.CharacterInput.AmmoCount : player.CharacterInput.WeaponData.maxAmmo;
        int shootCount = 0;
        while (player.transform.position.x < xTarget + .8f && shootCount < 2) {
            if (player.transform.position.x >= xTarget - .2f && !player.CharacterInput.IsVaulting) {
                // duckTime is still 0 until the first frame spent ducking, so the next frame
                // switches to the fire prompt.
                if (duckTime == 0) {
                    float headOffset = player.renderer_top.bounds.extents.y * 1.1f;
                    instance.ShowPopup("TutorialPopup_Duck", player.transform.position + Vector3.up * headOffset, player.transform, Vector2.up * headOffset);
                    if (player.CharacterInput.IsDucking) {
                        duckTime += Time.deltaTime;
                    } else {
                        duckTime = 0;
                    }
                    // The baseline is refreshed while in the duck phase, so ammo spent before
                    // ducking is not counted as a shot.
                    startingAmmo = player.CharacterInput.AmmoCount > 0 ? player.CharacterInput.AmmoCount : player.CharacterInput.WeaponData.maxAmmo;
                } else {
                    instance.HideActivePopup("TutorialPopup_Duck");
                    float headOffset = player.renderer_top.bounds.extents.y * 1.1f;
                    instance.ShowPopup("TutorialPopup_Fire", player.transform.position + Vector3.up * headOffset, player.transform, Vector2.up * headOffset);
                    if (!player.CharacterInput.IsDucking) {
                        duckTime = 0;
                    }
                    if (player.CharacterInput.AmmoCount < startingAmmo) {
                        shootCount++;
                        startingAmmo = player.CharacterInput.AmmoCount > 0 ? player.CharacterInput.AmmoCount : player.CharacterInput.WeaponData.maxAmmo;
                    }
                }
            } else {
                instance.HideActivePopup("TutorialPopup_Duck");
                instance.HideActivePopup("TutorialPopup_Fire");
                completed = player.CharacterInput.IsVaulting;
            }
            yield return null;
        }
        instance.HideActivePopup("TutorialPopup_Duck");
        instance.HideActivePopup("TutorialPopup_Fire");
        // Succeeds if the player was vaulting on the last frame outside the window, or if two
        // shots were detected.
        completed = completed || shootCount >= 2;
        if (OnCompletion != null) {
            OnCompletion(completed);
        }
    }

    /// <summary>
    /// Waits until the gun is drawn plus half a second, then shows a prompt at a fixed position. It
    /// ends once three rounds are spent or the target dies; a null target means only ammo ends it.
    /// </summary>
    public IEnumerator FireTutorial_Small(GameCharacter player, GameCharacter target, Vector3 popupPosition, System.Action OnActivation = null, System.Action<int> OnCompletion = null) {
        while (!player.CharacterInput.GunDrawn) {
            yield return null;
        }
        yield return new WaitForSeconds(.5f);

        if (OnActivation != null) {
            OnActivation();
        }

        while (player.CharacterInput.AmmoCount > player.CharacterInput.WeaponData.maxAmmo - 3 && (target == null || target.Health.HitPoints > 0)) {
            // Passing true for clampInsideScreenY keeps the prompt's viewport y within 0 to 0.8.
            instance.ShowPopup("TutorialPopup_FireSmall", popupPosition, null, Vector2.zero, false, true);
            yield return null;
        }
        instance.HideActivePopup("TutorialPopup_FireSmall");

        if (OnCompletion != null) {
            // Reports rounds spent from a full magazine, e.g. maxAmmo 6 with 3 left gives 3.
            OnCompletion(player.CharacterInput.WeaponData.maxAmmo - player.CharacterInput.AmmoCount);
        }
    }

    /// <summary>
    /// Cast to int for the PlatformIndex animator parameter, so KeyboardMouse is 0 and
    /// XboxController is 1.
    /// </summary>
    enum ControlType {
        KeyboardMouse,
        XboxController,
    }
}
