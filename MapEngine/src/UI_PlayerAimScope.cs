/*
 * Keeps a world-space aim scope in step with a crosshair drawn on the main UI canvas, and runs an
 * aim assist that snaps the scope onto enemies. RegisterWithOwner must run first, for a
 * human-controlled owner: it creates the UI renderer that Update and Hide use, and subscribes to
 * the owner's ammo and weapon events, which OnDestroy removes. While a target is locked, Update
 * pins the scope to it and rechecks every few frames whether to let go. While nothing is locked,
 * it tries a direct raycast lock or a nearby-enemy bubble search. The last locked target is
 * remembered and cannot be locked again until the scope moves well away from it or the line of
 * sight to it is lost.
 */
using UnityEngine;

/// <summary>
/// Replacement for the player weapon scope system that operates directly within the UI space
/// </summary>

public class UI_PlayerAimScope : MonoBehaviour
{
    /// <summary>
    /// Lock radius, scaled by the keyboard or joypad assist setting. With a factor of 1,
    /// HandleAssistedAim locks below 1.785 units, Update releases once the target or the player
    /// moves more than 1.339 (0.75×), and the re-lock memory starts its timer beyond 0.268 (0.15×).
    /// </summary>
    public const float ASSISTED_AIM_DISTANCE = 1.785f;
    /// <summary>
    /// Compared against a squared distance times the joypad factor, so with a factor of 1 the
    /// bubble reaches about 0.632 units from the scope.
    /// </summary>
    public const float ASSISTED_AIM_BUBBLE_DISTANCE = 0.4f; 
    /// <summary>
    /// Appended to ammo counter resource names when the owner is tagged as the sidekick.
    /// </summary>
    private static string AMMOCOUNTER_SIDEKICK_SUFFIX = "_blue";

    /// <summary>The character that is using this scope</summary>
    public CharacterInput owner;
    private GameCharacter ownerCharacter; // Cache the owner character script only if has control - otherwise it's the sidekick and we should use the script in its player slot
    /// <summary>
    /// The currently locked target, or null when the scope moves freely.
    /// </summary>
    private Transform assistedAimTarget;
    /// <summary>
    /// The most recently locked target, which HandleAssistedAim refuses to lock again until the
    /// release logic in Update clears it.
    /// </summary>
    private Transform assistedAimTarget_last;
    /// <summary>
    /// The enemy last chosen by the bubble search, skipped by the next bubble search so the scope
    /// does not bounce back to it.
    /// </summary>
    private Transform assistedAimTarget_bubble_last;
    /// <summary>
    /// The target and player positions recorded at lock time. The lock is dropped when either one
    /// has moved more than the release distance since then.
    /// </summary>
    private Vector2 assistedAimTargetPosition;
    private Vector2 assistedAimPlayerPosition;
    private GameCharacter assistedAimTargetCharacter;
    /// <summary>
    /// Throttles raycasts. The locked branch checks after more than 10 frames and the free branch
    /// at 5 or more, and each check resets it.
    /// </summary>
    private int frameCounter;
    private Vector2 lastPos;
    /// <summary>
    /// The scope's movement over the previous frame, written at the end of Update. The bubble
    /// search uses it to prefer enemies ahead of the motion.
    /// </summary>
    private Vector2 delta;
    private LayerMask layerMask;

    public LineTracer tracer;

    /// <summary>
    /// Seconds the scope has spent away from the last target, used to recheck line of sight every
    /// 0.5 s.
    /// </summary>
    private float timer_lastTargetRelease;

    private float _assistedAimLocalFactor = 1f;
    #region User Facing Properties

    /// <summary>
    /// Gets the reference to the weapon scope renderer
    /// </summary>
    /// <value>The UIR enderer.</value>
    public UI_PlayerAimScopeRenderer UIRenderer { get; private set; }

    public float AssistedAimLocalFactor
    {
        get { return _assistedAimLocalFactor; }
        set { _assistedAimLocalFactor = value; }
    }

    #endregion

    private void Awake()
    {
        layerMask = LayerMask.GetMask(Globals.LayerDictionary.SOLID_OBJECTS);
        // At start the tracer shows only under the Always setting; Hide recomputes this later.
        tracer.gameObject.SetActive(GameSettings.SHOW_AIM_TRACER == GameSettings.TracerOptions.Always);
    }

    private bool registered;
    public UI_PlayerAimScopeRenderer[] rendererPrefabs; // New sprites to replace/update the old scope sprite. [0] = normal, [1] = Sidekick (blue tint) version

    /// <summary>
    /// Does nothing unless the owner is a human player. It picks the sidekick prefab by tag,
    /// applies the current weapon at once so the ammo counter is filled, and sets registered so
    /// OnDestroy knows to unsubscribe.
    /// </summary>
    public void RegisterWithOwner()
    {

        if (owner != null && owner.currentMode == CharacterInput.ControllerMode.HumanPlayer)
        {
            UIRenderer = (UI_PlayerAimScopeRenderer)Instantiate(rendererPrefabs[owner.tag == Globals.TagDictionary.PLAYER_SIDEKICK ? 1 : 0], SingletonMonoBehaviour<GameUI>.instance.root_playerCrosshair.transform);
            UIRenderer.transform.localScale = Vector3.one;
            owner.OnAmmoChange += UpdateAmmoCounter;
            owner.OnWeaponChange += UpdateWeaponChange;
            UpdateWeaponChange(owner.WeaponData);

            registered = true;

            ownerCharacter = owner.GetComponent<GameCharacter>();

            if(tracer != null)
            {
                if (tracer.gameObject.activeSelf)
                {
                    if(owner.CompareTag(Globals.TagDictionary.PLAYER))
                    {
                        // Only the main player's tracer gets this translucent red tint.
                        tracer.SetColor(new Color(1, 0, 0, 0.4f));
                    }
                }
            }

            // Maps the world position into the camera rect so the crosshair lines up under
            // letterboxing. Y is always remapped, X only when the camera is narrower than the
            // screen; for example, with rect y = 0.1 a viewport y of 0 becomes 0.1.
            Vector2 viewPortPos = Camera.main.WorldToViewportPoint(transform.position);

            viewPortPos.y = Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, viewPortPos.y);
            
            if (Camera.main.rect.width < 1)
            {
                viewPortPos.x = Mathf.Lerp(Camera.main.rect.x, 1 - Camera.main.rect.x, viewPortPos.x);
            }

            // Converts 0..1 viewport values into canvas units centred on zero. With a 1920-wide
            // canvas, x = 0.75 gives 0.75×1920 − 960 = 480.
            Vector2 correctPos = new Vector2((viewPortPos.x * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x * 0.5f)
                                            , (viewPortPos.y * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y * 0.5f));

            UIRenderer.GetComponent<RectTransform>().anchoredPosition = correctPos;
        }
    }

    private void OnDestroy()
    {
        // unregister from character input
        if (registered)
        {
            owner.OnAmmoChange -= UpdateAmmoCounter;
            owner.OnWeaponChange -= UpdateWeaponChange;
        }
    }

    private void Update()
    {
        if (owner != null)
        {
            UIRenderer.animator.SetBool("GunDrawn", owner.GunDrawn);
        }

        frameCounter++;

        // While locked, the scope follows the target's collider centre when it is a character, and
        // otherwise its transform, keeping its own z.
        if (assistedAimTarget != null)
        {
            if (assistedAimTargetCharacter != null)
            {
                transform.position = new Vector3(assistedAimTargetCharacter.CharacterInput.coarseCollider.bounds.center.x, assistedAimTargetCharacter.CharacterInput.coarseCollider.bounds.center.y, transform.position.z);
            }
            else
            {
                transform.position = new Vector3(assistedAimTarget.position.x, assistedAimTarget.position.y, transform.position.z);
            }

            bool unassist = false;
            // The player freeing the cursor always ends the lock.
            if(owner.CursorLock == CharacterInput.AimCursorLock.Free)
            {
                unassist = true;
            }
            

            float kfc = owner.ControlNames.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse ? GameSettings.AIM_ASSIST_GLOBAL_VALUE_KEYBOARD : GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD;
            float unassistDistance = ASSISTED_AIM_DISTANCE * kfc * 0.75f;
            // Example with factor 1: a target that walks 1.4 units from where it was locked
            // exceeds 1.339, so the lock is released.
            if ((assistedAimTargetPosition - (Vector2)assistedAimTarget.transform.position).magnitude > unassistDistance || ((Vector2)owner.transform.position - assistedAimPlayerPosition).magnitude > unassistDistance)
                unassist = true;
            else if (frameCounter > 10)
            {
                int slot;
                Vector2 firePoint = owner.CalculateFirePoint(out slot);
                Vector2 shootDir = ((Vector2)assistedAimTarget.transform.position - firePoint);

                // Temporarily move all cover objects to a temporary collision layer - check if the shot is still valid                
                foreach (CoverObject coverObject in owner.RegisteredCovers)
                {
                    PhysicsHelper.GoToTempLayer(coverObject.solidArea.gameObject);
                }
                // The owner's own collider is also moved out of the mask so the ray does not stop
                // on the shooter.
                PhysicsHelper.GoToTempLayer(owner.GetComponent<CharacterInput>().coarseCollider.gameObject);

                RaycastHit2D? shot = Physics2D.Raycast(firePoint, shootDir.normalized, owner.WeaponData.range, layerMask);

                // A hit on the target still releases the lock if it lies beyond the angle-adjusted
                // weapon range. A hit on anything that is neither the target nor one of its
                // children means the view is blocked.
                if (shot != null)
                {
                    if (shot.Value.transform == assistedAimTarget)
                    {
                        Vector2 shotDistance = (shot.Value.point - firePoint);
                        if (shotDistance.magnitude > PhysicsHelper.PerspectiveDistance(owner.WeaponData.range, Mathf.Atan2(shotDistance.y, shotDistance.x)))
                            unassist = true;
                    }
                    else if (shot.Value.transform != null && !shot.Value.transform.IsChildOf(assistedAimTarget))
                    {
                        unassist = true;
                    }
                }

                // Must follow every GoToTempLayer batch in this block, or covers and the owner
                // stay on the temporary layer.
                PhysicsHelper.RestoreLayers(); // Restore layer back to normal                

                frameCounter = 0;
            }

            // A target whose hit points have reached zero is dropped.
            if(assistedAimTargetCharacter != null)
            {
                if(assistedAimTargetCharacter.Health.HitPoints <= 0)
                {
                    unassist = true;
                }
            }

            // Only the active lock is cleared. assistedAimTarget_last stays set, so the same
            // target cannot be grabbed again straight away.
            if (unassist)
            {
                assistedAimTarget = null;
                owner.CursorLock = CharacterInput.AimCursorLock.Free;
            }
        }
        else if (frameCounter >= 5)
        {
            #region scope_out_of_range

            // nothing targeted, an enemy in range can be targeted if they're in range of the target-bubble
            int slot;
            Vector2 firePoint = owner.CalculateFirePoint(out slot);
            Vector2 shootDir = ((Vector2)transform.position - firePoint);


            float shootDistance = shootDir.magnitude;
            // Without a weapon this is false, but the block below then does nothing because it
            // also needs a weapon.
            bool outOfRange = owner.WeaponData != null && (shootDistance > PhysicsHelper.PerspectiveDistance(owner.WeaponData.range, owner.AimAngle));

            // Set the visuals of the crosshair to show whether it's in range or not
            UIRenderer.animator.SetBool("OutOfRange", outOfRange);

            if (!outOfRange && owner.WeaponData != null)
            {
                // Temporarily move all cover objects to a temporary collision layer
                foreach (CoverObject coverObject in owner.RegisteredCovers)
                {
                    PhysicsHelper.GoToTempLayer(coverObject.solidArea.gameObject);
                }
                PhysicsHelper.GoToTempLayer(owner.GetComponent<CharacterInput>().coarseCollider.gameObject);

                RaycastHit2D? shot = Physics2D.Raycast(firePoint, shootDir.normalized, owner.WeaponData.range, layerMask);

                // The direct lock applies when the ray's collider has a parent tagged as an enemy.
                // The lock is still subject to HandleAssistedAim's radius and re-lock rules.
                if (shot != null && shot.Value.collider != null && shot.Value.collider.transform.parent != null
                    && shot.Value.collider.transform.parent.gameObject.CompareTag(Globals.TagDictionary.ENEMY))
                {
                    Vector2 shotDistance = (shot.Value.point - firePoint);

                    if (shotDistance.magnitude <= PhysicsHelper.PerspectiveDistance(owner.WeaponData.range, Mathf.Atan2(shotDistance.y, shotDistance.x)))
                    {
                        UIRenderer.animator.SetBool("Big", true);

                        HandleAssistedAim(shot.Value.transform);
                        // A successful direct lock clears the bubble memory so that enemy is
                        // eligible for the bubble again later.
                        if(assistedAimTarget != null)
                            assistedAimTarget_bubble_last = null;
                    }
                }
                else
                {
                    UIRenderer.animator.SetBool("Big", false); // Also reset crosshair here, if no longer valid

                    // The bubble search needs a joypad assist factor of at least 1 and last-frame
                    // movement whose squared length exceeds 0.025 (about 0.158 units).
                    if (GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD >= 1 && delta.sqrMagnitude > 0.025f)
                    {
                        float distance = float.MaxValue;
                        Transform enemyTransform = null;
                        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
                        {
                            if (assistedAimTarget_bubble_last != enemy.transform)
                            {

                                Vector2 dir = ((Vector2)enemy.transform.position - (Vector2)transform.position);

                                float dist = dir.sqrMagnitude;
                                
                                // Picks the nearest live enemy within the bubble whose direction
                                // is at most 90° from the scope's movement. An enemy behind the
                                // motion is ignored even if it is closer.
                                if (dist < ASSISTED_AIM_BUBBLE_DISTANCE * GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD && dist < distance && Vector2.Angle(delta, dir) <= 90)
                                {
                                    GameCharacter gc = enemy.GetComponent<GameCharacter>();
                                    if (gc != null && gc.Health.HitPoints > 0)
                                    {
                                        distance = dist;
                                        enemyTransform = enemy.transform;
                                    }
                                }

                            }
                        }

                        if (enemyTransform != null)
                        {
                            HandleAssistedAim(enemyTransform.transform);
                            // Remembered so the following bubble search skips this enemy.
                            assistedAimTarget_bubble_last = enemyTransform.transform;
                        }
                    }
                }
                PhysicsHelper.RestoreLayers(); // Restore layer back to normal
            }
            
            frameCounter = 0;
            #endregion
        }

        // Clears the re-lock memory. Beyond 0.15× the radius the timer runs, beyond the full
        // radius the memory is forgotten at once, and otherwise every 0.5 s a raycast that fails
        // to reach the last target also forgets it.
        if(assistedAimTarget_last != null)
        {
            float dis = ((Vector2)transform.position - (Vector2)assistedAimTarget_last.transform.position).magnitude;

            float kfl = owner.ControlNames.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse ? GameSettings.AIM_ASSIST_GLOBAL_VALUE_KEYBOARD : GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD;
            if (dis > ASSISTED_AIM_DISTANCE * kfl * 0.15f)
            {
                timer_lastTargetRelease += Time.deltaTime;
                if (dis > ASSISTED_AIM_DISTANCE * kfl)
                {
                    assistedAimTarget_last = null;
                }
                else if (timer_lastTargetRelease > 0.5f)
                {
                    int slot;
                    Vector2 firePoint = owner.CalculateFirePoint(out slot);
                    Vector2 shootDir = ((Vector2)transform.position - firePoint);

                    // Temporarily move all cover objects to a temporary collision layer - check if the shot is still valid
                    foreach (CoverObject coverObject in owner.RegisteredCovers)
                    {
                        PhysicsHelper.GoToTempLayer(coverObject.solidArea.gameObject);
                    }
                    PhysicsHelper.GoToTempLayer(owner.GetComponent<CharacterInput>().coarseCollider.gameObject);

                    RaycastHit2D? shot = Physics2D.Raycast(firePoint, shootDir.normalized, owner.WeaponData.range, layerMask);

                    if (shot == null || shot.Value.transform != assistedAimTarget_last)
                    {
                        assistedAimTarget_last = null; // If shoting none existant or other than target --> reset the target
                    }

                    PhysicsHelper.RestoreLayers(); // Restore layer back to normal                

                    timer_lastTargetRelease = 0;
                }
            }
        }

        // Repeats the canvas mapping from RegisterWithOwner every frame, through the renderer's
        // cached RectTransform.
        Vector2 viewPortPos = Camera.main.WorldToViewportPoint(transform.position);

        viewPortPos.y = Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, viewPortPos.y);

        if (Camera.main.rect.width < 1)
        {
            viewPortPos.x = Mathf.Lerp(Camera.main.rect.x, 1 - Camera.main.rect.x, viewPortPos.x);
        }

        Vector2 correctPos = new Vector2((viewPortPos.x * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x * 0.5f)
                        , (viewPortPos.y * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y * 0.5f));

        UIRenderer.RT.anchoredPosition = correctPos;

        if (tracer.gameObject.activeSelf)
        {
            // While the tracer is visible its ends follow the owner and the scope. The Shooting
            // state on animator layer 2 hides it, and it then fades back in at one alpha unit per
            // second.
            if (tracer.Alpha > 0)
            {
                if (owner.GunDrawn && !owner.IsDucking)
                {
                    if (owner.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash == Globals.AnimatorHashes.CharacterAnimator.States.Shooting)
                        tracer.Alpha = 0; // Disable tracer while shooting
                }

                tracer.startPos = (Vector2)owner.transform.position;
                tracer.endPos = (Vector2)transform.position;
            }


            if (tracer.Alpha < 1)
            {
                tracer.Alpha+= Time.deltaTime;
            }
        }

        // Toggle on/off the low health warning triangle when the sidekick is alive
        if(PlayerSidekickSpawner.CurrentSidekick != null)
        {
            // Both the warning icon and animator layer 1 turn on at 2 hit points or fewer. The
            // layer also stays on while the warning icon is still active.
            UIRenderer.animator.SetBool(Globals.AnimatorHashes.ScopeAnimator.Parameters.ShowWarningIcon, ownerCharacter.Health.HitPoints <= 2);
            UIRenderer.animator.SetLayerWeight(1, ownerCharacter.Health.HitPoints <= 2 || UIRenderer.warnIcon.gameObject.activeSelf ? 1f : 0f);
        }

        // Stored for the next frame's bubble search.
        delta = (Vector2)transform.position - lastPos;
        lastPos = (Vector2)transform.position;
    }

    /// <summary>
    /// Locks only a target inside the scaled radius that is not the remembered last target. It
    /// refuses to lock when any active ricochet surface lies within about 0.707 units of the scope
    /// (squared distance 0.5). On lock it snaps the scope, records the lock positions, restarts the
    /// release timer and makes the cursor sticky.
    /// </summary>
    private void HandleAssistedAim(Transform target)
    {
        float dis = ((Vector2)transform.position - (Vector2)target.transform.position).magnitude;

        float kfm = owner.ControlNames.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse ? GameSettings.AIM_ASSIST_GLOBAL_VALUE_KEYBOARD : GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD;
        if (dis < ASSISTED_AIM_DISTANCE * kfm && target != assistedAimTarget_last) // assisted aiming
        {
            bool patchWork = false;

            foreach (GameObject ricochetWall in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.RICOCHETSURFACE))
            {
                if (ricochetWall.gameObject.activeSelf)
                {
                    if (((Vector2)ricochetWall.transform.position - (Vector2)transform.position).sqrMagnitude <= 0.5f)
                    {
                        patchWork = true;
                        break;
                    }
                }
            }

            if (!patchWork)
            {
                transform.position = new Vector3(target.position.x, target.position.y, transform.position.z);
                assistedAimTarget = target;
                assistedAimTarget_last = target;
                assistedAimTargetPosition = (Vector2)target.position;
                assistedAimPlayerPosition = (Vector2)owner.transform.position;
                assistedAimTargetCharacter = target.gameObject.GetComponent<GameCharacter>();
                timer_lastTargetRelease = 0f;
                owner.CursorLock = CharacterInput.AimCursorLock.Sticky;
            }
        }
    }

    
    #region UI Updates

    /// <summary>
    /// Updates the weapon change.
    /// </summary>
    /// <param name="weaponData">Weapon data.</param>
    private void UpdateWeaponChange(WeaponData weaponData)
    {
        // Sidekick crosshairs load the tinted ammo sprite set through the suffix.
        UIRenderer.UpdateWeaponChange(weaponData, owner.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK) ? AMMOCOUNTER_SIDEKICK_SUFFIX : string.Empty);
    }

    private void UpdateAmmoCounter(int ammoCount)
    {
        UIRenderer.UpdateAmmoCounter(ammoCount);
    }

    #endregion UI Updates

    #region Helper Methods

    /// <summary>
    /// Hide the scope
    /// </summary>
    /// <param name="hide">If set to <c>true</c> hide.</param>
    public void Hide(bool hide)
    {
        // When showing, the crosshair is moved to the current position first so it does not appear
        // at a stale spot. RT is checked because the renderer's Start, which sets it, may not have
        // run yet.
        if (!hide)
        {
            Vector2 viewPortPos = Camera.main.WorldToViewportPoint(transform.position);

            viewPortPos.y = Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, viewPortPos.y);

            if (Camera.main.rect.width < 1)
            {
                viewPortPos.x = Mathf.Lerp(Camera.main.rect.x, 1 - Camera.main.rect.x, viewPortPos.x);
            }

            Vector2 correctPos = new Vector2((viewPortPos.x * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.x * 0.5f)
                                            , (viewPortPos.y * SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y) - (SingletonMonoBehaviour<GameUI>.instance.MainCanvasRT.sizeDelta.y * 0.5f));
            
            if(UIRenderer.RT != null)
                UIRenderer.RT.anchoredPosition = correctPos;
        }

        UIRenderer.Hide(hide);
        // Disabling the component also stops Update, so aim assist pauses while the scope is
        // hidden.
        this.enabled = !hide;

        // The tracer shows only when the scope is visible and the setting is not Never, and then
        // either a sidekick exists or the setting is Always.
        tracer.gameObject.SetActive(!hide && GameSettings.SHOW_AIM_TRACER != GameSettings.TracerOptions.Never && (PlayerSidekickSpawner.CurrentSidekick != null || GameSettings.SHOW_AIM_TRACER == GameSettings.TracerOptions.Always));
    }

    /// <summary>
    /// Leaves assistedAimTarget_last and the cursor lock untouched, so the cleared target still
    /// cannot be locked again straight away.
    /// </summary>
    public void ClearAssistedAimTarget()
    {
        assistedAimTarget = null;
        assistedAimTargetCharacter = null;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        UIRenderer.animator.SetBool("Big", false); // Also reset crosshair here, if no longer valid
    }

    #endregion
}
