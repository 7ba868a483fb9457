/*
 * Drives one vehicle in a scrolling chase scene and moves it by applying forces to its
 * Rigidbody2D. Awake caches components, finds the CarSceneRenderer, mirrors the car when the road
 * rolls left and builds its CharacterHealth with a hit-effect callback; Start then gives a human
 * player its movement and fire control interfaces. Each FixedUpdate chooses currentAxis from the
 * controller mode (player stick, AI dodging, pursuit and shooting, civilian drift or scripted),
 * then applies penalty timers, movement-area limits, the speed curves and a pull toward the area's
 * center. Bullets, explosions, obstacles, other cars and static colliders lower health, and
 * reaching zero calls Kill, which runs the wreck coroutine and, for the human player, a
 * slow-motion scene reload. The timers, currentAxis, EverEnteredScene and restarting are shared
 * between these callbacks, and collisions may write another CarInput's timers and axis directly.
 */
using FMODUnity;
using System;
using System.Collections;
using UnityEngine;
using SessionManagement;

[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(ConstantForce2D))]
public class CarInput : MonoBehaviour
{
    /// <summary>
    /// Scales the pull toward the movement-area center in FixedUpdate; an offset of 2 units gives 2
    /// × fixedDeltaTime × movementSwiftness × 0.3, so 3 at 0.02 and 250.
    /// </summary>
    const float GRAVITY_TO_CENTER_FACTOR = 0.3f;
    /// <summary>
    /// Vertical gap to the movement-area edge below which steering toward that edge is scaled down;
    /// 0.2 units of free space becomes an axis of 0.2 / 0.5 = 0.4.
    /// </summary>
    const float EDGE_SMOOTHNESS_DISTANCE = 0.5f;
    /// <summary>
    /// Used as the angle limit in degrees for AI obstacle detection and also passed as an argument
    /// to BulletManager.Fire and Throw.
    /// </summary>
    const float ROTATIONANGLE_BRAKE = 10f;
    const float ROTATIONANGLE_ACCEL = 5f;
    const float BACKGROUND_ROLLING_SYNC_FACTOR = 0.5f;
    /// <summary>
    /// Linear drag restored at the start of every limit check in FixedUpdate; leaving the movement
    /// area horizontally adds extra drag on top.
    /// </summary>
    const float DEFAULT_DRAG = 2f;

    /// <summary>
    /// Seconds of forced full braking after hitting a damaging obstacle or being rammed, and the
    /// last CharacterHealth argument given to a human player.
    /// </summary>
    const float HIT_PENALTY_TIME = 0.2f;
    /// <summary>
    /// Backward push on a damaging obstacle hit, multiplied by the same factor as the brake time.
    /// </summary>
    const float HIT_PENALTY_FORCE = 200.0f;
    /// <summary>
    /// Seconds of accumulated contact with a static collider before one damage tick; bikes
    /// accumulate 1.75 times faster, so about 0.43 s.
    /// </summary>
    const float HIT_EGDE_FRICTION_TIME = 0.75f;
    /// <summary>
    /// Passed to Health.TempInvulnerabilityWindow once, the first step an AI car is inside the
    /// screen.
    /// </summary>
    const float ENEMY_INSERTION_INVULNERABILITY_WINDOW = 1f;
    /// <summary>
    /// Seconds between sprite-renderer toggles while blinking.
    /// </summary>
    const float BLINK_INTERVAL = 0.25f;

    /// <summary>
    /// Seconds a civilian may accumulate in contact with non-static colliders before it is killed.
    /// </summary>
    const float MAX_CIVILIAN_DRAG_TIME = 1f;

    /// <summary>
    /// Multiplier for an AIPursuer's obstacle penalty; at zero the factor &gt; 0 test fails, so no
    /// brake timer and no push are applied, only damage.
    /// </summary>
    const float AI_OBSTACLE_HIT_PENALTY_RATIO = 0f;
    /// <summary>
    /// Plain AIPursuers push while timer_AIPush is below this and reset it after twice this (4 s);
    /// armed pursuers use 0.8 s and this plus 1 (3 s).
    /// </summary>
    const float AI_MAX_PUSH_TIME = 2f;
    public const int ANIMATOR_LAYER_MOVEMENT = 0;
    
    /// <summary>
    /// FixedUpdate switches on this: AIPursuer and AIPursuer_Armed share one branch, Static and
    /// Civilian share another, and Kill switches any mode to Static.
    /// </summary>
    public enum ControllerMode
    {
        HumanPlayer, AIPursuer, Static, Scripted, Civilian, AIPursuer_Armed
    }

    /// <summary>
    /// Chooses how GetMovementArea turns allowedMovementArea into a world rectangle.
    /// </summary>
    public enum MovementAllowMode
    {
        RelativeToStartingPos, RelativeToRoad
    }
    
    /// <summary>
    /// Bike changes the off-screen enemy limit, the no-overlap dodge rule, collision response and
    /// edge friction speed.
    /// </summary>
    public enum VehicleType
    {
        Car, Bike
    }

    /// <summary>
    /// Assigned only in Start and only for HumanPlayer; FixedUpdate, the gravity step and the
    /// animator read its axes, so it must be set before they run for a human car.
    /// </summary>
    public CharacterInput.ControlInterfaceNames ControlInterface_movement { get; set; }
    public CharacterInput.ControlInterfaceNames ControlInterface_fire { get; set; }

    /// <summary>
    /// Flips to true once, the first step the car is inside the screen; bullet and explosion hits
    /// do nothing until then.
    /// </summary>
    public bool EverEnteredScene { get; private set; }

    /// <summary>
    /// Read already in Awake, so the value set before Awake decides health timing, the player
    /// scroll speed and audio-listener parenting.
    /// </summary>
    public ControllerMode currentMode = ControllerMode.AIPursuer;

    /// <summary>
    /// Compared with the renderer's scroll speed in CalculateRelativeSpeed; a HumanPlayer tagged as
    /// player copies it into rollingSpeed in Awake, making its own relative speed zero.
    /// HandleDestruction_ decays it.
    /// </summary>
    public int engineSpeed = 1;
    /// <summary>
    /// Overall multiplier for the steering force and the center pull in FixedUpdate.
    /// </summary>
    public float movementSwiftness = 250f;
    /// <summary>
    /// Multiplies the vertical axis in the final force step.
    /// </summary>
    public float swiftness_steering = 1f;
    /// <summary>
    /// Multiplies a forward axis together with 1 + the acceleration-curve value.
    /// </summary>
    public float swiftness_acceleration = 1f;
    /// <summary>
    /// Multiplies a backward axis together with 1 + the braking-curve value.
    /// </summary>
    public float swiftness_braking = 1f;
    public float accelerationRatio = 10f;
    public float brakingRatio = 10f;
    
    /// <summary>
    /// Per-step steering intent: x along the car's facing (positive is forward), y world vertical.
    /// Written by the mode logic, penalties and collisions (other cars too), clamped to [-1, 1]
    /// before the force step and read by the animator.
    /// </summary>
    public Vector2 currentAxis;

    /// <summary>
    /// Evaluated at 0.5 plus the car's normalized horizontal offset whenever currentAxis.x is
    /// negative.
    /// </summary>
    public AnimationCurve brakingForce;
    /// <summary>
    /// Evaluated at 0.5 minus the car's normalized horizontal offset whenever currentAxis.x is
    /// positive.
    /// </summary>
    public AnimationCurve accelerationForce;

    public CarSceneRenderer sceneRenderer;
    public VehicleType vehicleClass = VehicleType.Car;
    /// <summary>
    /// Set in Awake to the player-tagged CarInput for non-human modes; the AI branch and
    /// alignWithPlayerForce dereference it.
    /// </summary>
    public CarInput targetCar;

    /// <summary>
    /// When positive, adds a vertical force toward targetCar's center each step, proportional to
    /// the height difference; Kill sets it to zero.
    /// </summary>
    public float alignWithPlayerForce;
  
    /// <summary>
    /// AI pursuers turn this off while off screen and on again once inside, so the center pull does
    /// not fight their entry.
    /// </summary>
    public bool GravityToCenter = true;

    /// <summary>
    /// When a sidekick control suffix exists, true moves firing to the sidekick's controller in
    /// Start.
    /// </summary>
    public bool secondPlayerControlsFire = true;

    /// <summary>
    /// When true, collisions skip braking, pushes and damage; events and obstacle Hit still run.
    /// </summary>
    public bool ignoreCollisionPenalties = false;

    /// <summary>
    /// Divisor for collision damage: with 3, an obstacle hit deals 1/3/2.99 ≈ 0.111 and an
    /// edge-friction tick 1/3 + 0.01 ≈ 0.343.
    /// </summary>
    public int hitPoints = 3;
    /// <summary>
    /// Damage passed to Health.Hit for each bullet.
    /// </summary>
    public float bulletDamage = 0.55f;

    public CharacterHealth Health { get; private set; }
    
    /// <summary>
    /// Horizontal distance between the aim point and the target within which an AI pursuer starts
    /// pushing or shooting.
    /// </summary>
    public float fireTolerance = 0.5f;

    /// <summary>
    /// Captured once in Awake; in play mode the RelativeToStartingPos area is anchored here rather
    /// than following the car.
    /// </summary>
    private Vector3 startingPos;

    public MovementAllowMode allowedMovementMode = MovementAllowMode.RelativeToStartingPos;
    /// <summary>
    /// For RelativeToStartingPos, position is an offset from the anchor and size is in world units;
    /// for RelativeToRoad, size is a fraction of the street scale.
    /// </summary>
    public Rect allowedMovementArea;

    private Rigidbody2D rigidBody;
    private ConstantForce2D constantForce;
    private Collider2D collider;
    /// <summary>
    /// The shooter's own collider passed to BulletManager, the aim point armed AI use on the
    /// target, and the area that decides the bullet-hit effect offset.
    /// </summary>
    public Collider2D solidArea;

    private Animator animator;

    public SpriteFX.FXType damageEffect;
    public SpriteFX.FXType destructionEffect;
    public Vector2 damageEffectPosition;

    public VehicularSounds vehicularSounds;
    /// <summary>
    /// Created lazily on the first static-collider hit and reused; stopped on collision exit and by
    /// Kill.
    /// </summary>
    private StudioEventEmitter scrapeEmitter;

    public string sound_damageSmall;
    public string sound_damageBig;

    /// <summary>
    /// Latch that lets an armed AI fire only once per ShootLoop animation cycle.
    /// </summary>
    bool shootTrigger;
    [HideInInspector]
    public bool blink = false;

    /// <summary>
    /// Every bound helper and GetCenterPosition read this collider's bounds; without it they fall
    /// back to the transform position.
    /// </summary>
    public Collider2D boundaries;

    /// <summary>
    /// Each spawner's OnSpawn is hooked in Awake to seat its passenger on this car.
    /// </summary>
    public CharacterSpawner[] passengerSpawners;

    /// <summary>
    /// When set, it takes precedence over throwableData for aim offset, warnings and firing.
    /// </summary>
    public WeaponData weaponData;
    public ThrowableData throwableData;

    /// <summary>
    /// Added to fire point 2's x to choose where an armed AI lines up with its target.
    /// </summary>
    public float fireOffset = 0;
    public FiringDirection firingDirection = FiringDirection.UpDown;
    public CarInputCrosshairModule ShootingModule { get; private set; }

    public enum FiringDirection
    {
        UpDown, Back
    }

    public ParticleSystem sparkleEmitter_top;
    public ParticleSystem sparkleEmitter_bottom;
    public ParticleSystem damageEmitter;

    /// <summary>
    /// Cached module wrappers; setting enabled through them switches emission on the underlying
    /// particle system.
    /// </summary>
    private ParticleSystem.EmissionModule sparkleEmitter_top_emissionModule;
    private ParticleSystem.EmissionModule sparkleEmitter_bottom_emissionModule;
    private ParticleSystem.EmissionModule damageEmitter_emissionModule;
    private ParticleSystem.MainModule damageEmitter_mainModule;

    /// <summary>
    /// Restored by FixedUpdate once the human car is no longer driving backward past the street
    /// edge.
    /// </summary>
    private float originalMass;
    
    /// <summary>
    /// The damage smoke color is this at full health, blending to damageColorEnd as health falls.
    /// </summary>
    public Color damageColorStart;
    public Color damageColorEnd;

    /// <summary>
    /// While positive, FixedUpdate forces currentAxis.x to -1 and counts down; Kill sets it to
    /// float.MaxValue so the wreck brakes for good.
    /// </summary>
    private float timer_brakePenality;
    /// <summary>
    /// While positive, the whole mode switch is skipped, so currentAxis keeps whatever a collision
    /// wrote into it.
    /// </summary>
    private float timer_steeringPenality;

    /// <summary>
    /// Counts up while blinking and is reset to 0.01 rather than 0, so once blink is cleared Update
    /// still sees a positive value and restores the sprites.
    /// </summary>
    private float timer_blink;
    private float timer_civilianDrag;

    /// <summary>
    /// Time of the last hit effect, used to spawn at most one every 0.5 s.
    /// </summary>
    private float timestamp_last_FX_spawn;

    /// <summary>
    /// Counts fixed steps spent lined up with the target; drives the push and shooting phases of AI
    /// pursuers.
    /// </summary>
    private float timer_AIPush;

    /// <summary>
    /// Contact time with static colliders, scaled by the bike multiplier; reset on each damage tick
    /// and on exit.
    /// </summary>
    private float timer_egdeFrictionTimer;

    public System.Action<float /*hp remaining*/, Vector2 /*hit position*/> OnBulletHit;
    public System.Action<float /*hp remaining*/, Vector2 /*explosion position*/> OnExplosionHit;
    public System.Action<CarInput /*other vehicle that just collided with this one*/, Vector2 /*point of collision*/> OnVehicleCollision;
    /// <summary>
    /// Invoked with the obstacle on every obstacle contact, before the obstacle's own Hit.
    /// </summary>
    public System.Action<StreetObstacle> OnObstacleCollision;

    /// <summary>
    /// True while Restart runs; it keeps Kill from stopping coroutines and HandleDestruction_ from
    /// deactivating the object, so the reload goes ahead.
    /// </summary>
    private bool restarting;

    public Vector2 PositionRelativeToRoad
    {
        get
        {
            // The x term maps world x to (x − W/2) / W + 1 with W the street's x scale, so x = 0
            // gives 0.5 and x = W/2 gives 1.
            return new Vector2((transform.position.x - sceneRenderer.street.localScale.x * 0.5f) / sceneRenderer.street.localScale.x + 1f,
                (sceneRenderer.street.position.y + sceneRenderer.street.localScale.y * 0.5f - transform.position.y) / transform.localScale.y * 0.5f);
        }
    }

    #region Unity Methods

    private void Awake()
    {
        animator = GetComponent<Animator>();
        
        // Taken first, before any scale flip, so the RelativeToStartingPos area is anchored at the
        // spawn center.
        startingPos = GetCenterPosition();

        rigidBody = GetComponent<Rigidbody2D>();
        collider = GetComponent<Collider2D>();
        constantForce = GetComponent<ConstantForce2D>();

        // originalMass is saved before FixedUpdate can raise the mass to 1000 for the human
        // wrong-way case.
        rigidBody.drag = DEFAULT_DRAG;
        originalMass = rigidBody.mass;
        
        // Overwrites any value set before Awake; most later code assumes a renderer was found.
        sceneRenderer = FindObjectOfType<CarSceneRenderer>();
        
        if (sceneRenderer != null)
        {
            // A negative x scale both mirrors the sprites and serves everywhere as the facing
            // sign: Mathf.Sign(localScale.x) turns forward axis values into world x.
            if (sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left)
            {
                transform.localScale = new Vector3(-transform.localScale.x, transform.localScale.y, transform.localScale.z);
            }

            if (animator.runtimeAnimatorController != null)
            {
                animator.SetFloat("Scale", transform.localScale.x); //The bikes donaan't have the scale property in animator
            }

            // Only the player-tagged human car sets the road scroll to its own engineSpeed.
            if (currentMode == ControllerMode.HumanPlayer && CompareTag(Globals.TagDictionary.PLAYER))
            {
                sceneRenderer.rollingSpeed = engineSpeed;
            }
        }

        // Every non-human car targets the player, whatever its mode.
        if (currentMode != ControllerMode.HumanPlayer &&
            GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) != null) {
            targetCar = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
        }

        foreach (CharacterSpawner cs in passengerSpawners)
        {
            // Each passenger becomes kinematic, ignores collisions with this car's collider, is
            // drawn 0.01 above the car's height offset and is mirrored to match the car.
            cs.OnSpawn +=
                (GameCharacter character) =>
                {
                    character.GetComponent<Rigidbody2D>().isKinematic = true;
                    character.GetComponent<Rigidbody2D>().interpolation = RigidbodyInterpolation2D.None;
                    Physics2D.IgnoreCollision(character.GetComponent<CircleCollider2D>(), GetComponent<Collider2D>());
                    Physics2D.IgnoreCollision(character.CharacterInput.movementBumper, GetComponent<Collider2D>());
                    character.GetComponent<MapObjectBehaviour>().heightOffset = GetComponent<MapObjectBehaviour>().heightOffset + 0.01f;
                    character.transform.localScale = new Vector3(transform.localScale.x, 1, 1);
                };
        }
        if (sparkleEmitter_top != null)
        {
            sparkleEmitter_top_emissionModule = sparkleEmitter_top.emission;
            // Sparks start off; OnCollisionStay2D turns them on and OnCollisionExit2D off.
            sparkleEmitter_top_emissionModule.enabled = false;
        }
        if (sparkleEmitter_bottom != null) {
            sparkleEmitter_bottom_emissionModule = sparkleEmitter_bottom.emission;
            sparkleEmitter_bottom_emissionModule.enabled = false;
        }
        if (damageEmitter != null)
        {
            damageEmitter_emissionModule = damageEmitter.emission;
            damageEmitter_mainModule = damageEmitter.main;

            damageEmitter_emissionModule.enabled = false;
            damageEmitter.transform.localRotation = Quaternion.Euler(0, -90, 0);
        }
        
        // The last argument is HIT_PENALTY_TIME for a human player and 0 for every other mode, as
        // the inline note says.
        Health = new CharacterHealth(this, CharacterHealth.HealthMode.Percentage, 1, 1,
            (currentMode == ControllerMode.HumanPlayer ? (HIT_PENALTY_TIME) :
                0f /* the timer will be handled by the current behaviour in a non-standard way */));
        // Shakes the camera for a human player, then spawns a hit effect if health was above zero
        // and 0.5 s have passed since the last one: a damage effect while health remains, the
        // destruction effect with the big sound when it reaches zero.
        Health.OnHit += (float fromHealth, float remainingHealth) =>
        {
            if (currentMode == ControllerMode.HumanPlayer) {
                sceneRenderer.ShakeCamera(0.1f, 2f);
            }

            if ((fromHealth > 0) && (Health != null) && ((Time.timeSinceLevelLoad - timestamp_last_FX_spawn) >= 0.5f)) {
                timestamp_last_FX_spawn = Time.timeSinceLevelLoad;
                PooledObject fx = null;

                if (remainingHealth > 0) {
                    // The effect offset's x is mirrored by the scale sign, z − 0.1 places it in
                    // front of the car, and parenting keeps it attached while the car moves.
                    fx = SpriteFX.SpawnEffectWithSound(damageEffect, gameObject,
                        new Vector3(transform.position.x + damageEffectPosition.x * transform.localScale.x, transform.position.y + damageEffectPosition.y, transform.position.z - 0.1f), 0.5f, sound_damageSmall);
                }
                else {
                    fx = SpriteFX.SpawnEffectWithSound(destructionEffect, gameObject,
                        new Vector3(transform.position.x + damageEffectPosition.x * transform.localScale.x, transform.position.y + damageEffectPosition.y, transform.position.z - 0.1f), 0.0f, sound_damageBig);
                }

                if (fx != null) {
                    fx.transform.SetParent(transform);
                }
            }
        };

        if ((currentMode == ControllerMode.HumanPlayer) && (gameObject.tag == Globals.TagDictionary.PLAYER)) {
            // Moves the FMOD StudioListener from the main camera onto the player car and zeroes
            // its local transform, so 3D sound is heard from the car's position.
            Camera.main.transform.GetComponentInChildren<StudioListener>().gameObject.transform.SetParent(transform);

            GetComponentInChildren<StudioListener>().transform.localPosition = Vector3.zero;
            GetComponentInChildren<StudioListener>().transform.localScale = Vector3.one;
        }

        // Looked up last in Awake, so Start can retag it for the sidekick.
        ShootingModule = GetComponentInChildren<CarInputCrosshairModule>();
    }

    private void Start()
    {
        if (vehicularSounds != null) {
            // Starts the engine sound that FixedUpdate later tunes through SetEngineRPM.
            vehicularSounds.PlayEngine();
        }

        //When prompting human player car to choose controls, first player has deault mapping no matter what, since he spawns quicker than the prompter.
        if (currentMode == ControllerMode.HumanPlayer) {
            // A non-empty suffix for this tag selects the controller; the keyboard suffix maps to
            // KeyboardMouse and any other suffix to Joypad. Fire shares the movement interface
            // unless the sidekick override below applies.
            if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(tag))) {
                ControlInterface_movement = new CharacterInput.ControlInterfaceNames(CharacterInput.ControlInterfaceNames.GetSuffixForTag(tag) == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD ? CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse : CharacterInput.ControlInterfaceNames.ControllerClass.Joypad, CharacterInput.ControlInterfaceNames.GetSuffixForTag(tag), tag);
                ControlInterface_fire = ControlInterface_movement;
            
                //Second character override
                if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)) && secondPlayerControlsFire) {
                    // With a sidekick suffix and secondPlayerControlsFire, firing moves to the
                    // sidekick's controller and the crosshair module is retagged and reinitialized
                    // so it follows that controller.
                    string suffix = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);
                    ControlInterface_fire = new CharacterInput.ControlInterfaceNames(suffix == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD ? CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse : CharacterInput.ControlInterfaceNames.ControllerClass.Joypad, suffix, Globals.TagDictionary.PLAYER_SIDEKICK);

                    if (ShootingModule != null) {
                        ShootingModule.tag = Globals.TagDictionary.PLAYER_SIDEKICK;
                        ShootingModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().ReInitialize();
                    }
                }
            }
            //Ahh, shit. The player2 overslept...
            else if (!CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) {
                //Fly solo
                ControlInterface_movement = new CharacterInput.ControlInterfaceNames(CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse, CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD, tag);

                // A non-sidekick car with no suffix of its own gets keyboard movement, with the
                // same sidekick fire override as above.
                ControlInterface_fire = ControlInterface_movement;

                if (!string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)) && secondPlayerControlsFire) {
                    string suffix = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);
                    ControlInterface_fire = new CharacterInput.ControlInterfaceNames(suffix == CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD ? CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse : CharacterInput.ControlInterfaceNames.ControllerClass.Joypad, suffix, Globals.TagDictionary.PLAYER_SIDEKICK);

                    if (ShootingModule != null) {
                        ShootingModule.tag = Globals.TagDictionary.PLAYER_SIDEKICK;
                        ShootingModule.aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().ReInitialize();
                    }
                }
            }
            else
            {
                //The player takes control of the only remaining controller
                string c = CharacterInput.ControlInterfaceNames.IsSuffixReserved(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1) ?
                    CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2 : CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1;
                // A sidekick-tagged car with no suffix of its own takes joypad 1, or joypad 2 when
                // joypad 1 is reserved.
                ControlInterface_movement = new CharacterInput.ControlInterfaceNames(CharacterInput.ControlInterfaceNames.ControllerClass.Joypad, c, tag);
                ControlInterface_fire = ControlInterface_movement;
            }
        }
    }

    private void Update()
    {
        UpdateAnimatorParameters();

        if (damageEmitter != null)
        {
            // Smoke is emitted only below full health; at 0.5 health the color sits halfway
            // between damageColorEnd and damageColorStart.
            damageEmitter_emissionModule.enabled = (Health.Percentage < 1f);
            damageEmitter_mainModule.startColor = Color.Lerp(damageColorEnd, damageColorStart, Health.Percentage);
        }

        if (blink)
        {
            timer_blink += Time.deltaTime;
            if (timer_blink >= BLINK_INTERVAL)
            {
                timer_blink = 0.01f;
                SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>();
                foreach (SpriteRenderer r in sprites)
                {
                    r.enabled = !r.enabled;
                }
            }
        }
        else if (timer_blink > 0)
        {
            timer_blink = 0;
            SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>();
            
            foreach (SpriteRenderer r in sprites)
            {
                r.enabled = true;
            }
        }
    }

    private void FixedUpdate()
    {
        // Relative speed in pixels per unit converted to world units; with engineSpeed 1 and
        // rollingSpeed 1 plus delta 0 it is 0, so a civilian keeps pace with the road.
        float moveDelta = (float) CalculateRelativeSpeed() / Globals.Globals.DEFAULT_PPU;
        Rect movementArea = GetMovementArea();

        if (timer_steeringPenality <= 0)
        {
            switch (currentMode)
            {
                case ControllerMode.HumanPlayer:
                    {
                        // The horizontal stick is multiplied by the facing sign so that pushing
                        // toward the car's front gives a positive forward axis in both rolling
                        // directions.
                        currentAxis = new Vector2(
                            ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_X) * Mathf.Sign(transform.localScale.x),
                            ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_Y) * GameSettings.SENSITIVITY_STEERING_CHASESCENES);

                        if (!EverEnteredScene && InsideScreen()) {
                            EverEnteredScene = true;
                        }

                        break;
                    }
                case ControllerMode.AIPursuer:
                case ControllerMode.AIPursuer_Armed:
                    {
                        // The axis is rebuilt every step; split records that an obstacle or car
                        // dodge was chosen this step.
                        currentAxis = Vector2.zero;
                        bool split = false;

                        //Obstacles
                        StreetObstacle[] obstacles = sceneRenderer.carsLayer.GetComponentsInChildren<StreetObstacle>();
                        foreach (StreetObstacle obstacle in obstacles)
                        {
                            if (obstacle.damagesCars)
                            {
                                // A damaging obstacle counts when it lies within half a street
                                // width of the front bound and within 10 degrees of the forward
                                // direction, measured from the car's center.
                                float horizontalDelta = Mathf.Abs(obstacle.transform.position.x - GetFrontBound());
                                float prefferedAngle = Vector2.Angle(sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ? Vector2.left : Vector2.right,
                                    ((Vector2)obstacle.transform.position - GetCenterPosition()));

                                if ((horizontalDelta <= (sceneRenderer.street.localScale.x * 0.5f)) && (prefferedAngle < ROTATIONANGLE_BRAKE))
                                {
                                    //Dodge it
                                    float verticalDelta = (obstacle.transform.position.y - GetCenterPosition().y);
                                    SpriteRenderer sprOb = obstacle.GetComponent<SpriteRenderer>();
                                    // Obstacle above: go under it if the gap between its sprite
                                    // bottom and the area bottom is at least 1.02 times this car's
                                    // height, otherwise go over. The mirror rule applies below. A
                                    // later obstacle overwrites an earlier decision.
                                    if (verticalDelta > 0)
                                    {
                                        if ((sprOb != null) && ((sprOb.bounds.min.y - movementArea.yMin) >= (boundaries.bounds.size.y * 1.02f)))
                                        {
                                            currentAxis.y = -1;
                                        }
                                        else
                                        {
                                            currentAxis.y = 1;
                                        }
                                    }
                                    else
                                    {
                                        if ((sprOb != null) && ((movementArea.yMax - sprOb.bounds.max.y) >= (boundaries.bounds.size.y * 1.02f)))
                                        {
                                            currentAxis.y = 1;
                                        }
                                        else
                                        {
                                            currentAxis.y = -1;
                                        }
                                    }

                                    split = true;
                                }
                            }
                        }

                        if (!split)
                        {
                            // Other enemy cars ahead in the rolling direction and within half a
                            // street width of the front bound are tested only when no obstacle
                            // dodge was chosen.
                            GameObject[] targets = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY);
                            foreach (GameObject face in targets)
                            {
                                float horizontalDelta = Mathf.Abs(face.transform.position.x - GetFrontBound());
                                CarInput c = face.GetComponent<CarInput>();

                                if ((
                                       (
                                        (sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) &&
                                        (transform.position.x > face.transform.position.x)
                                        )
                                     ||
                                        (
                                         (sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) &&
                                         (transform.position.x < face.transform.position.x)
                                        )
                                    ) &&
                                    (horizontalDelta <= (sceneRenderer.street.localScale.x * 0.5f)) &&
                                    (c != null))
                                {
                                    float lockBonus = 0;

                                    // lockBonus −1 when the target's top edge falls inside this
                                    // car's vertical span, +1 when its bottom edge does or when
                                    // one span contains the other. With no overlap, a car stops
                                    // its throttle and picks by street half, and a bike does not
                                    // dodge.
                                    if (
                                        (GetTopBound() > c.GetTopBound()) &&
                                        (GetBottomBound() < c.GetTopBound())
                                       )
                                    {
                                        lockBonus = -1f;
                                    }
                                    else if ((GetTopBound() > c.GetBottomBound()) &&
                                             (GetBottomBound() < c.GetBottomBound())
                                            )
                                    {
                                        lockBonus = 1f;
                                    }
                                    else if (((GetTopBound() > c.GetTopBound()) && (GetBottomBound() < c.GetBottomBound())) ||
                                             ((GetTopBound() < c.GetTopBound()) && (GetBottomBound() > c.GetBottomBound()))
                                        )
                                    {
                                        //Overlapping targets
                                        lockBonus = 1f;
                                    }
                                    else if (vehicleClass == VehicleType.Car)
                                    {
                                        currentAxis.x = 0;

                                        if (GetCenterPosition().y > sceneRenderer.street.position.y)
                                        {
                                            lockBonus = 1f;
                                        }
                                        else
                                        {
                                            lockBonus = -1f;
                                        }
                                    }

                                    // +1 passes under the target when the room below its bounds is
                                    // at least 1.02 times this car's height, otherwise over; −1
                                    // passes over when there is room above, otherwise under.
                                    if (lockBonus != 0)
                                    {
                                        if (lockBonus > 0)
                                        {
                                            if ((face.GetComponent<CarInput>().boundaries.bounds.min.y - movementArea.yMin) >= (boundaries.bounds.size.y * 1.02f))
                                            {
                                                currentAxis.y = -1;
                                            }
                                            else
                                            {
                                                currentAxis.y = 1;
                                            }
                                        }
                                        else
                                        {
                                            if ((movementArea.yMax - face.GetComponent<CarInput>().boundaries.bounds.max.y) >= (boundaries.bounds.size.y * 1.02f))
                                            {
                                                currentAxis.y = 1;
                                            }
                                            else
                                            {
                                                currentAxis.y = -1;
                                            }
                                        }

                                        split = true;
                                    }
                                }
                            }
                        }
                        //Came from behind, screen overflow protection(strict mode)
                        if (!InsideScreen())
                        {
                            // Off-screen entry control: a car that has never entered waits while
                            // the scene already holds the enemy limit, and otherwise drives
                            // forward at full axis.
                            int enemyLimit = sceneRenderer.maxEnemyInScene;

                            //Bikers have one top slot for non-playable characters
                            if (vehicleClass == VehicleType.Bike) {
                                enemyLimit++;
                            }


                            // While waiting, moveDelta is zeroed so the constant force vanishes,
                            // and the car reverses until its front bound is 1.5 street widths out;
                            // e.g. rolling left it backs off while its front x is below 1.5 W.
                            if (!EverEnteredScene && sceneRenderer.EnemiesInScene >= enemyLimit) {

                                moveDelta = 0;
                                if (((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) && (GetFrontBound() < sceneRenderer.street.localScale.x * 1.5f)) ||
                                    ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) && (GetFrontBound() > -sceneRenderer.street.localScale.x * 1.5f))) {
                                    currentAxis.x = -1;
                                }
                                else {
                                    currentAxis.x = 0;
                                }
                            }
                            else { 
                                currentAxis.x = 1;
                            }


                            // Off screen only the constant force carries the car at the
                            // road-relative speed, and the center pull is turned off.
                            constantForce.force = new Vector2((moveDelta) * Mathf.Sign(transform.localScale.x), 0);

                            GravityToCenter = false;
                        }
                        else
                        {
                            //Become vulnerable when actually entered the screen
                            if (!EverEnteredScene) {
                                // The first step on screen grants a short invulnerability and
                                // re-enables a disabled collider.
                                EverEnteredScene = true;
                                Health.TempInvulnerabilityWindow(ENEMY_INSERTION_INVULNERABILITY_WINDOW);
                            }

                            if ((collider != null) && (!collider.enabled)) {
                                collider.enabled = true;
                            }

                            //Attack mode
                            GravityToCenter = true;

                            float targetFacingOffset = 0;
                            // By default the car aligns its position with the center of the
                            // target's boundaries; an armed car with at least 3 fire or throw
                            // points aligns point 2 plus fireOffset with the target's solidArea
                            // center.
                            float targetOffset = targetCar.boundaries.bounds.center.x;

                            if (currentMode == ControllerMode.AIPursuer_Armed)
                            {
                                if (weaponData != null && weaponData.firePoints.Length >= 3)
                                {
                                    targetFacingOffset = weaponData.firePoints[2].firePoint.x + fireOffset;
                                    targetOffset = targetCar.solidArea.bounds.center.x;
                                }
                                else if (throwableData != null && throwableData.throwPoints.Length >= 3)
                                {
                                    targetFacingOffset = throwableData.throwPoints[2].throwPoint.x + fireOffset;
                                    targetOffset = targetCar.solidArea.bounds.center.x;
                                }
                            }

                            //normalize target pos, from past to future relative to our car
                            //if (positive) -> we need to move milagro farther from us, so we gravitate towards the other side. Even if we're lucky and target is exatly on our 'n' o'clock, we won't shoot...
                            //since we come from the same direction the target is advancing into. And in a field of crosshairs, we always bet against the targets.
                            if ((targetOffset - (transform.position.x + targetFacingOffset)) * Mathf.Sign(transform.localScale.x) > 0)
                            {
                                //Check overlap case, that is, we're still off-side, so conditions are not meant?
                                if (Mathf.Abs(targetCar.GetBackBound() - GetFrontBound()) <= 0.1f) //Strict
                                {
                                    // Touching the target's back within 0.1 it eases to half
                                    // throttle and steps half an axis vertically toward it, only
                                    // when the target's far side leaves more room than this car's
                                    // height.
                                    currentAxis.x = 0.5f;

                                    //close the gap
                                    if ((targetCar.transform.position.y < transform.position.y) && (GetBottomBound() <= targetCar.GetTopBound()) &&
                                        ((sceneRenderer.street.localScale.y * 0.5f - targetCar.GetTopBound()) > (boundaries.bounds.size.y)))
                                    {
                                        currentAxis.y = 0.5f;
                                    }
                                    else if ((targetCar.transform.position.y > transform.position.y) && (GetTopBound() >= targetCar.GetBottomBound()) &&
                                             ((targetCar.GetBottomBound() - sceneRenderer.street.localScale.y * -0.5f) > (boundaries.bounds.size.y)))
                                    {
                                        currentAxis.y = -0.5f;
                                    }
                                }
                                else
                                {
                                    // Any value above 1 is clamped to full throttle before the
                                    // force is applied.
                                    currentAxis.x = 2;
                                }
                            }
                            else if (
                                ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) && ((currentMode == ControllerMode.AIPursuer_Armed) || (targetCar.GetCenterPosition().x < (sceneRenderer.street.localScale.x * 0.4f)))) ||
                                ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) && ((currentMode == ControllerMode.AIPursuer_Armed) || (targetCar.GetCenterPosition().x > -(sceneRenderer.street.localScale.x * 0.4f))))
                                ) //After target is far enough, come back right behind
                            {
                                // The aim point is past the target: an armed car brakes fully; a
                                // plain pursuer brakes at a quarter while the target's center is
                                // under 0.4 street widths on the rolling-in side, and otherwise
                                // keeps its axis.
                                currentAxis.x = currentMode == ControllerMode.AIPursuer_Armed ? -1f : -0.25f;
                            }


                            if (currentMode == ControllerMode.AIPursuer_Armed || !split)
                            {
                                if (Mathf.Abs(targetOffset - targetFacingOffset - transform.position.x) < fireTolerance)
                                {
                                    // Push phase lasts 2 s for plain pursuers and 0.8 s for armed
                                    // ones; plain ones steer half an axis toward the target
                                    // vertically.
                                    if (timer_AIPush < (currentMode == ControllerMode.AIPursuer ? AI_MAX_PUSH_TIME : 0.8f))
                                    {
                                        if (currentMode != ControllerMode.AIPursuer_Armed)
                                        {
                                            //Some contact, push it away way in vertical axis
                                            if (targetCar.transform.position.y > transform.position.y)
                                            {
                                                currentAxis.y = 0.5f;
                                            }
                                            else
                                            {
                                                currentAxis.y = -0.5f;
                                            }
                                        }

                                        else
                                        {
                                            //Dat ass waiting for this moment ever since(?)
                                            //We start our cutscene
                                            if (timer_AIPush == 0f /*start shooting*/)
                                            {
                                                animator.ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.AbortShooting);
                                                animator.ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
                                                animator.ResetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);

                                                float angle = 0;

                                                if (firingDirection == FiringDirection.UpDown)
                                                {
                                                    if (targetCar.transform.position.y > transform.position.y)
                                                    {
                                                        angle = (Mathf.PI * 0.5f);
                                                    }
                                                    else
                                                    {
                                                        angle = (Mathf.PI * 1.5f);
                                                    }
                                                }

                                                if (angle < 0)
                                                {
                                                    angle = Mathf.PI * 2 + angle;
                                                }

                                                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle, angle);
                                                animator.Play(
                                                    Globals.AnimatorHashes.CarAnimator.States.Shoot,
                                                    Globals.AnimatorHashes.CarAnimator.Layers.Driver);
                                                shootTrigger = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // After the push phase the car holds its lane while an
                                        // armed car's shot is timed against the Driver layer
                                        // animation.
                                        currentAxis.y = 0;

                                        if (currentMode == ControllerMode.AIPursuer_Armed)
                                        {
                                            int hashState = animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash;
                                            // dt is the fractional part of the looped normalized
                                            // time, so 2.7 gives 0.7; the shot fires once dt
                                            // reaches hitPoint, 0.5 unless a throwable sets its
                                            // own delay.
                                            float dt = (animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime -
                                                (int) animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime);
                                            float hitPoint = 0.5f; //animation delay default

                                            if (weaponData == null && throwableData != null) {
                                                hitPoint = throwableData.throwPoints[0].animationDelay;
                                            }

                                            //Shooting animation hack
                                            if (hashState == Globals.AnimatorHashes.CarAnimator.States.Shoot)
                                            {
                                                animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);

                                                // While in the Shoot state the StartShooting trigger
                                                // is set and a spotted warning is shown once per
                                                // owner, placed at fire or throw point 2's x.
                                                if (SingletonMonoBehaviour<GameUI>.instance 
                                                    .root_GameWarnings.Balloons_Spotted.GetObjectByOwner(gameObject) == null)
                                                {
                                                    if (weaponData != null) {
                                                        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(
                                                            UI_GameWarnings.WarningType.SpottedByEnemy,
                                                            gameObject,
                                                            transform.position +
                                                            Vector3.right * weaponData.firePoints[2].firePoint.x);
                                                    }
                                                    else if (throwableData != null) {
                                                        SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(
                                                            UI_GameWarnings.WarningType.SpottedByEnemy,
                                                            gameObject,
                                                            transform.position +
                                                            Vector3.right * throwableData.throwPoints[2].throwPoint.x);
                                                    }
                                                }
                                            }
                                            else if (!shootTrigger && (hashState == Globals.AnimatorHashes.CarAnimator.States.ShootLoop) && (dt >= hitPoint))
                                            {
                                                shootTrigger = true;
                                                //Fire
                                                Vector2 fpos = transform.position;

                                                if (weaponData != null) {
                                                    // The fire point is chosen by angle sector: with 8
                                                    // points each sector is π/4, so an angle of π/2
                                                    // selects index 2 and 3π/2 selects index 6.
                                                    int imgIndex =
                                                        Mathf.FloorToInt(
                                                            animator.GetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle) /
                                                            ((Mathf.PI * 2) / weaponData.firePoints.Length));

                                                    fpos += weaponData.firePoints[imgIndex].firePoint;

                                                    // The bullet heads toward a point one unit from the
                                                    // muzzle, rotated to the shooting angle in degrees
                                                    // plus a random spread of ±5.
                                                    SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject, fpos,
                                                        fpos +
                                                        (Vector2)(Quaternion.Euler(0, 0,
                                                                      UnityEngine.Random.Range((animator
                                                                                        .GetFloat(Globals.AnimatorHashes.CarAnimator
                                                                                            .Parameters.ShootingAngle) * Mathf.Rad2Deg) -
                                                                                   5f,
                                                                          (animator
                                                                              .GetFloat(Globals.AnimatorHashes.CarAnimator
                                                                                  .Parameters.ShootingAngle) * Mathf.Rad2Deg) +
                                                                          5f)) * Vector3.right),
                                                        ROTATIONANGLE_BRAKE, BulletManager.BulletType.ChaseBullet,
                                                        solidArea);

                                                    AudioHelper.PlaySound(weaponData.sound_shoot, fpos);
                                                }
                                                else if (throwableData != null)
                                                {
                                                    int imgIndex =
                                                        Mathf.FloorToInt(
                                                            animator.GetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle) /
                                                            ((Mathf.PI * 2) / throwableData.throwPoints.Length));

                                                    fpos += throwableData.throwPoints[imgIndex].throwPoint;

                                                    // A grenade is thrown straight at the target car's
                                                    // position rather than along the shooting angle.
                                                    SingletonMonoBehaviour<BulletManager>.instance.Throw(gameObject, fpos, targetCar.transform.position, ROTATIONANGLE_BRAKE, BulletManager.ThrowableType.Grenade_Chase, solidArea);

                                                    AudioHelper.PlaySound(throwableData.audio_throw, fpos);
                                                }
                                            }
                                            else if (shootTrigger)
                                            {
                                                // The latch opens again when the state leaves
                                                // ShootLoop or the next cycle's fraction drops below
                                                // hitPoint, allowing one shot per loop.
                                                if ((hashState != Globals.AnimatorHashes.CarAnimator.States.ShootLoop) || (dt < hitPoint))
                                                {
                                                    shootTrigger = false;
                                                }
                                            }
                                        }
                                    }

                                    timer_AIPush += Time.fixedDeltaTime;
                                    // The counter resets after 4 s for plain pursuers and 3 s for
                                    // armed ones, where StopShooting ends the volley; the next
                                    // lined-up step starts it again.
                                    if (timer_AIPush > (currentMode == ControllerMode.AIPursuer ? AI_MAX_PUSH_TIME * 2 : AI_MAX_PUSH_TIME + 1f))
                                    {
                                        timer_AIPush = 0;

                                        if (currentMode == ControllerMode.AIPursuer_Armed)
                                        {
                                            animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
                                        }
                                    }

                                    if (currentMode == ControllerMode.AIPursuer_Armed)
                                    {
                                        // An armed car backs off a quarter axis vertically when
                                        // its edge comes within 0.5 of the target, to keep a
                                        // firing gap.
                                        if ((targetCar.transform.position.y > transform.position.y) &&
                                            ((targetCar.GetBottomBound() - GetTopBound()) <= .5f) )
                                        {
                                            currentAxis.y = -0.25f;
                                        }
                                        else if ((targetCar.transform.position.y < transform.position.y) &&
                                                 (GetBottomBound() - targetCar.GetTopBound()) <= .5f)
                                        {
                                            currentAxis.y = 0.25f;
                                        }
                                    }
                                }
                                else
                                {
                                    // Losing alignment makes an armed car abort the Shoot state or
                                    // stop the loop and restart its cycle from zero.
                                    if (currentMode == ControllerMode.AIPursuer_Armed)
                                    {
                                        int hashState = animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash;

                                        //Stop shooting cutscene
                                        if (hashState == Globals.AnimatorHashes.CarAnimator.States.Shoot)
                                        {
                                            animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.AbortShooting);
                                        }
                                        //Normal shooting state, initiate 'end' cutscene
                                        else if (hashState == Globals.AnimatorHashes.CarAnimator.States.ShootLoop)
                                        {
                                            animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
                                        }

                                        timer_AIPush = 0;
                                    }
                                }
                            }
                        }

                        break;
                    }
                case ControllerMode.Static:
                case ControllerMode.Civilian:
                    {
                        currentAxis = Vector2.zero;
                        // Static and civilian cars drift only by the relative road speed along
                        // their facing; e.g. engineSpeed 1 against a scroll of 2 gives −1/PPU, so
                        // they fall back.
                        constantForce.force = new Vector2((moveDelta) * Mathf.Sign(transform.localScale.x), 0);

                        //Out of bounds
                        if ( ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) &&
                              (GetBackBound() > sceneRenderer.street.localScale.x * 0.55f)) ||
                             ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) &&
                              (GetBackBound() < -sceneRenderer.street.localScale.x * 0.55f))
                            )
                        { 
                            //Kill myself(automated traffic is running out)
                            Kill(true, false, 1);
                        }

                        break;
                    }
                case ControllerMode.Scripted:
                    {
                        // The scripted mode only records entry; its axis comes from code outside
                        // this class.
                        if (!EverEnteredScene && InsideScreen()) {
                            EverEnteredScene = true;
                        }

                        break;
                    }
            }
        }

        //Align with player(machine gunner only, since AI is 
        if (alignWithPlayerForce > 0) {
            // Adds a vertical force toward the target's center: a height difference of 2 with
            // force 5 pushes by 10.
            rigidBody.AddForce(new Vector2(0f, (targetCar.GetCenterPosition().y - GetCenterPosition().y) * alignWithPlayerForce));
        }

        if (timer_brakePenality > 0)
        {
            // Forced braking applies even during a steering penalty and overrides any forward
            // intent.
            currentAxis.x = -1;
            timer_brakePenality -= Time.fixedDeltaTime;
        }
        if (timer_steeringPenality > 0) {
            timer_steeringPenality -= Time.fixedDeltaTime;
        }

        // Drag is reset every step so extra drag lasts only while a limit is being violated.
        rigidBody.drag = DEFAULT_DRAG;
        
        //Enforce limits
        bool minViolation = GetMinBound() < movementArea.xMin && ((currentAxis.x * transform.localScale.x < 0) || (constantForce.force.x < 0));
        bool maxViolation = GetMaxBound() > movementArea.xMax && ((currentAxis.x * transform.localScale.x > 0) || (constantForce.force.x > 0));
        bool topViolation = GetTopBound() > movementArea.yMax && (rigidBody.velocity.y > 0);
        bool bottomViolation = GetBottomBound() < movementArea.yMin && (rigidBody.velocity.y < 0);

        if (currentMode == ControllerMode.HumanPlayer)
        {
            //Wrong way
            float backBound = GetBackBound();

            // With allowPlayerBackOverflow the center, not the back bound, must cross the street's
            // back edge.
            if (sceneRenderer.allowPlayerBackOverflow) {
                backBound = GetCenterPosition().x;
            }

            if ((((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) &&
                 backBound < (sceneRenderer.street.localScale.x * -0.5f) && (rigidBody.velocity.x < 0)) ||
                ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) &&
                 backBound > (sceneRenderer.street.localScale.x * 0.5f) && (rigidBody.velocity.x > 0)))
                )
            {
                // Driving backward past the edge flips the horizontal velocity and caps it at 1
                // (−3 becomes 1), and the mass of 1000 makes collisions barely move the car while
                // it recovers.
                rigidBody.velocity = new Vector2(Mathf.Clamp(-rigidBody.velocity.x, -1f, 1f), rigidBody.velocity.y);

                rigidBody.mass = 1000f;
            }
            else
            {
                rigidBody.mass = originalMass;
            }
        }

        if (minViolation || maxViolation)
        {
            if (currentMode != ControllerMode.HumanPlayer)
            {
                if (EverEnteredScene) {
                    // A non-human car that has entered steers back toward the area along its
                    // facing; before entry it is left alone so it can come in from outside.
                    currentAxis.x = (minViolation ? 1 : -1) * Mathf.Sign(transform.localScale.x);
                }
            }
            else
            {
                currentAxis.x = 0;
            }
            constantForce.force = new Vector2(0, constantForce.force.y);

            //The farther, the sicker.
            rigidBody.drag = DEFAULT_DRAG + 8f *
                Mathf.Min(Mathf.Abs(GetMinBound() - movementArea.xMin), Mathf.Abs(GetMaxBound() - movementArea.xMax));
        }
        if (topViolation || bottomViolation)
        {
            currentAxis.y = 0;
            constantForce.force = new Vector2(constantForce.force.x, 0);

            // Off screen a vertical overshoot is also undone by zeroing vertical speed and
            // snapping the car so its outer bound touches the area edge.
            if (!InsideScreen())
            {
                rigidBody.velocity = new Vector2(rigidBody.velocity.x, 0);

                if (GetBottomBound() < movementArea.yMin)
                {
                    transform.position = new Vector3(transform.position.x, movementArea.yMin + ((boundaries != null) ? (GetCenterPosition().y - GetBottomBound()) : 0),
                        transform.position.z);
                }
                else
                {
                    transform.position = new Vector3(transform.position.x, movementArea.yMax - ((boundaries != null) ? (GetTopBound() - GetCenterPosition().y) : 0),
                        transform.position.z);
                }
            }
        }

        // The horizontal offset is normalized by half the area width: an offset of 2.5 with width
        // 10 gives 0.5, so the braking curve is read at 1.0 and the acceleration curve at 0.0.
        Vector2 relativeCenter = new Vector2(GetCenterPosition().x - allowedMovementArea.center.x, GetCenterPosition().y - allowedMovementArea.y);
        Vector2 normalizedCenter = new Vector2(relativeCenter.x * 2 / movementArea.width, relativeCenter.y * 2 / movementArea.height);

        float brakes = currentAxis.x >= 0 ? 0 : brakingForce.Evaluate(0.5f + normalizedCenter.x);
        float throttle = currentAxis.x <= 0 ? 0 : accelerationForce.Evaluate(0.5f - normalizedCenter.x);
        
        if (vehicularSounds != null && this.EverEnteredScene)
        {
            // RPM follows the car's position along the street: at x = W/2 facing right it gets 1,
            // at the center 0.
            vehicularSounds.SetEngineRPM((transform.position.x) * 2 / sceneRenderer.street.localScale.x * transform.localScale.x);
            vehicularSounds.PlayScreech(brakes, Mathf.Abs(rigidBody.velocity.y));
        }

        //Executing movement
        if (currentAxis != Vector2.zero)
        {
            // Clamping happens only when some axis is set, which turns an AI request of 2 into 1.
            currentAxis = new Vector2(Mathf.Clamp(currentAxis.x, -1f, 1f), Mathf.Clamp(currentAxis.y, -1f, 1f));


            //Check for wall hit
            if (timer_steeringPenality <= 0) //Steering penality exceptions apply
            {
                // Free space above the top bound and below the bottom bound; the two names do not
                // match the direction they measure.
                float minFreeHorizontalSpace = (movementArea.yMax - GetTopBound());
                float maxFreeHorizontalSpace = (GetBottomBound() - movementArea.yMin);

                if (minFreeHorizontalSpace < EDGE_SMOOTHNESS_DISTANCE)
                {
                    if (rigidBody.velocity.y > 0 && (currentAxis.y > 0))
                    {
                        // Moving upward near the top with 0.2 free, both the axis and the vertical
                        // velocity become 0.2 / 0.5 = 0.4, slowing the car into the edge.
                        currentAxis.y = minFreeHorizontalSpace / EDGE_SMOOTHNESS_DISTANCE;
                        rigidBody.velocity = new Vector2(rigidBody.velocity.x,
                            Mathf.Abs(minFreeHorizontalSpace / EDGE_SMOOTHNESS_DISTANCE));
                    }
                }
                
                if (maxFreeHorizontalSpace < EDGE_SMOOTHNESS_DISTANCE)
                {
                    if (rigidBody.velocity.y < 0 && (currentAxis.y < 0))
                    {
                        currentAxis.y = -maxFreeHorizontalSpace/EDGE_SMOOTHNESS_DISTANCE;
                        rigidBody.velocity = new Vector2(rigidBody.velocity.x,
                            -maxFreeHorizontalSpace / EDGE_SMOOTHNESS_DISTANCE);
                    }
                }
            }

            //Final axis
            currentAxis = new Vector2(currentAxis.x > 0 ? (currentAxis.x * swiftness_acceleration) * (1 + throttle) : (currentAxis.x * swiftness_braking) * (1 + brakes),
                currentAxis.y * swiftness_steering);

            Vector2 parasiteVector = Vector3.zero;
            Vector2 resultVector = currentAxis + parasiteVector;
            resultVector.x *= Mathf.Sign(transform.localScale.x);

            // The forward value is mirrored to world x by the facing sign; 1.5 × 0.02 × 250 gives
            // a force of 7.5.
            rigidBody.AddForce(resultVector * Time.fixedDeltaTime * movementSwiftness);
        }

        if (GravityToCenter)
        {
            //Gravitate
            Vector2 gravityVector = movementArea.center - GetCenterPosition();

            // The && terms bind before ||, so civilians always lose the horizontal pull, and a
            // human loses it only while steering horizontally without a brake penalty and while
            // its center is inside the camera bounds.
            if ((currentMode == CarInput.ControllerMode.HumanPlayer) && (ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_X) != 0f) && (timer_brakePenality <= 0)
                && GraphicsHelper.OrthographicBounds(Camera.main).Contains(GetCenterPosition()) || currentMode == ControllerMode.Civilian)
            {
                gravityVector.x = 0;
            }
            // A human holding the vertical stick is not pulled vertically.
            if ((currentMode == CarInput.ControllerMode.HumanPlayer) && (ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_Y) != 0f))
            {
                gravityVector.y = 0;
            }

            if ((currentMode == CarInput.ControllerMode.AIPursuer) || (currentMode == CarInput.ControllerMode.AIPursuer_Armed))
            {
                //Override to avoid unnecessary collision cases
                if (gravityVector.x * currentAxis.x < 0) { 
                    gravityVector.x = 0;
                }
            }

            GetComponent<Rigidbody2D>().AddForce(gravityVector * Time.fixedDeltaTime * movementSwiftness * GRAVITY_TO_CENTER_FACTOR);
        }
    }
    
    #endregion

    #region Gameplay Methods

    public Rect GetMovementArea()
    {
        // The rect starts with its corner at the origin, so if RelativeToRoad has no street its
        // center stays at half its size.
        Rect returnValue = new Rect(Vector2.zero, allowedMovementArea.size);

        switch (allowedMovementMode)
        {
            case MovementAllowMode.RelativeToStartingPos:
                {
                    // In the editor, outside play mode, the area follows the transform so the
                    // gizmo tracks the object; in play it stays at the spawn anchor.
                    if (!Application.isPlaying)
                    {
                        returnValue.center = transform.position + new Vector3(allowedMovementArea.x, allowedMovementArea.y, 0);
                    }
                    else
                    {
                        returnValue.center = startingPos +  new Vector3(allowedMovementArea.position.x, allowedMovementArea.position.y, 0);
                    }
                        
                    break;
                }
            case MovementAllowMode.RelativeToRoad:
                {
                    if ((sceneRenderer != null) && (sceneRenderer.street != null)) {
                        // Road mode scales the size by the street: width 0.8 on a street 20 wide
                        // gives 16, centered on the street plus the offset.
                        returnValue.size = new Vector2(sceneRenderer.street.transform.localScale.x * allowedMovementArea.width, sceneRenderer.street.transform.localScale.y * allowedMovementArea.height);
                        returnValue.center = sceneRenderer.street.transform.position + new Vector3(allowedMovementArea.x, allowedMovementArea.y, 0);
                    }
                    break;
                }
        }

        return returnValue;
    }

    public int CalculateRelativeSpeed()
    {
        if (sceneRenderer != null) {
            // engineSpeed 3 against a scroll of 2 plus delta 0 gives 1; without a renderer it is
            // 0.
            return engineSpeed - (sceneRenderer.rollingSpeed + sceneRenderer.rollingSpeedDelta);
        }

        return 0;
    }

    /// <summary>
    /// The bound helpers fall back to the transform position, which collapses all four edges to one
    /// point.
    /// </summary>
    public Vector2 GetCenterPosition() {
        if (boundaries != null) {
            return boundaries.bounds.center;
        }

        return transform.position;
    }

    public float GetMinBound() {
        if (boundaries != null) {
            return boundaries.bounds.min.x;
        }

        return transform.position.x;
    }

    public float GetMaxBound() {
        if (boundaries != null) {
            return boundaries.bounds.max.x;
        }

        return transform.position.x;
    }

    public float GetFrontBound() {
        // The front is the min x edge when rolling left and the max x edge when rolling right;
        // without a renderer it falls back to the position.
        if ((boundaries != null) && (sceneRenderer != null)) {
            return sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ? boundaries.bounds.min.x : boundaries.bounds.max.x;
        }

        return transform.position.x;
    }

    public float GetBackBound() {
        if ((boundaries != null) && (sceneRenderer != null)) {
            return sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ? boundaries.bounds.max.x : boundaries.bounds.min.x;
        }

        return transform.position.x;
    }

    public float GetTopBound() {
        if (boundaries != null) {
            return boundaries.bounds.max.y;
        }

        return transform.position.y;
    }

    public float GetBottomBound() {
        if (boundaries != null) {
            return boundaries.bounds.min.y;
        }

        return transform.position.y;
    }

    public bool InsideScreen()
    {
        // Checks only the entry edge: rolling left a car is inside once its min x is at most W/2,
        // even if it later leaves through the far side.
        return ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) && (GetMinBound() <= sceneRenderer.street.transform.localScale.x * 0.5f))
               ||
               ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) && (GetMaxBound() >= -sceneRenderer.street.transform.localScale.x * 0.5f));
    }

    public void Kill(bool silent = false, bool flicker = false, int maxFlickerCount = 3)
    {
        // The endless brake penalty keeps the wreck braking through every later FixedUpdate.
        timer_brakePenality = float.MaxValue; //Begone!
        if (rigidBody != null) { 
            rigidBody.velocity = Vector2.zero;
        }
        
        bool isMilanoir = (currentMode == ControllerMode.HumanPlayer);
        
        // Static mode stops all AI and player logic; the flag above keeps the earlier mode for the
        // restart branch.
        currentMode = ControllerMode.Static;

        if (!restarting) {
            // During a restart coroutines keep running so the reload is not cancelled.
            StopAllCoroutines();
        }
        //We have to disable the collisions physically for the matter of lag-trailing entities to be update dproperly
        if ((gameObject != null) && (gameObject.activeSelf)) {
            // Starts the wreck coroutine with 5% engine decay per frame, repeated damage effects
            // unless silent, and optional flicker.
            StartCoroutine(HandleDestruction_(0.05f /*gas still left(wrecked engine)*/, !silent, 1f, flicker, maxFlickerCount));
        }

        // The wreck is confined to a road-relative area of twice the street width, centered on the
        // street.
        allowedMovementArea.size = new Vector2(2f, 1f);
        allowedMovementMode = MovementAllowMode.RelativeToRoad;
        allowedMovementArea.center = Vector2.zero;

        GravityToCenter = false;
        alignWithPlayerForce = 0;

        currentAxis = Vector2.zero;
        
        if (animator != null)
        {
            animator.Play(Globals.AnimatorHashes.CarAnimator.States.Driver_Dead, Globals.AnimatorHashes.CarAnimator.Layers.Driver);
        }

        if (scrapeEmitter != null)
        {
            scrapeEmitter.Stop();
        }

        if (vehicularSounds != null)
        {
            // Removes the engine sound component so the wreck no longer plays engine audio.
            Destroy(vehicularSounds);
        }

        if (isMilanoir)
        {
            // An active player car gets the slow-motion Restart; an inactive one resets time scale
            // and reloads the scene at once.
            if (gameObject.activeSelf)
            {
                StartCoroutine(Restart());
            }
            else
            {
                //Boom dynamite
                Time.timeScale = 1.0f;
                restarting = false;

                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            }

            if (GameFlow.CurrentSession != null) {
                GameFlow.CurrentSession.CurrentLevelDeathCount++;
            }

            if (sceneRenderer != null) {
                AnalyticsManager.SendMilanoirEvent_PlayerDeath_ChaseScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, sceneRenderer.TotalScrollDistance);
            }
        }
        else
        {
            //Keep players above enemies
            if (GetComponent<Collider2D>() != null) {
                GameObject player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);

                if ((player != null) && (player.GetComponent<Collider2D>() != null)) {
                    // A dead enemy no longer collides with the player, so wrecks do not block it.
                    Physics2D.IgnoreCollision(GetComponent<Collider2D>(), player.GetComponent<Collider2D>());
                }
            }
        }
    }
    
    public float CalculateETA()
    {
        // With no horizontal velocity the arrival time is reported as float.MaxValue.
        if (rigidBody.velocity.x == 0)
        {
            return float.MaxValue;
        }
        else
        {
            float rel_pos = float.MaxValue;
            if (transform.position.x < -sceneRenderer.street.transform.localScale.x * 0.5f)
            {
                // Left of the street its max bound is measured to −W/2, right of it its min bound
                // to W/2, and inside the street the distance stays float.MaxValue.
                rel_pos = Mathf.Abs(GetMaxBound() + sceneRenderer.street.transform.localScale.x * 0.5f);
            }
            else if (transform.position.x > sceneRenderer.street.transform.localScale.x * 0.5f)
            {
                rel_pos = Mathf.Abs(GetMinBound() - sceneRenderer.street.transform.localScale.x * 0.5f);
            }

            // The sign follows velocity.x: 2 units at velocity 4 gives 0.5 s.
            float time = rel_pos / rigidBody.velocity.x;
            return time;
        }
    }

    /// <summary>
    /// Register a bullet hit, handle appropriate damage consequences
    /// </summary>
    /// <param name="hitPoint"> Global position of the impact point </param>
    /// <returns> Remaining health after damage</returns>
    public float BulletHit(Vector2 hitPoint)
    {
        float r = Health.Percentage;

        // Before entering the scene a hit has no effect and returns the current health.
        if (EverEnteredScene) {
            // God mode skips damage only for the human player; effects, events and sound still
            // run.
            if ((currentMode != ControllerMode.HumanPlayer) ||
                (SingletonMonoBehaviour<GameCheats>.instance == null) ||
                (!SingletonMonoBehaviour<GameCheats>.instance.godMode)) {
                r = Health.Hit(bulletDamage, Time.timeSinceLevelLoad);
            }

            if (r <= 0) {
                Kill(false, true);
            }

            float delta = 0;

            if (solidArea != null) {
                // Hits outside the solid area's x span or below its center pass 0.5 as the
                // effect's last argument instead of 0.
                if ((hitPoint.x <= solidArea.bounds.min.x) || (hitPoint.x >= solidArea.bounds.max.x) || (hitPoint.y < solidArea.bounds.center.y)) {
                    delta = 0.5f;
                }
            }

            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, gameObject, hitPoint, delta);

            if (OnBulletHit != null) {
                OnBulletHit.Invoke(r, hitPoint);
            }

            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_VEHICLE_HIT, transform.position);

            //Cut Shooting session
            //AI stop shooting
            if (currentMode == ControllerMode.AIPursuer_Armed)
            {
                int hashState = animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash;

                //Stop shooting cutscene
                if (hashState == Globals.AnimatorHashes.CarAnimator.States.Shoot)
                {
                    animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.AbortShooting);
                }
                //Normal shooting state, initiate 'end' cutscene
                else if (hashState == Globals.AnimatorHashes.CarAnimator.States.ShootLoop)
                {
                    animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
                }
            }

            return r;
        } else {
            return r;
        }
    }

    /// <summary>
    /// Register an explosion hit, handle appropriate damage consequences
    /// </summary>
    /// <param name="damage"> The amount of damage, in percentage, to be dealt to the enemy </param>
    /// <param name="position"> Global position of the impact point </param>
    /// <returns> Remaining health after damage </returns>
    public float ExplosionHit(float damage, Vector2 position) {
        // Same gating, god-mode rule and shooting interruption as BulletHit, but with no hit
        // effect or sound.
        float r = Health.Percentage;

        if (EverEnteredScene) {
            if ((currentMode != ControllerMode.HumanPlayer) ||
                (SingletonMonoBehaviour<GameCheats>.instance == null) ||
                (!SingletonMonoBehaviour<GameCheats>.instance.godMode)) {
                r = Health.Hit(damage, Time.timeSinceLevelLoad);
            }

            if (r <= 0f) {
                Kill(false, true);
            }

            if (OnExplosionHit != null) {
                OnExplosionHit.Invoke(r, position);
            }

            //Cut Shooting session
            //AI stop shooting
            if (currentMode == ControllerMode.AIPursuer_Armed) {
                int hashState = animator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash;

                //Stop shooting cutscene
                if (hashState == Globals.AnimatorHashes.CarAnimator.States.Shoot) {
                    animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.AbortShooting);
                }
                //Normal shooting state, initiate 'end' cutscene
                else if (hashState == Globals.AnimatorHashes.CarAnimator.States.ShootLoop) {
                    animator.SetTrigger(Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
                }
            }

            return r;
        }
        else {
            return r;
        }
    }
    #endregion

    #region Unity Collision Callbacks
    private void OnCollisionEnter2D(Collision2D coll)
    {
        StreetObstacle obs = coll.gameObject.GetComponent<StreetObstacle>();
        CarInput c = coll.gameObject.GetComponent<CarInput>();

        if (obs != null)
        {
            if (!ignoreCollisionPenalties)
            {
                float factor = 1f;

                // Plain AI pursuers get factor 0, so only the damage below applies to them.
                if (currentMode == ControllerMode.AIPursuer)
                {
                    factor = AI_OBSTACLE_HIT_PENALTY_RATIO; //AI handles the steering itself, our penality is very mild
                }

                if (obs.damagesCars)
                {
                    if (factor > 0)
                    {
                        // With factor 1 the car brakes for 0.2 s and is pushed 200 backward along
                        // the rolling direction.
                        timer_brakePenality = HIT_PENALTY_TIME * factor;
                        rigidBody.AddForce(sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ? Vector2.right * HIT_PENALTY_FORCE * factor : Vector2.left * HIT_PENALTY_FORCE * factor);
                    }

                    if (Health.Percentage > 0) {
                        if ((currentMode != ControllerMode.HumanPlayer) ||
                            (SingletonMonoBehaviour<GameCheats>.instance == null) ||
                            (!SingletonMonoBehaviour<GameCheats>.instance.godMode)) {
                            // With hitPoints 3 each damaging obstacle costs about 0.111; the last
                            // argument differs from bullet hits.
                            float r = Health.Hit(1f / hitPoints / 2.99f, Time.timeSinceLevelLoad, true);
                            if (r <= 0) {
                                Kill(false, true);
                            }
                        }
                    }
                }
            }
            // Ignoring this pair afterward means each obstacle can hit a given car only once.
            Physics2D.IgnoreCollision(GetComponent<Collider2D>(), coll.collider);    //Keep the hell off

            if (OnObstacleCollision != null)
            {
                OnObstacleCollision(obs);
            }

            obs.Hit(this);
        }
        else if (c != null) //Crashed another car
        {
            if (!ignoreCollisionPenalties)
            {
                // The other car is pushed by this car's velocity times this factor.
                float factor = 2f;
                if ((currentMode == ControllerMode.HumanPlayer) && (c.vehicleClass == VehicleType.Bike))
                {
                    // The rider's angle is taken from the contact point to the bike's center.
                    // Angles in the ranges 45 to 135 degrees and -135 to -45 degrees count as top
                    // or bottom hits, as Atan2 returns values from -pi to pi.
                    Vector2 rider = (Vector2)coll.transform.position - coll.contacts[0].point;
                    float angle = Mathf.Atan2(rider.y, rider.x);
                    // A contact directly below the bike's center gives a rider vector (0, 1) and
                    // an angle of π/2, which counts as a top hit.
                    if ( (angle > (Mathf.PI * 0.25f)) && (angle < (Mathf.PI * 0.75))  || //Top
                        (angle > (Mathf.PI * -0.75f)) && (angle < (Mathf.PI * -0.25) )    //Bottom
                        )
                    {
                        // A top or bottom ram on a bike triples the push, locks the bike's
                        // steering for 1.5 s and sets its axis to this car's axis times its speed,
                        // which its own FixedUpdate keeps until the lock ends.
                        factor = 6f;

                        c.timer_steeringPenality = 1.5f;
                        c.currentAxis = currentAxis * rigidBody.velocity.magnitude;
                    }
                }
                else if ((currentMode == ControllerMode.AIPursuer) && (c.currentMode == ControllerMode.AIPursuer) && (timer_AIPush > 0f))
                {
                    // An AI pushing vertically into another AI ends its push phase and reverses
                    // direction, so the two do not keep shoving each other.
                    if ( ((currentAxis.y > 0f) && (c.transform.position.y > transform.position.y)) || ((currentAxis.y < 0f) && (c.transform.position.y < transform.position.y)) )
                    {
                        timer_AIPush = AI_MAX_PUSH_TIME;
                        currentAxis.y *= -1f;
                    }
                }

                coll.rigidbody.AddForce(rigidBody.velocity * factor);

                // A human ramming within 30 degrees of its steering direction makes the other car
                // brake for 0.2 s.
                if ((currentMode == ControllerMode.HumanPlayer) && (Vector3.Angle(currentAxis, (coll.transform.position - transform.position)) < 30)) {
                    c.timer_brakePenality = HIT_PENALTY_TIME;
                }
            }
            if (OnVehicleCollision != null)
            {
                OnVehicleCollision(c, coll.contacts[0].point);
            }
        }
        else
        {
            if (!ignoreCollisionPenalties && (coll.gameObject.CompareTag(Globals.TagDictionary.MAPSTATICCOLLIDER)))
            {
                // Hitting a static collider stops the car dead; a plain AI pursuer also brakes
                // briefly.
                rigidBody.velocity = rigidBody.velocity = Vector2.zero;

                if (currentMode == ControllerMode.AIPursuer)
                {
                    timer_brakePenality = .15f;     //Stop the hell down!(for dodging purposes, there is infinate ammo)
                }
                if ((scrapeEmitter == null) && (Health.Percentage > 0)) {
                    // The scrape sound emitter is added once and is set to stop when the object is
                    // destroyed.
                    scrapeEmitter = gameObject.AddComponent<StudioEventEmitter>();
                    scrapeEmitter.Event = "event:/Vehicles/vehicle_scrape";
                    scrapeEmitter.StopEvent = FMODUnity.EmitterGameEvent.ObjectDestroy;
                }

                if ((scrapeEmitter != null) && (Health.Percentage > 0)) {
                    scrapeEmitter.Play();
                }
            }
        }
    }

    private void OnCollisionStay2D(Collision2D coll)
    {        
        if (coll.gameObject.CompareTag(Globals.TagDictionary.MAPSTATICCOLLIDER))
        {
            if (!ignoreCollisionPenalties && (Health.Percentage > 0))
            {
                //We can't reflect off the edges, since alot of cars are rigid-unlike players
                rigidBody.velocity = sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ? Vector2.right * (1.5f) : Vector2.left * (1.5f);

                float multiplier = 1f;

                if (vehicleClass == VehicleType.Bike) {
                    multiplier = 1.75f;

                    if (timer_steeringPenality <= 0)
                    {
                        //Player hit edge, try to escape in reverse around up to 90 deg
                        currentAxis.y = -Mathf.Max(coll.contacts[0].point.y - boundaries.bounds.center.y, 1f);
                    }
                }

                // Inside physics callbacks Time.deltaTime equals the fixed step, so this
                // accumulates contact time.
                timer_egdeFrictionTimer += Time.deltaTime * multiplier;

                if (timer_egdeFrictionTimer >= HIT_EGDE_FRICTION_TIME)
                {
                    if ((currentMode != ControllerMode.HumanPlayer) ||
                        (SingletonMonoBehaviour<GameCheats>.instance == null) ||
                        (!SingletonMonoBehaviour<GameCheats>.instance.godMode)) {
                        // Each tick with hitPoints 3 costs 1/3 + 0.01 ≈ 0.343, so three ticks take
                        // a full health of 1 past zero.
                        float r = Health.Hit(1f / hitPoints + .01f, Time.timeSinceLevelLoad, true);

                        if (r <= 0) {
                            Kill(false, true);
                        }

                        timer_egdeFrictionTimer = 0;
                    }
                }
            }

            if (sparkleEmitter_top != null)
            {
                // Sparks come from the top emitter for contacts above the center and from the
                // bottom one otherwise.
                if (coll.contacts[0].point.y > GetCenterPosition().y)
                {
                    sparkleEmitter_top_emissionModule.enabled = true;
                }
                else
                {
                    sparkleEmitter_bottom_emissionModule.enabled = true;
                }
            }
        }
        else if (currentMode == ControllerMode.Civilian) {
            // A civilian touching anything that is not a static collider accumulates time and is
            // destroyed after 1 s in total.
            timer_civilianDrag += Time.deltaTime;

            if (timer_civilianDrag >= MAX_CIVILIAN_DRAG_TIME)
            {
                Kill(false, true);
            }
        }
    }

    private void OnCollisionExit2D(Collision2D coll)
    {
        if (coll.gameObject.CompareTag(Globals.TagDictionary.MAPSTATICCOLLIDER))
        {
            if (sparkleEmitter_top != null)
            {
                sparkleEmitter_top_emissionModule.enabled = false;
                sparkleEmitter_bottom_emissionModule.enabled = false;
            }

            // Leaving the wall resets the friction timer, so the next contact starts a fresh
            // count.
            timer_egdeFrictionTimer = 0;

            if ((scrapeEmitter != null) && (scrapeEmitter.IsPlaying()))
            {
                scrapeEmitter.Stop();
            }
        }
    }
    #endregion

    #region Internal Control

    void UpdateAnimatorParameters()
    {
        if (animator.runtimeAnimatorController != null)
        {
            animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.Acceleration, currentAxis.x);
            
            // The steer factor is set only while the velocity and the axis point the same vertical
            // way: velocity 2 with axis 0.5 gives 2 × 0.25 × 0.5 = 0.25.
            if (((rigidBody.velocity.y) * (currentAxis.y)) > 0)
            {
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.SteerFactor, (rigidBody.velocity.y * 0.25f) * (Mathf.Abs(currentAxis.y)));
            }
            else
            {
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.SteerFactor, 0);
            }

            if (currentMode == ControllerMode.HumanPlayer)
            {
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.InputAxis_X, ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_X));
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.InputAxis_Y, ControlInterface_movement.RewiredPlayer.GetAxis(ControlInterface_movement.CONTROLLERNAME_AXIS_Y));
            }
            else
            {
                // Non-human cars feed the normalized axis, so (1, 1) becomes about (0.707, 0.707).
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.InputAxis_X, currentAxis.normalized.x);
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.InputAxis_Y, currentAxis.normalized.y);
            }
            if (sceneRenderer != null) {
                // Speed reflects the road scroll, not the car's own velocity.
                animator.SetFloat(Globals.AnimatorHashes.CarAnimator.Parameters.Speed, sceneRenderer.rollingSpeed + sceneRenderer.rollingSpeedDelta);
            }
        }
    }

    private IEnumerator CheckHealthLoss()
    {
        float elapsedTime = 0;
        // For up to 2 s it watches for the center crossing the street's back edge; crossing once
        // deals a hit of 1, kills at zero and ends the check.
        while (elapsedTime < 2f)
        {
            if ((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left) && (GetCenterPosition().x > sceneRenderer.street.transform.localScale.x * 0.5f) ||
                (sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Right) && (GetCenterPosition().x < -sceneRenderer.street.transform.localScale.x * 0.5f))
            {
                int r = Health.Hit(1, Time.timeSinceLevelLoad);
                if (r <= 0)
                {
                    Kill();
                }

                yield break;
            }

            elapsedTime += Time.deltaTime;
            yield return null;
        }
    }

    private IEnumerator HandleDestruction_(float engineSpeedDecay, bool repeatDamageEffect, float repetitionTimeout, bool flicker, int maxFlickerCount)
    {
        float fxTimeout = repetitionTimeout;
        float flickerTimeout = repetitionTimeout * 0.5f;
        bool flickerSwitch = false;
        int flickerCount = 0;

        // Kinematic from here on, so only the Translate below moves the wreck.
        GetComponent<Rigidbody2D>().isKinematic = true;

        // The loop ends when the car leaves the screen or, with flicker, after 2 × maxFlickerCount
        // + 1 toggles, when the switch is true again: max 3 at timeout 1 gives 7 toggles every 0.5
        // s, about 3.5 s.
        while (InsideScreen() && ((flickerCount < (maxFlickerCount*2)) || (!flickerSwitch))) {
            // The int cast truncates each frame: 3 becomes 2 at 5% decay and 1 becomes 0.
            engineSpeed = (int) (engineSpeed * (1 - engineSpeedDecay));

            // The wreck slides backward along the rolling direction at 2 units per second.
            transform.Translate((sceneRenderer.rollingDirection == CarSceneRenderer.Direction.Left ?
                Vector2.right
                : Vector2.left) * Time.deltaTime * 2);

            if (repeatDamageEffect)
            {
                fxTimeout -= Time.deltaTime;
                flickerTimeout -= Time.deltaTime;

                if (fxTimeout <= 0)
                {    
                    fxTimeout = repetitionTimeout;

                    PooledObject fx = SpriteFX.SpawnEffect(damageEffect, gameObject, 
                        new Vector3(transform.position.x + damageEffectPosition.x * transform.localScale.x, transform.position.y + damageEffectPosition.y, transform.position.z - 0.1f), 0);
                    
                    if (fx != null) {
                        fx.transform.SetParent(transform);
                    }
                }

                // Flicker alternates alpha between 0.5 and 1, starting at 0.5, and disables the
                // collider from the second toggle on.
                if (flicker && (flickerTimeout <= 0)) {
                    flickerTimeout = repetitionTimeout * 0.5f;

                    foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        r.color = new Color(r.color.r, r.color.g, r.color.b, flickerSwitch ? 1f : 0.5f);
                    }
                    flickerSwitch = !flickerSwitch;
                    ++flickerCount;

                    if (flicker && (flickerCount >= 2) && (GetComponent<Collider2D>() != null)) {
                        GetComponent<Collider2D>().enabled = false;
                    }
                }
            }
            yield return null;
        }

        // During a restart the object stays active so Restart, running on it, can finish.
        if (!restarting) {
            gameObject.SetActive(false);
        }
    }

    private IEnumerator InvulnerabilityWindow()
    {
        // For Health.InvulnerabilityWindow seconds the collider is off, the sprites blink and the
        // car is steered back toward the movement-area center.
        collider.enabled = false;

        float elapsedTime = 0;
        float blinkTime = 0;

        while (elapsedTime < Health.InvulnerabilityWindow)
        {
            blinkTime += Time.deltaTime;
            if (blinkTime >= BLINK_INTERVAL)
            {
                blinkTime = 0;
                SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>();
                foreach (SpriteRenderer r in sprites)
                {
                    r.enabled = !r.enabled;
                }
            }
            elapsedTime += Time.deltaTime;

            Vector2 returnVector = GetMovementArea().center - GetCenterPosition();
            if (returnVector.magnitude > 1f)
            {
                // Farther than 1 unit the car returns at speed 3; within 1 unit it is held still.
                rigidBody.velocity = returnVector.normalized * 3f;
            }
            else
            {
                rigidBody.velocity = Vector2.zero;
            }
            yield return null;
        }

        SpriteRenderer[] sprites2 = GetComponentsInChildren<SpriteRenderer>();
        foreach (SpriteRenderer r in sprites2)
        {
            r.enabled = true;
        }

        // The collider comes back only if the car still has health.
        if (Health.Percentage > 0) {
            collider.enabled = true;
        }
        sparkleEmitter_top_emissionModule.enabled = false;
        sparkleEmitter_bottom_emissionModule.enabled = false;
    }

    private IEnumerator Restart()
    {
        // Only one restart runs at a time, and the flag also protects it from Kill and
        // HandleDestruction_.
        if (restarting) {
            yield break;
        }

        restarting = true;
        float elapsed = 0.0f;

        float p = 0.0f;
        while (p < 1.0f && elapsed < 5.0f)
        {
            yield return null;
            // Dividing by timeScale turns the scaled delta back into roughly real time, so p
            // reaches 1 after about 2 real seconds as timeScale eases toward its floor of 0.1.
            p += Time.deltaTime / Time.timeScale / 2;
            Time.timeScale = Mathf.Max(1f - p, 0.1f);

            elapsed += Time.deltaTime;
        }

        // Time scale is restored before the reload so the next scene runs at normal speed.
        Time.timeScale = 1.0f;
        restarting = false;

        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
    }

    #endregion

    #region Gizmos

    private void OnDrawGizmos()
    {
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        // Draws the movement area in yellow; in the editor outside play mode it follows the
        // object's transform.
        Gizmos.DrawWireCube(GetMovementArea().center, GetMovementArea().size);
    }
    #endregion
}
