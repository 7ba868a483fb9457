/*
 * Shows and later dismisses on-screen warnings: weapon-pickup banners, character and overlay intro
 * panels, "spotted"/"doubt" balloons over an enemy, and a score-multiplier popup. ShowWarning
 * picks the UI object for the requested type, either a fixed RectTransform or an item drawn from a
 * pool. It places that object, starts its animator, and then starts the WaitFinish_ coroutine.
 * WaitFinish_ polls once per frame until that type's end condition is met, keeping pooled items
 * pinned to their owner's screen position meanwhile. It then hides the fixed object or releases
 * the pooled one, and calls the optional callback. The OverlayIntro path also pauses its animation
 * partway and waits for a Submit press.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class UI_GameWarnings : MonoBehaviour
{
    /// <summary>
    /// One value serves three roles: the horizontal anchor of a pickup banner placed on the right,
    /// the world-unit lift above an owner for balloons and the multiplier, and the normalized time
    /// at which OverlayIntro pauses. Changing it moves all three.
    /// </summary>
    private const float BALLOON_OFFSET = 0.75f;
    [System.Serializable]
    public struct CharactersPortrait
    {
        public string name;
        public AnimatorOverrideController controller;
        public AnimatorOverrideController subController;
        public string soundFX;
        public string textID_main;
        public string textID_subtext;
    }

    /// <summary>
    /// None has no case in ShowWarning, so passing it shows nothing, starts no coroutine and never
    /// calls OnFinish.
    /// </summary>
    public enum WarningType
    {
        None,
        RevolverPickup,
        SpottedByEnemy,
        MolotovPickup,
        CharacterIntro,
        SpottedByEnemy_doubt,
        Score_RevolverMultiplier,
        OverlayIntro,
        KnifePickup,
        UziPickup,
        GrenadePickup,
    }

    public Camera UICamera;

    //============================ Warnings References
    public RectTransform RevolverPickupUIObject;
    public RectTransform UziPickupUIObject;
    public RectTransform MolotovPickupUIObject;
    public RectTransform GrenadePickupUIObject;
    public RectTransform KnifePickupUIObject;
    /// <summary>
    /// Pooled balloons handed out per owner through GetItem(owner, callingPosition); WaitFinish_
    /// releases them with DestroyPooled.
    /// </summary>
    public GameobjectPool Balloons_Spotted;
    public GameobjectPool Balloons_Doubt;
    public RectTransform CharactersIntroObject;
    public RectTransform OverlayIntroObject;
    public GameobjectPool Score_RevolverMultiplier;
    public CharactersPortrait[] introControllers;
    /// <summary>
    /// During the OverlayIntro pause, only the entries whose platform string equals the detected
    /// "pc" or "xbox" are shown.
    /// </summary>
    public MotionComic.MotionComicController.ContinueButtonData[] continueButtonsGraphics;

    /// <summary>
    /// Whole-number multiplier applied only to the localScale of spotted/doubt balloons.
    /// </summary>
    public int Scale { get; set; }
    void Awake()
    {
        // Set before any ShowWarning can run, so balloons start at normal size rather than the int
        // default of 0, which would make them invisible.
        Scale = 1;
    }

    /// <summary>
    /// The owner is read for balloons and the multiplier, so it must be non-null for those types.
    /// The tag names the character for both intro types and holds a decimal integer for
    /// Score_RevolverMultiplier. OnFinish runs once, after the object has been hidden or released.
    /// </summary>
    public void ShowWarning(WarningType type, GameObject owner, Vector3 callingPosition, System.Action OnFinish = null, string tag = "")
    {
        switch (type)
        {
            case WarningType.RevolverPickup:
                // A pickup in the left half of the main camera's viewport puts the banner at x
                // 0.75, otherwise at x 0.25. For example, a pickup at viewport x 0.3 gets its
                // banner at 0.75, on the opposite side. The Stripe stretches over the full height
                // and the Icon is centered at y 0.5. Both children are found by name on every
                // call.
                if (Camera.main.WorldToViewportPoint(callingPosition).x < 0.5f)
                {
                    RevolverPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0);
                    RevolverPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 1);
                    RevolverPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0.5f);
                    RevolverPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 0.5f);
                }
                else
                {
                    RevolverPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0);
                    RevolverPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 1);
                    RevolverPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0.5f);
                    RevolverPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 0.5f);
                }

                RevolverPickupUIObject.gameObject.SetActive(true);
                // Play restarts the "Animation" state from its start. WaitFinish_ treats leaving
                // that state as the end of the banner.
                RevolverPickupUIObject.GetComponent<Animator>().Play("Animation");
                StartCoroutine(WaitFinish_(RevolverPickupUIObject.gameObject, type, OnFinish, Vector2.zero));
                break;
            case WarningType.UziPickup:
                // Same left/right placement rule as the revolver banner, applied to this banner's
                // Stripe and Icon children.
                if (Camera.main.WorldToViewportPoint(callingPosition).x < 0.5f)
                {
                    UziPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0);
                    UziPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 1);
                    UziPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0.5f);
                    UziPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 0.5f);
                }
                else
                {
                    UziPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0);
                    UziPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 1);
                    UziPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0.5f);
                    UziPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 0.5f);
                }

                UziPickupUIObject.gameObject.SetActive(true);
                UziPickupUIObject.GetComponent<Animator>().Play("Animation");
                StartCoroutine(WaitFinish_(UziPickupUIObject.gameObject, type, OnFinish, Vector2.zero));
                break;
            case WarningType.MolotovPickup:
                if (Camera.main.WorldToViewportPoint(callingPosition).x < 0.5f)
                {
                    MolotovPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0);
                    MolotovPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 1);
                    MolotovPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0.5f);
                    MolotovPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 0.5f);
                }
                else
                {
                    MolotovPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0);
                    MolotovPickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 1);
                    MolotovPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0.5f);
                    MolotovPickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 0.5f);
                }

                MolotovPickupUIObject.gameObject.SetActive(true);
                MolotovPickupUIObject.GetComponent<Animator>().Play("Animation");
                StartCoroutine(WaitFinish_(MolotovPickupUIObject.gameObject, type, OnFinish, Vector2.zero));
                break;
            case WarningType.GrenadePickup:
                if (Camera.main.WorldToViewportPoint(callingPosition).x < 0.5f)
                {
                    GrenadePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0);
                    GrenadePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 1);
                    GrenadePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0.5f);
                    GrenadePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 0.5f);
                }
                else
                {
                    GrenadePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0);
                    GrenadePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 1);
                    GrenadePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0.5f);
                    GrenadePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 0.5f);
                }

                GrenadePickupUIObject.gameObject.SetActive(true);
                GrenadePickupUIObject.GetComponent<Animator>().Play("Animation");
                StartCoroutine(WaitFinish_(GrenadePickupUIObject.gameObject, type, OnFinish, Vector2.zero));
                break;
            case WarningType.KnifePickup:
                if (Camera.main.WorldToViewportPoint(callingPosition).x < 0.5f)
                {
                    KnifePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0);
                    KnifePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 1);
                    KnifePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(BALLOON_OFFSET, 0.5f);
                    KnifePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(BALLOON_OFFSET, 0.5f);
                }
                else
                {
                    KnifePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0);
                    KnifePickupUIObject.transform.Find("Stripe").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 1);
                    KnifePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMin = new Vector2(0.25f, 0.5f);
                    KnifePickupUIObject.transform.Find("Icon").GetComponent<RectTransform>().anchorMax = new Vector2(0.25f, 0.5f);
                }

                KnifePickupUIObject.gameObject.SetActive(true);
                KnifePickupUIObject.GetComponent<Animator>().Play("Animation");
                StartCoroutine(WaitFinish_(KnifePickupUIObject.gameObject, type, OnFinish, Vector2.zero));
                break;

            case WarningType.CharacterIntro:
                CharactersIntroObject.gameObject.SetActive(true);
                // The loop does not stop at the first match. If several entries share a name, the
                // last controller wins and every matching sound plays. If none match, the animator
                // keeps whatever controller it had and no sound plays.
                for (int i = 0; i < introControllers.Length; i++)
                {
                    if (string.Compare(introControllers[i].name, tag, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        CharactersIntroObject.GetComponent<Animator>().runtimeAnimatorController = introControllers[i].controller;
                        AudioHelper.PlaySound(introControllers[i].soundFX);
                    }
                }
                // The trigger is set after any controller swap so that it reaches the controller
                // that will actually play.
                CharactersIntroObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                StartCoroutine(WaitFinish_(CharactersIntroObject.gameObject, type, OnFinish, Vector2.zero));
                // Records the intro under the raw tag, with its case as passed. Nothing is
                // recorded when there is no current session.
                if (SessionManagement.GameFlow.CurrentSession != null)
                {
                    SessionManagement.GameFlow.CurrentSession.CharactersIntroShown[tag] = true;
                }
                break;
            case WarningType.OverlayIntro:
                OverlayIntroObject.gameObject.SetActive(true);
                for (int i = 0; i < introControllers.Length; i++)
                {
                    if (string.Compare(introControllers[i].name, tag, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        OverlayIntroObject.GetComponent<Animator>().runtimeAnimatorController = introControllers[i].controller;
                        AudioHelper.PlaySound(introControllers[i].soundFX);

                        // An empty key leaves the label's current text in place, which may be left
                        // over from an earlier overlay.
                        if (!string.IsNullOrEmpty(introControllers[i].textID_main))
                        {
                            OverlayIntroObject.transform.Find("Name").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(introControllers[i].textID_main);
                        }
                        if (!string.IsNullOrEmpty(introControllers[i].textID_subtext))
                        {
                            OverlayIntroObject.transform.Find("InfoPanelText").GetComponent<Text>().text = I2.Loc.ScriptLocalization.Get(introControllers[i].textID_subtext);
                        }

                        // With no subController, InfoPanel keeps the controller from its previous
                        // use.
                        if (introControllers[i].subController != null)
                            OverlayIntroObject.transform.Find("InfoPanel").GetComponent<Animator>().runtimeAnimatorController = introControllers[i].subController;
                    }
                }

                OverlayIntroObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                StartCoroutine(WaitFinish_(OverlayIntroObject.gameObject, type, OnFinish, Vector2.zero));
                break;
                
            case WarningType.SpottedByEnemy:
            case WarningType.SpottedByEnemy_doubt:
                // Any quote bubble this owner already has in the conversation pool is released
                // first, so the balloon does not overlap it.
                PooledObject pooled = SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(owner);
                if (pooled != null)
                {
                    pooled.DestroyPooled();
                }

                if (type == WarningType.SpottedByEnemy)
                {
                    pooled = Balloons_Spotted.GetItem(owner, callingPosition);
                }
                else
                {
                    pooled = Balloons_Doubt.GetItem(owner, callingPosition);
                }

                // Scale is applied before positioning. A value of 2 doubles the balloon in both
                // axes.
                pooled.transform.localScale = Vector3.one * Scale;
                // Lifts the owner's 2D position by BALLOON_OFFSET world units and converts it to
                // viewport space. Zeroing anchoredPosition then puts the pivot exactly on that
                // point. This first placement ignores both the camera-rect remap and the offset
                // that WaitFinish_ applies from the next frame on.
                Vector3 anchor = Camera.main.WorldToViewportPoint((Vector3)((Vector2)owner.transform.position + Vector2.up * BALLOON_OFFSET));
                pooled.GetComponent<RectTransform>().anchorMin = anchor;
                pooled.GetComponent<RectTransform>().anchorMax = anchor;
                pooled.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

                pooled.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                // PermanentOneShot makes the animator settle in PermanentSprite, which is the
                // state WaitFinish_ waits for.
                pooled.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                // Doubt balloons also pass SpottedByEnemy, because both types share one case in
                // WaitFinish_. The offset is callingPosition minus the owner's position in 2D. For
                // example, an owner at (2,1) called from (2.5,1) gives (0.5,0), and this offset is
                // added to the owner's position every frame.
                StartCoroutine(WaitFinish_(pooled.gameObject, WarningType.SpottedByEnemy, OnFinish, (Vector2)callingPosition - (Vector2)owner.transform.position));
                break;

            case WarningType.Score_RevolverMultiplier:
                PooledObject scoreMultiplier = null;

                scoreMultiplier = Score_RevolverMultiplier.GetItem(owner, callingPosition);
                Vector3 anchor2 = Camera.main.WorldToViewportPoint((Vector3)((Vector2)owner.transform.position + Vector2.up * BALLOON_OFFSET));
                scoreMultiplier.GetComponent<RectTransform>().anchorMin = anchor2;
                scoreMultiplier.GetComponent<RectTransform>().anchorMax = anchor2;
                scoreMultiplier.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

                // Null or empty tag yields 0, "3" yields 3, and a non-numeric tag makes
                // Convert.ToInt32 throw before the coroutine starts, so OnFinish never runs.
                int multiplier = 0;
                if (!string.IsNullOrEmpty(tag))
                {
                    multiplier = System.Convert.ToInt32(tag);
                }
                // The animator parameter is addressed by its string name, so it must match the
                // controller exactly.
                scoreMultiplier.GetComponent<Animator>().SetInteger("MultiplierValue", multiplier);
                StartCoroutine(WaitFinish_(scoreMultiplier.gameObject, WarningType.Score_RevolverMultiplier, OnFinish, Vector2.zero));
                break;
        }
    }

    /// <summary>
    /// Coroutine on this component, so deactivating this GameObject or destroying the component
    /// stops it and skips the cleanup and OnFinish. positionOffset is used only by the balloon
    /// case.
    /// </summary>
    IEnumerator WaitFinish_(GameObject obj, WarningType type, System.Action OnFinish, Vector2 positionOffset)
    {
        // Waits one frame so the Play or SetTrigger issued by ShowWarning has taken effect.
        // Without it, the first state check could see the previous state and end at once.
        yield return null;

        bool finished = false;
        bool skipped = false;

        // Checks the end condition once per frame, with the yield at the bottom of the loop.
        while (!finished)
        {
            switch (type)
            {
                case WarningType.RevolverPickup:
                case WarningType.MolotovPickup:
                case WarningType.KnifePickup:
                case WarningType.UziPickup:
                case WarningType.GrenadePickup:
                    // Done once the animator has left the state named "Animation". A controller
                    // that loops in that state would keep the banner up forever.
                    if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("Animation"))
                    {
                        finished = true;
                    }
                    break;

                case WarningType.CharacterIntro:
                    // Done when the animator is no longer in OneShot1, or has completed one full
                    // pass of it (normalizedTime 1 or more).
                    if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.OneShot1 || obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime >= 1.0f)
                    {
                        finished = true;
                    }
                    break;
                case WarningType.OverlayIntro:
                    if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.OneShot1 || obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime >= 1.0f)
                    {
                        finished = true;
                    }
                    else
                    {
                        // The first time normalizedTime reaches 0.75 while playing, the main
                        // animation freezes with speed 0. At the same point InfoPanel's animator
                        // is enabled in loop 1 and the continue-button graphic is shown. The
                        // skipped flag stops it from pausing again after the player resumes.
                        if (obj.GetComponent<Animator>().speed > 0)
                        {
                            if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime >= BALLOON_OFFSET && !skipped)
                            {
                                obj.GetComponent<Animator>().speed = 0;
                                obj.transform.Find("InfoPanel").GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                                obj.transform.Find("InfoPanel").GetComponent<Animator>().enabled = true;

                                string platform = "pc";
                                // The platform is "xbox" when the first joystick slot reports a
                                // non-empty name, otherwise "pc". Unity can report empty names for
                                // slots with nothing connected.
                                if (Input.GetJoystickNames().Length > 0 && !string.IsNullOrEmpty(Input.GetJoystickNames()[0]))
                                {
                                    platform = "xbox";
                                }
                                for (int i = 0; i < continueButtonsGraphics.Length; i++)
                                {
                                    // Each graphic is active only if its platform matches, and
                                    // only active ones get loop 1 on their animators.
                                    continueButtonsGraphics[i].buttonImage.gameObject.SetActive(continueButtonsGraphics[i].platform == platform);
                                    if (continueButtonsGraphics[i].buttonImage.gameObject.activeSelf)
                                    {
                                        continueButtonsGraphics[i].buttonImage.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
                                    }
                                }
                            }
                        }
                    }

                    // While frozen, a Submit press on Rewired's system player resumes at speed 1,
                    // sets skipped, disables InfoPanel's animator and hides every continue
                    // graphic. This check can already fire in the same frame as the pause.
                    if (obj.GetComponent<Animator>().speed == 0)
                    {
                        if (Rewired.ReInput.players.GetSystemPlayer().GetButtonDown("Submit"))
                        {
                            obj.GetComponent<Animator>().speed = 1;
                            skipped = true;
                            obj.transform.Find("InfoPanel").GetComponent<Animator>().enabled = false;
                            for (int i = 0; i < continueButtonsGraphics.Length; i++)
                            {
                                continueButtonsGraphics[i].buttonImage.gameObject.SetActive(false);
                            }
                        }
                    }
                    break;

                case WarningType.SpottedByEnemy:
                case WarningType.SpottedByEnemy_doubt:
                    // A destroyed or cleared owner reads as null and ends the balloon at once, so
                    // it is released rather than left floating.
                    GameObject owner = obj.GetComponent<PooledObject>().owner;
                    if (owner != null)
                    {
                        // Tracks the owner each frame, lifted by BALLOON_OFFSET plus the offset
                        // captured in ShowWarning.
                        Vector3 anchor = Camera.main.WorldToViewportPoint((Vector3)((Vector2)owner.transform.position + Vector2.up * BALLOON_OFFSET + positionOffset));
                        // Remaps y into the camera's viewport rect, assuming equal bars top and
                        // bottom. With rect.y 0.1, y 0 becomes 0.1, y 0.5 stays 0.5, and y 1
                        // becomes 0.9.
                        anchor.y = Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, anchor.y);
                        // x is remapped the same way only when the camera rect is narrower than
                        // the full screen.
                        if (Camera.main.rect.width < 1f)
                        {
                            anchor.x = Mathf.Lerp(Camera.main.rect.x, 1 - Camera.main.rect.x, anchor.x);
                        }
                        obj.GetComponent<RectTransform>().anchorMin = anchor;
                        obj.GetComponent<RectTransform>().anchorMax = anchor;
                        obj.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

                        // The balloon ends once its animator reaches PermanentSprite, which
                        // PermanentOneShot leads it to.
                        if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
                        {
                            finished = true;
                        }
                    }
                    else
                    {
                        finished = true;
                    }
                    break;

                case WarningType.Score_RevolverMultiplier:
                    GameObject owner2 = obj.GetComponent<PooledObject>().owner;
                    if (owner2 != null)
                    {
                        Vector2 anchor2 = Camera.main.WorldToViewportPoint((Vector3)((Vector2)owner2.transform.position + Vector2.up * BALLOON_OFFSET));
                        // y is remapped into the camera rect and then both axes are clamped to
                        // 0.1–0.9 to keep the popup on screen. The x clamp happens before the
                        // later x remap. For example, x 0.95 clamps to 0.9, and with rect.x 0.1 it
                        // becomes Lerp(0.1, 0.9, 0.9) = 0.82.
                        anchor2 = new Vector2(Mathf.Clamp(anchor2.x, 0.1f, 0.9f), Mathf.Clamp(Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, anchor2.y), 0.1f, 0.9f));
                        if (Camera.main.rect.width < 1f)
                        {
                            anchor2.x = Mathf.Lerp(Camera.main.rect.x, 1 - Camera.main.rect.x, anchor2.x);
                        }
                        obj.GetComponent<RectTransform>().anchorMin = anchor2;
                        obj.GetComponent<RectTransform>().anchorMax = anchor2;
                        obj.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

                        if (type == WarningType.Score_RevolverMultiplier)
                        {
                            // Done once the animator reaches the state named "Finished".
                            if (obj.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Animator.StringToHash("Finished"))
                            {
                                finished = true;
                            }
                        }
                    }
                    else
                    {
                        finished = true;
                    }
                    break;
            }
            yield return null;
        }

        // Fixed banners and intro panels are deactivated for reuse, while pooled balloons and
        // multipliers are returned to their pools.
        switch (type)
        {
            case WarningType.RevolverPickup:
            case WarningType.MolotovPickup:
            case WarningType.KnifePickup:
            case WarningType.UziPickup:
            case WarningType.GrenadePickup:
                obj.SetActive(false);
                break;

            case WarningType.CharacterIntro:
            case WarningType.OverlayIntro:
                obj.SetActive(false);
                break;

            case WarningType.SpottedByEnemy:
            case WarningType.SpottedByEnemy_doubt:
            case WarningType.Score_RevolverMultiplier:
                obj.GetComponent<PooledObject>().DestroyPooled();
                break;
        }

        // Runs after cleanup, including when the owner vanished, so the callback may show the same
        // warning again.
        if (OnFinish != null)
        {
            OnFinish();
        }
    }
}
