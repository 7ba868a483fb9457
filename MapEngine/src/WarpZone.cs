/*
 * Moves the player, or in arena mode also the sidekick, from this trigger zone to another zone,
 * either in the current map or in a newly loaded map, and shows an optional tutorial arrow
 * pointing at the zone. Entering the trigger starts WarpRoutine_, which fades the character or
 * wipes the screen, loads mapTarget through MapRenderer for LoadMap zones, then calls ExecuteWarp.
 * ExecuteWarp finds the zone whose warpID equals warpTargetID, computes a landing point just
 * outside it, moves the object, aims it and raises the static completion event. The locked flag is
 * shared between zones: the arrival zone is locked before the object lands so it does not send it
 * straight back, and it is unlocked once the object is clear. Separately, a repeating invoke polls
 * whether the zone is on screen and hands over to ArrowRoutine_, which shows and tracks a pooled
 * UI arrow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MapEngine;
using MapEngine.Serialization;
using UnityEngine;
using Globals;

[RequireComponent(typeof(Collider2D))]
[MapSerialization(MapSerialization.MapSerializationType.Warp)]
public class WarpZone : MonoBehaviour
{
    /// <summary>
    /// Seconds of the fade to black before a local warp; ExecuteWarp also passes it as the fade-in
    /// time of the scripted exit walk.
    /// </summary>
    private const float CHARACTER_LOCAL_FADE_TIME = 0.4f;
    private Collider2D warpCollider;
    /// <summary>
    /// Local lands the object at the matching zone in the current map; LoadMap first loads
    /// mapTarget, then lands it the same way in the new map.
    /// </summary>
    public WarpMode mode;
    /// <summary>
    /// Appended to "Serialized/LevelData/" to load the level TextAsset from Resources.
    /// </summary>
    public string mapTarget;
    public string warpID;
    /// <summary>
    /// Matched against warpID of every WarpZone under areasRoot, inactive ones included; with
    /// several matches the last one wins and a warning is logged. When empty, WarpRoutine_ does
    /// nothing but clear its running flag.
    /// </summary>
    public string warpTargetID;

    /// <summary>
    /// Read on the arrival zone: when not None, the object lands just past that side of the zone
    /// and the character faces and moves that way.
    /// </summary>
    public FixedOutboundDirection outboundDirectionOverride;

    /// <summary>
    /// Seconds the character is kept invisible after a local warp into a zone with an outbound
    /// direction, before it fades back in.
    /// </summary>
    public float localWarp_WarpTime;

    /// <summary>
    /// This flags is set to True when the first warp coroutine is running to check for conflict
    /// 
    /// Note that this flag doesn't know why you want to lock the Warp; you might warp locked it
    /// if another warp in the map is locked
    /// </summary>
    public bool locked = false;

    /// <summary>
    /// Keeps a second WarpRoutine_ from starting on this zone while one is still running.
    /// </summary>
    private bool warpRoutineRunning = false;

    /// <summary>
    /// Lets the sidekick use the zone, stops the sidekick being carried along with the player,
    /// skips the scripted exit walk and resets the overlay to white straight after a local warp.
    /// </summary>
    public bool arenaMode = false;
    
    /// <summary>
    /// Arguments are this warpID, warpTargetID, mode and the object's position; both events fire
    /// only for objects tagged as player. Begin carries the entry position, Completed the landing
    /// position.
    /// </summary>
    public static Action<string, string, WarpMode, Vector3> OnPlayerWarpBegin;
    public static Action<string, string, WarpMode, Vector3> OnPlayerWarpCompleted;

    /// <summary>
    /// Arrow currently shown, if any; returned to its pool on disable, on HideArrow or when it
    /// leaves the view.
    /// </summary>
    private PooledObject arrow;
    /// <summary>
    /// Direction the tutorial arrow points; None turns the whole arrow feature off.
    /// </summary>
    public FixedOutboundDirection showTutorialArrow;
    /// <summary>
    /// ArrowRoutine_ waits this long before showing the arrow, and the on-screen check repeats
    /// every half of it; with 4 the check runs every 2 s and the arrow appears 4 s after the zone
    /// comes into view.
    /// </summary>
    public float arrowTimeout;
    public Vector2 arrowOffset;
    public bool arrowIgnoreEnemies;


    public enum WarpMode
    {
        Local,
        LoadMap
    }

    public enum FixedOutboundDirection
    {
        None,
        North,
        South,
        West,
        East
    }

    /// <summary>
    /// Forces the collider into a trigger and moves the zone onto the foot-collider layer, so which
    /// colliders reach OnTriggerEnter2D follows that layer's collision settings.
    /// </summary>
    void Awake()
    {
        this.warpCollider = GetComponent<Collider2D>();
        this.warpCollider.isTrigger = true;

        gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
    }

    /// <summary>
    /// Start and OnEnable both start the on-screen polling; CancelInvoke first keeps the two from
    /// stacking a second repeating invoke.
    /// </summary>
    void Start()
    {
        if (this.showTutorialArrow != FixedOutboundDirection.None && GameSettings.SHOW_PATH_ARROWS)
        {
            this.CancelInvoke();
            InvokeRepeating("CheckArrowInsideScreen", arrowTimeout * 0.5f, arrowTimeout * 0.5f);
        }
    }

    void OnEnable()
    {
        if (this.showTutorialArrow != FixedOutboundDirection.None && GameSettings.SHOW_PATH_ARROWS)
        {
            this.CancelInvoke();
            InvokeRepeating("CheckArrowInsideScreen", arrowTimeout * 0.5f, arrowTimeout * 0.5f);
        }
    }

    void OnDisable()
    {
        this.CancelInvoke();

        if (this.arrow != null)
        {
            this.arrow.DestroyPooled();
        }
    }

    /// <summary>
    /// A locked zone ignores arrivals; this is how a zone that just received a warped object avoids
    /// bouncing it back.
    /// </summary>
    void OnTriggerEnter2D(Collider2D other)
    {
        if (this.locked)
        {
            return;
        }

        // The player always triggers the warp; the sidekick only in arena mode; anything else is
        // ignored.
        if (other.gameObject.CompareTag(TagDictionary.PLAYER) || (arenaMode && other.gameObject.CompareTag(TagDictionary.PLAYER_SIDEKICK)))
        {
            if (!this.warpRoutineRunning)
            {
                // The lock is set at once so contacts during the fade start nothing new. The
                // second argument is the unit vector from zone centre to the entering object,
                // later used to choose which side of the target to exit from.
                this.locked = true;
                StartCoroutine(this.WarpRoutine_(other.gameObject, ((Vector2)other.transform.position - (Vector2)this.transform.position).normalized));
            }
        }
    }

    /// <summary>
    /// Any collider leaving clears the lock, whichever object it is.
    /// </summary>
    void OnTriggerExit2D()
    {
        this.locked = false;
    }

    /// <summary>
    /// Computes the landing point, moves the object and updates camera and aim. overridePosition,
    /// when given, replaces the computed point but still goes through wall compensation and the
    /// camera-bounds check.
    /// </summary>
    private void ExecuteWarp(GameObject objectToWarp, Vector2 inboundVector, Vector2? overridePosition = null)
    {
        //find the target and lock it beforehand, then lock this one too
        MapRenderer m = FindObjectOfType<MapRenderer>();
        if (m == null)
        {
            return;
        }

        WarpZone target = null;

        foreach (WarpZone w in m.areasRoot.GetComponentsInChildren<WarpZone>(true))
        {
            if (w.warpID == this.warpTargetID)
            {
                if (target != null)
                {
                    Debug.LogWarning("Multiple warp target founds!");
                }

                target = w;
            }
        }

        if (target != null)
        {
            // Locked before the move so landing inside the target trigger does not warp back; it
            // is unlocked near the end only if the object lands clear, otherwise it stays locked
            // until OnTriggerExit2D.
            target.locked = true;
            Vector2 offsetDelta = Vector2.zero;
            Vector2 aimOffsetDelta = Vector2.zero;

            Vector2 warpSourcePosition = target.transform.position;
            CharacterInput ci = objectToWarp.GetComponent<CharacterInput>();
            if (ci != null)
            {
                warpSourcePosition = objectToWarp.GetComponent<CharacterInput>().FootPosition;
                // offsetDelta ends up as transform position minus foot position, so the feet, not
                // the pivot, land on the target point: transform (0,1) with feet (0,0.2) gives
                // (0,0.8), and a target at (5,5) puts the transform at (5,5.8).
                offsetDelta -= warpSourcePosition - (Vector2)objectToWarp.transform.position;
                if (ci.aimCrosshair != null)
                {
                    // Keeps the crosshair offset so the aim direction carries across the warp.
                    aimOffsetDelta = ci.aimCrosshair.transform.localPosition;
                }

                // Local warps clear input and velocity so the character does not keep sliding
                // after landing.
                if (this.mode == WarpMode.Local)
                {
                    ci.currentAxis = Vector2.zero;
                    if (ci.GetComponent<Rigidbody2D>() != null)
                    {
                        ci.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
                    }
                }
            }

            //Determina il punto target del teletrasporto
            Vector2 pos = target.transform.position + (Vector3) offsetDelta;
            if (overridePosition.HasValue)
            {
                pos = overridePosition.Value;
            }
            else if (target.outboundDirectionOverride != FixedOutboundDirection.None)
            {
                objectToWarp.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
                switch (target.outboundDirectionOverride)
                {
                    case FixedOutboundDirection.North:
                        pos = new Vector2(target.transform.position.x, target.GetBounds().max.y + ci.FootRadius*1.05f + offsetDelta.y);
                        inboundVector = Vector2.up;
                        ci.SetLookingDirection(Mathf.PI * 0.5f, false);
                        ci.currentAxis = Vector2.up;
                        aimOffsetDelta = Vector2.up * 0.5f;
                        break;
                    case FixedOutboundDirection.South:
                        pos = new Vector2(target.transform.position.x, target.GetBounds().min.y + offsetDelta.y - ci.FootRadius*1.5f);
                        inboundVector = Vector2.down;
                        ci.SetLookingDirection(Mathf.PI * 1.5f, false);
                        ci.currentAxis = Vector2.down;
                        aimOffsetDelta = Vector2.down * 0.5f;
                        break;
                    case FixedOutboundDirection.West:
                        pos = new Vector2(target.GetBounds().min.x - ci.FootRadius * 1.05f, target.transform.position.y + offsetDelta.y);
                        inboundVector = Vector2.left;
                        ci.SetLookingDirection(Mathf.PI, false);
                        ci.currentAxis = Vector2.left;
                        aimOffsetDelta = Vector2.left * 0.5f;
                        break;
                    case FixedOutboundDirection.East:
                        pos = new Vector2(target.GetBounds().max.x + ci.FootRadius * 1.05f, target.transform.position.y + offsetDelta.y);
                        inboundVector = Vector2.right;
                        ci.SetLookingDirection(0, false);
                        ci.currentAxis = Vector2.right;
                        aimOffsetDelta = Vector2.right * 0.5f;
                        break;
                }
            }

            //Compensazione posizione uscita se si punta a un muro.
            //Abbiamo lo slope della direzione di ingresso (il muro a cui siamo diretti determina le compensazioni)
            Bounds targetBounds = target.GetBounds();
            // Size grows by one foot radius, so each side moves out by half a radius.
            targetBounds.size += new Vector3(ci.FootRadius, ci.FootRadius, 0);

            //Esegue la compensazione solo se il punto di uscita si trova nell'area di collisione del bounds di uscita oppure c'è una collisione tra il personaggio in uscita e il bounds di uscita che potrebbero causare "reintrocamenti" automatici
            if (targetBounds.Contains(pos - offsetDelta) || (ci != null && target.warpCollider.bounds.Intersects(ci.GetComponent<CircleCollider2D>().bounds)))
            {
                // The inbound angle is moved into [0, 2π) and compared with the angle of the
                // bounds' diagonal, splitting the circle into right, top, left and bottom sectors.
                // For 2×1 bounds the diagonal is atan(0.5) ≈ 0.464; inbound (1,0.2) at ≈0.197
                // picks the right side, (0,1) at π/2 the top.
                float separationSlopeInRadians = Mathf.Atan2(inboundVector.y, inboundVector.x);
                float targetSlopeInRadians = Mathf.Atan(targetBounds.size.y / targetBounds.size.x);

                if (separationSlopeInRadians < 0)
                {
                    separationSlopeInRadians += Mathf.PI*2;
                }

                if (separationSlopeInRadians <= targetSlopeInRadians || separationSlopeInRadians >= Mathf.PI * 2 - targetSlopeInRadians)
                {
                    // Right side: lands at the right edge plus two foot radii and two bumper
                    // radii.
                    pos.x = targetBounds.max.x;
                    if (ci != null)
                    {
                        pos.x += ci.FootRadius*2 + ci.movementBumper.radius*2;
                    }
                }
                else if (separationSlopeInRadians > targetSlopeInRadians && separationSlopeInRadians < Mathf.PI - targetSlopeInRadians)
                {
                    pos.y = targetBounds.max.y;
                    if (ci != null)
                    {
                        pos.y += ci.FootRadius * 2;
                    }
                }
                else if (separationSlopeInRadians >= Mathf.PI - targetSlopeInRadians && separationSlopeInRadians < Mathf.PI + targetSlopeInRadians)
                {
                    pos.x = targetBounds.min.x;
                    if (ci != null)
                    {
                        pos.x -= ci.FootRadius*2 + ci.movementBumper.radius*2;
                    }
                }
                else if (separationSlopeInRadians > Mathf.PI + targetSlopeInRadians && separationSlopeInRadians < Mathf.PI * 2 - targetSlopeInRadians)
                {
                    pos.y = targetBounds.min.y;
                    if (ci != null)
                    {
                        // Bottom side: also subtracts the height of the transform above the feet,
                        // besides two foot radii.
                        pos.y -= ci.FootRadius * 2 + (ci.transform.position.y - ci.FootPosition.y);
                    }
                }
            }

            // A landing point outside the background bounds makes ExecuteWarp run again with an
            // inbound direction pointing back inside and no override position. Later checks win: a
            // point both left of min.x and above max.y goes back down.
            Bounds camBounds = FindObjectOfType<MapRenderer>().backgroundBounds.bounds;

            if (!camBounds.Contains(pos))
            {
                Vector2 goBackDirection = Vector2.zero;
                if (pos.x < camBounds.min.x)
                {
                    goBackDirection = Vector2.right;
                }

                if (pos.x > camBounds.max.x)
                {
                    goBackDirection = Vector2.left;
                }

                if (pos.y < camBounds.min.y)
                {
                    goBackDirection = Vector2.up;
                }

                if (pos.y > camBounds.max.y)
                {
                    goBackDirection = Vector2.down;
                }

                if (goBackDirection != Vector2.zero)
                {
                    ExecuteWarp(objectToWarp, goBackDirection);
                    return;
                }
            }

            objectToWarp.transform.position = pos;
            // In local non-arena warps the current sidekick is placed on the same point as the
            // player.
            if (this.mode == WarpMode.Local && !this.arenaMode && objectToWarp.CompareTag(TagDictionary.PLAYER) && PlayerSidekickSpawner.CurrentSidekick != null)
            {
                PlayerSidekickSpawner.CurrentSidekick.transform.position = pos;
            }

            // Map loads snap the camera straight to the landing point.
            if (this.mode == WarpMode.LoadMap)
            {
                m.SnapToPosition(pos, false, false);
            }

            if (ci != null)
            {
                ci.GetComponent<CameraTarget>().Target = m.MapCamera.transform.position;
                // vect is the landing offset from the target centre. Each aim component takes
                // whichever of the crosshair offset and normalized vect reaches further in vect's
                // direction: vect (3,-4) normalizes to (0.6,-0.8); with crosshair (0.2,-1), x
                // takes 0.6 and y takes -1.
                var vect = pos - (Vector2) target.transform.position;

                if (target.outboundDirectionOverride == FixedOutboundDirection.None)
                {
                    ci.SetAimTarget(pos +
                                    new Vector2(
                                        (vect.x >= 0
                                            ? (aimOffsetDelta.x > vect.normalized.x
                                                ? aimOffsetDelta.x
                                                : vect.normalized.x)
                                                : (aimOffsetDelta.x < vect.normalized.x
                                                ? aimOffsetDelta.x
                                                : vect.normalized.x)),
                                        (vect.y >= 0
                                            ? (aimOffsetDelta.y > vect.normalized.y
                                                ? aimOffsetDelta.y
                                                : vect.normalized.y)
                                                : (aimOffsetDelta.y < vect.normalized.y
                                                ? aimOffsetDelta.y
                                                : vect.normalized.y))
                                        ));
                }
                else
                {
                    ci.SetAimTarget(pos + aimOffsetDelta);
                }
                
            }

            // The scripted walk out runs only for override directions in local non-arena warps,
            // and not when the character is already script-controlled: speed 0.5, distance 1.5
            // foot radii, 0.4 s fade-in after localWarp_WarpTime.
            if (target.outboundDirectionOverride != FixedOutboundDirection.None && this.mode == WarpMode.Local && !this.arenaMode && ci.currentMode != CharacterInput.ControllerMode.ScriptControlled)
            {
                StartCoroutine(this.ScriptedExitWalk_(ci, ci.currentAxis, 0.5f, ci.FootRadius * 1.5f, CHARACTER_LOCAL_FADE_TIME, this.localWarp_WarpTime));
            }

            // Non-characters are tested against the enlarged bounds, characters against their
            // circle collider touching the target trigger.
            if ((ci == null && !targetBounds.Contains(pos)) || (ci != null && !target.warpCollider.bounds.Intersects(ci.GetComponent<CircleCollider2D>().bounds)))
            {
                target.locked = false;
            }

            if (OnPlayerWarpCompleted != null)
            {
                if (objectToWarp.CompareTag(TagDictionary.PLAYER))
                {
                    OnPlayerWarpCompleted(this.warpID, this.warpTargetID, this.mode, objectToWarp.transform.position);
                }
            }
        }
    }


    /// <summary>
    /// Collider bounds flattened to z = 0. When both sizes are zero it falls back to the collider's
    /// own size: a box uses its size, a circle uses its radius on both axes, so radius 1 gives 1×1
    /// around the same centre.
    /// </summary>
    public Bounds GetBounds()
    {
        Bounds result = warpCollider.bounds;
        result.center = new Vector3(warpCollider.bounds.center.x, warpCollider.bounds.center.y, 0);
        if (result.size.x == 0 && result.size.y == 0)
        {
            if (warpCollider is BoxCollider2D)
            {
                result.size = ((BoxCollider2D)warpCollider).size;
            }
            else if (warpCollider is CircleCollider2D)
            {
                result.size = new Vector2(((CircleCollider2D)warpCollider).radius, ((CircleCollider2D)warpCollider).radius);
            }
        }
        return result;
    }

    /// <summary>
    /// collisionDirection becomes the inbound vector of ExecuteWarp.
    /// </summary>
    private IEnumerator WarpRoutine_(GameObject objectToWarp, Vector2 collisionDirection)
    {
        this.warpRoutineRunning = true;

        if (!string.IsNullOrEmpty(this.warpTargetID))
        {
            if (OnPlayerWarpBegin != null)
            {
                if (objectToWarp.CompareTag(TagDictionary.PLAYER))
                {
                    OnPlayerWarpBegin(this.warpID, this.warpTargetID, this.mode, objectToWarp.transform.position);
                }
            }

            if (this.mode == WarpMode.LoadMap && !string.IsNullOrEmpty(this.mapTarget))
            {
                //Only the player can warp another map.
                if (!objectToWarp.CompareTag("Player"))
                {
                    this.warpRoutineRunning = false;
                    yield break;
                }

                MapRenderer mapEngine = FindObjectOfType<MapRenderer>();
                if (mapEngine != null)
                {
                    bool? loadSuccess = null;
                    bool forcePosition = false;
                    // Detaches this zone from the current map's hierarchy while the new map loads;
                    // the zone destroys itself at the end.
                    this.transform.SetParent(null);
                    if (BulletManager.instance != null)
                    {
                        BulletManager.instance.Clear();
                    }

                    var levelXml = Resources.Load<TextAsset>("Serialized/LevelData/"+this.mapTarget);
                    var character = objectToWarp.GetComponent<CharacterInput>();
                    if (character != null)
                    {
                        character.currentAxis = Vector2.zero;
                        character.LockMovement = true;
                        character.enabled = false;
                    }
                    // Gameplay is frozen during the wipe. The wait ends when the wipe animation
                    // has played once or after 0.35 seconds of unscaled time.
                    Time.timeScale = 0;
                    GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.WipeScreenIn, Color.white, 1);
                    // One frame passes so the overlay animator has entered the wipe state before
                    // its normalized time is read.
                    yield return null;
                    var elapsed = 0f;
                    while (GameUI.instance.root_Overlay.animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f && elapsed < 0.35f)
                    {
                        elapsed += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    // Time and control come back before loading starts, so the load runs at normal
                    // time scale.
                    Time.timeScale = 1;
                    if (character != null)
                    {
                        character.LockMovement = false;
                        character.enabled = true;
                    }

                    // loadSuccess stays null while loading; the callback sets it and picks up the
                    // loaded map's forceRespawnPosition flag.
                    mapEngine.BeginLoadRoutine(levelXml, false, (res, loadedData) =>
                    {
                        loadSuccess = res;
                        if (loadedData != null)
                        {
                            forcePosition = loadedData.forceRespawnPosition;
                        }
                    });

                    while (loadSuccess == null)
                    {
                        yield return null;
                    }

                    if (!loadSuccess.Value)
                    {
                        Debug.LogError("Failed to load map!!");
                    }
                    else
                    {
                        yield return null;
                        if (objectToWarp != null)
                        {

                            Vector2? position = null;
                            // With forceRespawnPosition, the first object tagged as player gives
                            // the landing point instead of the target zone.
                            if (forcePosition && GameObject.FindGameObjectWithTag(TagDictionary.PLAYER) != null)
                            {
                                position = GameObject.FindGameObjectWithTag(TagDictionary.PLAYER).transform.position;
                            }
                            ExecuteWarp(objectToWarp, collisionDirection, position);
                            // Each flag is true when the background is no larger than the camera
                            // view on that axis, and is passed to SnapToPosition per axis.
                            var wBounds = mapEngine.backgroundImage.bounds.size.x <= GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.x;
                            var hBounds = mapEngine.backgroundImage.bounds.size.y <= GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).size.y;
                            mapEngine.SnapToPosition(objectToWarp.transform.position, wBounds, hBounds);
                        }

                        // Every zone in the new map is activated, including ones stored inactive.
                        WarpZone[] wz = mapEngine.areasRoot.GetComponentsInChildren<WarpZone>(true);
                        foreach (WarpZone w in wz)
                        {
                            w.gameObject.SetActive(true);
                        }
                    }

                    // The source zone is destroyed after the load whether it succeeded or not.
                    Destroy(this.gameObject);
                }
                else
                {
                    //No map engine in this scene; can't teleport because it is requied to warp to another map.

                    Debug.LogError("Warp is set to remote, but no map engine found!");
                    this.warpRoutineRunning = false;
                    yield break;
                }
            }
            else if (this.mode == WarpMode.Local)
            {
                // Local warps fade the character from white to black over 0.4 s of scaled time
                // with movement locked, then warp.
                var character = objectToWarp.GetComponent<CharacterInput>();
                if (character != null)
                {
                    character.LockMovement = true;
                    float elsapsed = 0;
                    while (elsapsed < CHARACTER_LOCAL_FADE_TIME)
                    {
                        character.SetOvelayColor(Color.Lerp(Color.white, Color.black, elsapsed / CHARACTER_LOCAL_FADE_TIME),false);
                        elsapsed += Time.deltaTime;
                        yield return null;
                    }
                    character.LockMovement = false;
                }

                this.ExecuteWarp(objectToWarp, collisionDirection);
                // Arena warps have no exit walk to fade back in, so the overlay is reset here.
                if (this.arenaMode)
                {
                    character.SetOvelayColor(Color.white, true);
                }
            }
        }

        this.warpRoutineRunning = false;
    }

    /// <summary>
    /// Takes script control, hides the character for exitDelay, fades it from black to white over
    /// startDelay, then walks it along direction at speed until it has moved distance or has not
    /// moved for 0.75 s in a row, and finally gives control back.
    /// </summary>
    private IEnumerator ScriptedExitWalk_(CharacterInput character, Vector2 direction, float speed, float distance, float startDelay, float exitDelay)
    {
        character.SwitchToScriptedMode();
        character.currentAxis = Vector2.zero;
        character.SetLookingDirection(Vector2.Angle(Vector2.up, direction), false);
        character.LockDirectionUntilRelease(-direction.y, -direction.x);

        if (exitDelay > 0)
        {
            character.SetOvelayColor(Color.clear,false);
            yield return new WaitForSeconds(exitDelay);
        }
        Vector2 startPos = character.transform.position;
        float timer = 0;
        Vector2 lastPos = startPos;

        while (timer < startDelay)
        {
            character.SetOvelayColor(Color.Lerp(Color.black, Color.white, timer/startDelay),false);
            timer += Time.deltaTime;
            yield return null;
        }

        timer = 0;
        character.currentAxis = direction * speed;
        while ((((Vector2)character.transform.position) - startPos).magnitude < distance && timer < 0.75f)
        {
            // The stall timer only counts frames with no movement and resets on any motion, so a
            // character blocked by a wall ends the walk after 0.75 s.
            if ((Vector2)character.transform.position == lastPos)
            {
                timer += Time.deltaTime;
            }
            else
            {
                timer = 0;
            }

            lastPos = (Vector2)character.transform.position;
            yield return null;
        }
        character.RestoreFromScriptedMode();
    }

    /// <summary>
    /// After arrowTimeout, shows the arrow only if the zone is within the camera view expanded by 2
    /// units and, unless arrowIgnoreEnemies, no living enemy is in that area; otherwise polling
    /// restarts at once and the routine ends.
    /// </summary>
    private IEnumerator ArrowRoutine_()
    {
        yield return new WaitForSeconds(arrowTimeout);
        var bounds = GraphicsHelper.OrthographicBounds(Camera.main);
        bounds.Expand(2);
        var enemiesAlive = false;
        if (!arrowIgnoreEnemies)
        {
            foreach (var e in GameObject.FindGameObjectsWithTag(TagDictionary.ENEMY))
            {
                var gc = e.GetComponent<GameCharacter>();
                if (gc != null && gc.Health.HitPoints > 0 && bounds.Contains((Vector2)gc.transform.position))
                {
                    enemiesAlive = true;
                    break;
                }
            }
        }
        if (!bounds.Contains(transform.position) || enemiesAlive || showTutorialArrow == FixedOutboundDirection.None)
        {
            InvokeRepeating("CheckArrowInsideScreen", 0, arrowTimeout * 0.5f);
            yield break;
        }
        if (this.gameObject != null && this.gameObject.activeSelf && this.showTutorialArrow != FixedOutboundDirection.None)
        {
            if (arrow != null)
            {
                arrow.DestroyPooled();
            }

            // Any previous arrow goes back to the pool before a new one is taken.
            arrow = Tutorial.instance.pathArrowsPool.GetItem(this.gameObject, Vector2.zero);
            if (arrow != null)
            {
                var rt = arrow.GetComponent<RectTransform>();
                var adjustedOffset = arrowOffset;
                var padding = Vector4.zero;

                arrow.GetComponent<Animator>().SetTrigger("FadeIn");
                switch (showTutorialArrow)
                {
                    case FixedOutboundDirection.East:
                        arrow.GetComponent<Animator>().SetTrigger("Right");
                        // Offsets shift the arrow past the zone edge by its extents plus the arrow
                        // size in pixels divided by the pixels-per-unit value. Padding holds
                        // viewport margins as left (x), bottom (y), right (z) and top (w), set on
                        // the side the arrow points toward.
                        adjustedOffset += new Vector2((-GetBounds().extents.x - (rt.sizeDelta.x+30) / Globals.Globals.DEFAULT_PPU),0);
                        padding.z = 0.05f;
                        break;
                    case FixedOutboundDirection.West:
                        arrow.GetComponent<Animator>().SetTrigger("Left");
                        adjustedOffset += new Vector2((GetBounds().extents.x + (rt.sizeDelta.x + 30) / Globals.Globals.DEFAULT_PPU), 0);
                        padding.x = 0.05f;
                        break;
                    case FixedOutboundDirection.North:
                        arrow.GetComponent<Animator>().SetTrigger("Up");
                        adjustedOffset += new Vector2(0, (-GetBounds().extents.y -rt.sizeDelta.y / Globals.Globals.DEFAULT_PPU));
                        padding.w = 0.1f;
                        break;
                    case FixedOutboundDirection.South:
                        arrow.GetComponent<Animator>().SetTrigger("Down");
                        adjustedOffset += new Vector2(0, (GetBounds().extents.y+rt.sizeDelta.y / Globals.Globals.DEFAULT_PPU));
                        padding.y = 0.05f;
                        break;
                }

                if (rt != null)
                {
                    while (this.gameObject.activeSelf && arrow != null)
                    {
                        // Each frame the zone point is converted to viewport space; once it is
                        // more than 5% outside the view the arrow is released and polling resumes.
                        var screenPos = (Vector2) Camera.main.WorldToViewportPoint((Vector2) GetBounds().center + adjustedOffset);
                        
                        if (screenPos.x > 1.05f || screenPos.x < -0.05f || screenPos.y > 1.05f || screenPos.y < -0.05f)
                        {
                            InvokeRepeating("CheckArrowInsideScreen", 0, arrowTimeout * 0.5f);
                            arrow.DestroyPooled();
                            yield break;
                        }

                        // Maps the 0 to 1 viewport range into the camera rect: with rect.y 0.1, 0
                        // becomes 0.1 and 0.5 stays 0.5.
                        screenPos.y = Mathf.Lerp(Camera.main.rect.y, 1 - Camera.main.rect.y, screenPos.y);
                        screenPos = new Vector3(Mathf.Clamp(screenPos.x, padding.x, 1 - padding.z),
                            Mathf.Clamp(screenPos.y, padding.y, 1 - padding.w));
                        rt.anchorMin = screenPos;
                        rt.anchorMax = screenPos;
                        rt.anchoredPosition = Vector3.zero;
                        yield return null;
                    }

                    // Reached when the object is deactivated or HideArrow cleared the field.
                    if (arrow != null)
                    {
                        arrow.DestroyPooled();
                        arrow = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called by InvokeRepeating; once the zone is within the camera view expanded by 2 units it
    /// stops polling and starts ArrowRoutine_, which restarts polling when it gives up.
    /// </summary>
    private void CheckArrowInsideScreen()
    {
        Bounds bounds = GraphicsHelper.OrthographicBounds(Camera.main);
        bounds.Expand(2);
        if (bounds.Contains(this.transform.position))
        {
            this.CancelInvoke("CheckArrowInsideScreen");
            StartCoroutine(ArrowRoutine_());
        }
    }

    /// <summary>
    /// Clearing the field also ends the ArrowRoutine_ tracking loop on its next frame, without
    /// restarting the polling.
    /// </summary>
    public void HideArrow()
    {
        if (this.arrow != null)
        {
            this.arrow.DestroyPooled();
        }

        this.arrow = null;
    }


    /// <summary>
    /// Editor gizmo drawing the collider bounds in magenta.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireCube(GetComponent<Collider2D>().bounds.center, GetComponent<Collider2D>().bounds.size);
    }

}
