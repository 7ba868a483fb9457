/*
 * Drives one character each frame, whether a human player reading Rewired input, an AI following
 * an AIBrain, a script-controlled actor or an idle victim. Update first fills currentAxis and
 * starts actions from the mode's source. It then runs shared code for every mode: velocity, push
 * decay, vault detection, animator parameters, sprite flipping and the camera target, in that
 * order. Shooting, throwing, vaulting and strangling run as coroutines that wait on Animator
 * weapon-layer or movement-layer states before they act. AI perception raises values in
 * AIBrain.AwarnessMap, keyed by GameCharacter instance ID, and fixed thresholds (0.75, 0.89, 0.9,
 * 0.99, 1) gate holstering, shooting and spreading alerts; this includes writing other enemies'
 * maps directly. The nested ControlInterfaceNames keeps a static tag-to-suffix table and binds the
 * matching Rewired player to its keyboard, mouse or joystick.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;
using ArtificialIntelligence.Utils;
using I2.Loc;
using Rewired;
using AnimatorHashes = Globals.AnimatorHashes;

/// <summary>
/// Behaviour executor for all characters in the game (AI, player and the sidekick)
/// </summary>
[RequireComponent(typeof(Animator))]
public class CharacterInput : MonoBehaviour
{
	/// <summary>
	/// Caps the camera target offset computed at the end of Update; for example an offset of (3,
	/// 4), length 5, becomes (1.2, 1.6), length 2.
	/// </summary>
	private const float MAX_CAMERA_DISTANCE = 2f;
	/// <summary>
	/// Also the ring the crosshair is pushed back out to when it drifts inside it with the gun
	/// drawn and almost no look input, and the base of the Sticky unlock threshold.
	/// </summary>
	public const float CROSSHAIR_CIRCLE_DISTANCE_RADIUS	= 0.5f;		// circle distance from standing player where the crosshair can move freely
	/// <summary>
	/// Human stick magnitude is clamped to twice this value, which is 1. HandleVault_ also ends its
	/// first push phase after this many units travelled.
	/// </summary>
	public const float RUNNING_THRESHOLD = 0.5f;					// threshold until the character is able to run (even if the analog stick is partway pushed)

	/// <summary>
	/// Applied to the Rigidbody velocity while the movement layer is in the Rolling state: an axis
	/// of (1, 0) at speed 1 gives a velocity of 1.25.
	/// </summary>
	private const float ROLLING_MULTIPLIER	= 1.25f;				// movement multiplier (how fast the characters are during special maneuvers)	
	private const float VAULTING_MULTIPLIER	= 1.00f;				// -- " --

	private const float ROAM_SPEED_MULTIPLIER = 0.5f;				// walk/run state ratio
	/// <summary>
	/// Halves currentAxis for the human walk button or ForceWalk. It also halves AI movement in
	/// Roam, LookForCover, ReturnFromSeek and Patrol. An AI with ForceWalk in one of those
	/// behaviours is halved twice, down to 0.25.
	/// </summary>
	private const float SPEED_ALT_MODIFIER = 0.5f;					// keyboard alternative speed modifier (to compensate the lack of analog axis on controller)

	/// <summary>
	/// Length of the push vector a human gives an aware, pushable enemy. It is applied through
	/// PushCharacter_ at 33% of the push animation.
	/// </summary>
	private const float PUSHING_STRENGTH = 4f;						// how strong pushing is (strength of the pushing vector)
	/// <summary>
	/// Each frame the push is multiplied by (1 - 4.5 * deltaTime). At 60 fps that factor is 0.925,
	/// so a push of (4, 0) drops to 0.4 or less after about 30 frames (half a second) and is then
	/// cleared.
	/// </summary>
	private const float PUSHING_DECAY = 4.5f;						// how fast the pushing vector will fade (total time until pushing will be 0 is limited)

	/// <summary>
	/// UpdateGraphicsRenderer lerps the renderer color toward targetOverlayColor by deltaTime * 6
	/// each frame; at 60 fps that covers a tenth of the remaining difference per frame.
	/// </summary>
	private const float COVER_COLOR_LERP_SPEED_MULTIPLIER = 6f;		// how fast the cover color will fade to the one computed by the rank
	/// <summary>
	/// The bumper radius is FootRadius * 0.5. Each frame the bumper is placed FootRadius + its
	/// radius to the side the character moves toward. With FootRadius 0.2 the radius is 0.1 and the
	/// offset is ±0.3, or 0 with no horizontal input.
	/// </summary>
	public const float MOVEMENT_BUMPER_RADIUS = 0.5f;				// how long the bumper will push the character when going diagonally (along the sides of the character) 

	/// <summary>
	/// Only shooters without an active crosshair use this. Their error is (1 - aimPrecision) *
	/// Random(-1, 1) * 15°, so aimPrecision 0.5 spreads shots by up to ±7.5° and aimPrecision 1
	/// gives none.
	/// </summary>
	private const float MAX_AIM_ERROR = 15 * Mathf.Deg2Rad;			// max random aim error (from the straight line) when character developed "facing player" flag

	/// <summary>
	/// Full cone width. The spotting test accepts targets within ±40° of aimAngle plus the swaying
	/// offset.
	/// </summary>
	private const float AI_VISION_ANGLE = 80 * Mathf.Deg2Rad;		// how far is the character able to see at a time
	private const float AI_VISION_DISTANCE = 5;						// how far -"-
	/// <summary>
	/// Vision distance checks compare squared lengths against 25 to avoid a square root.
	/// </summary>
	private const float AI_VISION_DISTANCE_SQR = AI_VISION_DISTANCE * AI_VISION_DISTANCE;
	/// <summary>
	/// Shots heard off screen: 8 units, passed through PhysicsHelper.PerspectiveDistance with the
	/// direction from the fire point in ExecuteFiring.
	/// </summary>
	private const float AI_HEARING_DISTANCE = AI_VISION_DISTANCE * 1.6f;	// how far is the character able to hear player shoot
	/// <summary>
	/// Losing sight removes deltaTime * 0.33 * AI_VISION_DELAY (1.2) from timer_visionDelay, about
	/// 0.4 per second, so a full charge of 1.2 empties in about 3 seconds.
	/// </summary>
	private const float AI_AWARNESS_DECAY_RATIO = 0.33f;			// how fast the quantity of spotting "charge" will decay when the character not see the player anymore
	/// <summary>
	/// Line-of-sight rays are cast this often. Each cast adds the elapsed interval, scaled by
	/// distance, to the spotting charge.
	/// </summary>
	private const float AI_VISION_RAYCASTING_INTERVAL = 0.35f;		// how fast the raycasting will happen during the spotting process
	/// <summary>
	/// Raises the vision ray's origin above the transform. The same value is also the Sticky unlock
	/// delay, the joypad acceleration restart, the width factor in ChangeCoarseColliderSize and the
	/// gizmo sphere factor.
	/// </summary>
	private const float AI_VISION_HEAD_OFFSET = 0.25f;				// height when raycasting the enemy foot area
	/// <summary>
	/// Within this distance the vision ray is cast every frame instead of every 0.35 s. The "doubt"
	/// warning is only shown when the target is at least this far away.
	/// </summary>
	private const float AI_VISION_IMMEDIATE_DISTANCE = 1f;			// distance (from the character) where the spotting process is immediate
	/// <summary>
	/// Smallest charge that keeps the vision cone shown. It is also the idle look-input threshold
	/// for the crosshair ring snap and the gizmo sphere radius.
	/// </summary>
	private const float AI_VISION_CONE_ACTIVATION_VALUE = 0.01f;		// how much having the player in the range will "charge" the spotting process
	/// <summary>
	/// Seconds (2.5) during which an alerted AI keeps turning toward suspectLookPosition.
	/// </summary>
	private const float AI_VISION_SUSPECT_LOOK_TIMEOUT = 5 * 0.5f;	// how much the character will stop looking for other targets when it suspects the player
	/// <summary>
	/// The cone rotation lerps at deltaTime * 4 toward aimAngle plus a sway of ±10° that follows
	/// sin(time since level load).
	/// </summary>
	private const float AI_VISION_LERP_SPEED = 4;					// how much the cone of vision will "shake" (visually)
	private const float AI_VISION_DELTA_AMOUNT = 10 * Mathf.Deg2Rad;// -"-

	public const float AI_ANTISHOOTCONGESTION_DELAY = 2 * 0.2f;		// timeout for the AI to keep on shooting (to render shooting reaction time)

	/// <summary>
	/// 0.01 * 120 = 1.2. Once timer_visionDelay reaches this value the target is spotted. For
	/// example, a target 2 units away adds at least 0.35 * 5 / 2 = 0.875 per ray, so two rays
	/// (about 0.7 s) spot it.
	/// </summary>
	private const float AI_VISION_DELAY = AI_VISION_CONE_ACTIVATION_VALUE * 120;	// how much the spotting process will last
	/// <summary>
	/// Ducking is held off for this long after a strangle, push or throw. The same 0.1 is also the
	/// input dead zone that releases lockDirectionUntilRelease.
	/// </summary>
	private const float AFTERSTRANGLE_DUCK_COOLDOWN = 0.1f;			// timeout for the character to actually duck into cover
	/// <summary>
	/// Strangle reach is FootRadius * 5, so a foot radius of 0.2 reaches enemies whose feet are
	/// within 1 unit.
	/// </summary>
	private const float STRANGLE_DISTANCE_CHECK_MULTIPLIER = 5;		// max distance between player and enemy to actually strangle (the value is multiplied with the foot radius)

	/// <summary>
	/// If ducking is pressed during a gun action and the moving magnitude is above this, a roll is
	/// queued in rollRequest instead.
	/// </summary>
	private const float CURSOR_LOCK_UNSTICK_MAGNITUDE = 0.6f;		// magnitude value for the player to be able to roll when the crosshair is locked
	/// <summary>
	/// A roll is aborted when the first collision contact lies within 60° of the heading toward
	/// movementVectorPoint.
	/// </summary>
	private const float STOP_ROLLING_ANGLE_THRESHOLD = 60 * Mathf.Deg2Rad;	// angle where the character will stop rolling/dashing

	/// <summary>
	/// Layer indices match the AnimatorHashes layers used elsewhere. FireGun, Throw and the
	/// strangle code use the literal 2 and 1 for the same layers.
	/// </summary>
	public const int ANIMATOR_LAYER_MOVEMENT = 0;					// layer of the animator
	public const int ANIMATOR_LAYER_WEAPON = 2;						// -"-
	public const int ANIMATOR_LAYER_NOWEAPON = 1;					// -"-

	/// <summary>
	/// Current movement speed vector of the character
	/// </summary>
	public Vector2 currentAxis;
	/// <summary>
	/// Previous frame's axis. Stuck detection counts time only while the axis is unchanged and the
	/// foot hasn't moved.
	/// </summary>
	private Vector2 lastCurrentAxis;

	/// <summary>
	/// Crosshair movement vector
	/// </summary>
	private Vector3 mouseDelta;

	/// <summary>
	/// Joypad crosshair ramp factor: it grows each frame, is capped at 1 and drops back to 0.1
	/// whenever the look delta is zero.
	/// </summary>
	private float mouseDeltaAcceleration;

	public float speed = 1;											// default speed (for all the characters)
	/// <summary>
	/// Scales the random aim error in ExecuteFiring for shooters without a crosshair: 1 aims
	/// exactly, 0 allows the full MAX_AIM_ERROR.
	/// </summary>
	public float aimPrecision = 1;									// eqal to "facing player" state of the AI brain => hit chance

	/// <summary>
	/// Current pusing vector (if set) 
	/// </summary>
	private Vector2 pushAmount;

	/// <summary>
	/// Facing restored by HandleBehaviourChange when leaving Patrol; only written by
	/// SetLookingDirection with saveAsDefault.
	/// </summary>
	private float defaultLookAngle;									// default angle

	/// <summary>
	/// Update's switch only gathers input for HumanPlayer and AI. ScriptControlled and Idle skip
	/// straight to the shared movement code, so their currentAxis is whatever outside code or the
	/// last frame left. Strangle turns an AI victim into Idle.
	/// </summary>
	public enum ControllerMode
	{
		HumanPlayer,
		AI,
		ScriptControlled,
		Idle
	}

	/// <summary>
	/// Character control mode
	/// </summary>
	public ControllerMode currentMode = ControllerMode.AI;
	/// <summary>
	/// Mode that RestoreFromScriptedMode returns to. It is written when SwitchToScriptedMode is
	/// entered from a non-scripted mode, or by ForceSavedMode.
	/// </summary>
	private ControllerMode savedMode = ControllerMode.AI;

	/// <summary>
	/// AIBrain.Paused value saved on entering scripted mode, so restoring doesn't unpause a brain
	/// that was already paused.
	/// </summary>
	private bool savedAIPauseState;
	#region Animator
	// ===================================================================================
	/// <summary>
	/// Animation controller for the character
	/// </summary>
	private Animator animator;

	public SpriteRenderer renderer_Legs;								// renderer for the legs
	public SpriteRenderer renderer_Torso;								// renderer for the torso

	/// <summary>
	/// Set to -1 by UpdateGraphicsRenderer when the legs walk backwards vertically. Because
	/// UpdateAnimatorParameters runs first, CurrentAxis_Y picks up the sign on the following frame.
	/// </summary>
	private int animatorYAxisDirection = 1;
	/// <summary>
	/// Torso z used whenever the torso isn't pulled in front of the legs for crouched aiming or
	/// reloading.
	/// </summary>
	private float torsoZOffset;
	#endregion Animator

	#region Vision Cone
	// ===================================================================================
	public MeshFilter visionCone;									// cone of perceived vision (if present in the interface)
	/// <summary>
	/// Color the renderers fade toward each frame; SetOvelayColor sets it, with or without an
	/// immediate jump.
	/// </summary>
	private Color targetOverlayColor = Color.white;					// "spooked color"
	#endregion Vision Cone

	/// <summary>
	/// The angle of the crosshair relative to character center's position
	/// </summary>
	private float aimAngle;

	/// <summary>
	/// Current weapon in the player hands 
	/// </summary>
	private WeaponData weaponData;

	/// <summary>
	/// Free adds mouseDelta to the crosshair each frame. Locked discards it. Sticky accumulates it
	/// without moving the crosshair until it passes an unlock threshold.
	/// </summary>
	public enum AimCursorLock
	{
		Free,
		Locked,
		Sticky
	}
	/// <summary>
	/// Backing field; write through CursorLock so the delta and timer are reset along with it.
	/// </summary>
	private	AimCursorLock _cursorLock;

	/// <summary>
	/// Time spent in Sticky; unlocking needs at least 0.25 s.
	/// </summary>
	private float timer_cursorLock;									// locking the crosshair - how long will the crosshair stay in place
	/// <summary>
	/// -1 means no burst is running. For burst weapons FireGun_ counts shots from 0, and Update
	/// keeps firing without input while 0 ≤ burstCount &lt; weaponData.burstCount. With burstCount
	/// 3 the values go 0, 1, then 2, which resets to -1 after three shots.
	/// </summary>
	private int burstCount = -1;									// number of ammo to shoot

	/// <summary>
	/// Marker where the character will move 
	/// </summary>
	public Transform movementVectorPoint;

	/// <summary>
	/// Aim crosshair of the player
	/// </summary>
	public Transform aimCrosshair;
	/// <summary>
	/// Cached in Start; Update moves its Target toward a point between the character and the
	/// crosshair.
	/// </summary>
	private CameraTarget cameraTarget;								// the camera is centered between the character and its crosshair
																	// to get the player closer to the action


	private Vector2 lockDirectionUntilRelease;						// keep direction (while moving) until a joypad/keypad is released

	/// <summary>
	/// Created in Start only for human players. AI vaults skip the landing probe.
	/// </summary>
	private CharacterVaultProbe vaultProbe;
	/// <summary>
	/// ChangeWeapon writes this field directly, so a weapon change doesn't raise OnAmmoChange.
	/// </summary>
	private int ammoCount_;

	public delegate void AmmoChangeDelegate (int ammoCount);

	/// <summary>
	/// Ammo left in the current weapon
	/// </summary>
	public int AmmoCount {
		// Every write through the setter raises OnAmmoChange, including the clamp back to 0 in
		// ExecuteFiring.
		get { return ammoCount_; }
		private set {
			ammoCount_ = value;
			if (OnAmmoChange != null)
				OnAmmoChange (ammoCount_);
		}
	}

	/// <summary>
	/// Its integer value goes straight into the animator's SpecialMoveIndex, so the order (None 0,
	/// Roll 1, ShoulderDash 2) must match the controller.
	/// </summary>
	public enum SpecialAction
	{
		None,
		Roll,
		ShoulderDash
	}
	/// <summary>
	/// Write through SpecialMove so the animator parameter stays in sync.
	/// </summary>
	private SpecialAction _specialAction = SpecialAction.None;

	#region AI
	// ===================================================================================
	private AIBrain _aibrain;
	/// <summary>
	/// Set by SetAIActionParameters and read every AI frame. Update clears shoot once it acts on
	/// it, clears probeShoot at full awareness, and Strangle replaces it with a fresh instance.
	/// </summary>
	private ActionParameters _AIActionParameters;

	/// <summary>
	/// Transform the AI aims at once alarmed, set through SetAimTarget(Transform), by Update when
	/// the target awareness reaches 0.9, or by Throw_.
	/// </summary>
	private Transform AILookTarget;									// look target for the AI - when the character will get "spooked"
	/// <summary>
	/// -1 means not resolved yet. The first vision raycast replaces it with the SOLID_OBJECTS layer
	/// mask.
	/// </summary>
	private int AIVisionLayerMask = -1;

	/// <summary>
	/// Compared with the brain's MovementBehaviour each AI frame; a difference calls
	/// HandleBehaviourChange once.
	/// </summary>
	private MovementBehaviours lastBehaviour;						// tells the bot what is the current situation (pathfinding behaviour)
	/// <summary>
	/// Last patrol given to SetPatrol. ExecuteAIMovement reads it to reverse the path, and it is
	/// reapplied when leaving Patrol for Roam or by RestoreLastPatrol.
	/// </summary>
	private PatrolData? lastPatrolData;

	#region spooked AI vision cone shaking
	/// <summary>
	/// Target awareness at the previous behaviour change; a rise since then enables the
	/// combat-stance quote.
	/// </summary>
	private float lastPlayerAwarnessLevel;
	/// <summary>
	/// One color per vertex. The cone mesh is only recolored when it has exactly as many vertices
	/// as this list (three).
	/// </summary>
	private List<Color> visionConeColors = new List<Color> { Color.white, Color.white, Color.white };
	/// <summary>
	/// Spotting charge. 0 is idle, 0.01 or more keeps the cone visible, and 1.2 or more means
	/// spotted. In the aware branch it keeps counting from 1.2 to 2.2 while the cone shows red.
	/// </summary>
	private float timer_visionDelay;
	/// <summary>
	/// Angle handed to InPlaceIdleRotation when a patrol ends in IdleRotation.
	/// </summary>
	private float lastInPlaceRotationAngle = 90;
	/// <summary>
	/// Position an alerted AI turns toward while timer_suspectLookTimeout is positive; written by
	/// other characters' ExecuteFiring.
	/// </summary>
	private Transform suspectLookPosition;
	private float timer_suspectLookTimeout;
	#endregion spooked cone shaking

	/// <summary>
	/// Stored copy of SetPatrol's arguments. The lists are kept by reference, not copied.
	/// </summary>
	private struct PatrolData
	{
		public bool reverse;
		public List<Vector2> patrolPoints;
		public List<float> timeouts;
	}	
	#endregion AI

	#region AI Vision split
	// ===================================================================================
	private bool AIVisionSidekickSwitch;		// flipflop to switch between two vision cones when fighting with the player and his sidekick
	/// <summary>
	/// Tag of the target last seen through the cone (null means the player). ExecuteFiring uses it
	/// to decide whose awareness a shot spreads.
	/// </summary>
	private string AITargetTag;					// current tag of the seen character (if any, 'player' is the default)
	#endregion AI Vision split


	/// <summary>
	/// Collider for things like collisions with obstacles (for the player, projectiles can't travel past it)
	/// </summary>
	public BoxCollider2D coarseCollider;

	/// <summary>
	/// Collider for character movement
	/// </summary>
	public CircleCollider2D movementBumper;


	#region Delegates
	/// <summary>
	/// Called each time the character shoots (so the GameUI can update)
	/// </summary>
	public System.Action OnShoot;

	/// <summary>
	/// Called each time the character changes weapon
	/// </summary>
	public System.Action<WeaponData> OnWeaponChange;

	/// <summary>
	/// Called when the character spots the player
	/// </summary>
	public System.Action<CharacterInput> OnPlayerSpot;

	public event AmmoChangeDelegate OnAmmoChange;
	#endregion

	/// <summary>
	/// Covers this character may duck behind or vault over. For a human they are dropped as soon as
	/// duck isn't held, for an AI when its duck parameter is off.
	/// </summary>
	private List<CoverObject> registeredCovers = new List<CoverObject>();	// covers in the vincinity (where player can jump in)
	public List<CoverObject> RegisteredCovers {
		get { return registeredCovers; }
	}

	/// <summary>
	/// Character currently being strangled
	/// </summary>
	private GameCharacter strangledCharacter;

	/// <summary>
	/// When set, _MirrorCharacterFlags copies this character's lock and sense flags every frame,
	/// and the offscreen check reads it for the sidekick.
	/// </summary>
	private CharacterInput characterToMirror;						// character whose flags are copied every frame

	/// <summary>
	/// Time spent at the end of a path. Once it passes the behaviour's reset timeout the path
	/// restarts or is reset.
	/// </summary>
	private float timer_AIPathreset;
	/// <summary>
	/// float.MinValue means no waypoint wait is running. Otherwise it counts down the current
	/// waypoint's timeout.
	/// </summary>
	private float timer_AIPathpointTimeout = float.MinValue;
	/// <summary>
	/// Ducking is refused while this is positive. It only counts down while ducking is requested.
	/// </summary>
	private float timer_duckingDelay;
	/// <summary>
	/// Time the character has pushed a non-zero axis without its foot moving. The AI gives up or
	/// skips a waypoint after 0.5 s.
	/// </summary>
	private float timer_stuckTime;
	/// <summary>
	/// Countdown to the next vision raycast; 0 or less means cast now.
	/// </summary>
	private float timer_AIVisionRaycast;
	/// <summary>
	/// Time the strangle/duck button has been held. The strangle or push check runs only on the
	/// first frame of a hold (value 0), and release resets it.
	/// </summary>
	private float timer_duckingPressingTime;

	/// <summary>
	/// While true, Update replaces the velocity with the decaying pushAmount and ignores movement
	/// input.
	/// </summary>
	private bool pushed;
	/// <summary>
	/// Stops Update from starting a second HandleVault_ while one is running.
	/// </summary>
	private bool handlingVault;
	/// <summary>
	/// A reload press is kept until the weapon layer is in a ready state and no burst is running.
	/// </summary>
	private bool reloadRequest;
	/// <summary>
	/// Counts as a held duck in UpdateAnimatorParameters until a duck actually goes through.
	/// </summary>
	private bool rollRequest;

	/// <summary>
	/// When false the leg and torso scales and leg offset are left alone.
	/// </summary>
	public bool allowRendererFlip = true;

	/// <summary>
	/// Assigned in Start only when the character starts as HumanPlayer. The code that reads it runs
	/// from the HumanPlayer branch, the human ducking check or the strangle coroutine it starts.
	/// </summary>
	public ControlInterfaceNames ControlNames {
		get;
		set;
	}

	public Animator Animator {
		get { return animator; }
	}

	public float AimAngle {
		get { return aimAngle; }
	}

	/// <summary>
	/// True only in the standing GunReady state, not GunReady_Crouch; HolsterGun and DrawGun_
	/// depend on that difference.
	/// </summary>
	public bool GunReady {
		get { return animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady; }
	}

	/// <summary>
	/// True in any weapon-layer state except GunHolstered and states tagged as a draw action, so it
	/// stays false while the gun is being drawn or holstered.
	/// </summary>
	public bool GunDrawn {
		get { return (animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash != AnimatorHashes.CharacterAnimator.States.GunHolstered &&
			!(animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).tagHash == AnimatorHashes.CharacterAnimator.Tags.GunDrawingAction)); }
	}

	public bool IsDrawingGun {
		get { return animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.DrawingGun; }
	}

	/// <summary>
	/// Either reload state on the weapon layer, standing or crouched.
	/// </summary>
	public bool IsReloading {
		get { return animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading || 
			animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading_Crouch; }
	}

	public WeaponData WeaponData {
		get { return weaponData; }
	}

	public ThrowableData ThrowableWeapon {
		get; private set;
	}

	/// <summary>
	/// Sets the locking of the crosshair
	/// </summary>
	public AimCursorLock CursorLock {
		// Setting a lock also clears the accumulated delta and the Sticky timer, so each lock
		// starts from zero.
		get {
			return _cursorLock;
		}
		set {
			_cursorLock = value;
			mouseDelta = Vector3.zero;
			timer_cursorLock = 0;
		}
	}

	/// <summary>
	/// Gets or sets the ignored colliders when firing.
	/// </summary>
	/// <value>The ignored colliders when firing.</value>
	public List<Collider2D> IgnoredCollidersWhenFiring {
		get;
		set;
	}			

	public bool LockGunDraw {
		get;
		set;
	}

	public bool LockMovement {
		get; 
		set;
	}

	public bool Mute {
		get; 
		set;
	}

	public bool Blind {
		get; 
		set;
	}

	public bool Deaf {
		get; 
		set;
	}

	public bool Pushable {
		get; 
		set;
	}
	public bool DisableVisionCone {
		get;
		set;
	}

	public bool ForceVisionCone {
		get;
		set;
	}

	/// <summary>
	/// Forces the walking state
	/// </summary>
	/// <value><c>true</c> if force walking state, otherwise, <c>false</c>.</value>
	public bool ForceWalk {
		get;
		set;
	}

	/// <summary>
	/// Reads movement layer 0: Idle or Moving.
	/// </summary>
	public bool IsStanding {
		get {
			return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.Idle ||
				    animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.Moving;
		}
	}

	/// <summary>
	/// Matches the tag by string; the velocity code in Update tests the same tag by its hash.
	/// </summary>
	public bool IsDucking {
		get {
			return animator.GetCurrentAnimatorStateInfo(0).IsTag("Ducking");
		}
	}

	public bool IsRolling {
		get { 
			return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.Rolling ||
				animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.ShoulderDash;
		}
	}

	public bool IsVaulting {
		get { return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.Vaulting; }
	}

	public bool IsDashing {
		get { return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.ShoulderDash; }
	}

	public bool IsStrangling {
		get { return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.Strangled; }
	}

	public bool IsOnFire {
		get { return animator.GetCurrentAnimatorStateInfo (0).shortNameHash == AnimatorHashes.CharacterAnimator.States.OnFire; }
	}

	/// <summary>
	/// True as soon as any stuck time has been counted, well before the 0.5 s the AI reacts to.
	/// </summary>
	public bool IsStuck {
		get { return timer_stuckTime > 0; }
	}

	/// <summary>
	/// Foot position at the end of the previous Update, or when a brain was implanted. CurrentSpeed
	/// and stuck detection both compare against it.
	/// </summary>
	public Vector3 LastPosition {
		get;
		private set;
	}

	/// <summary>
	/// The setter mirrors the enum value into the animator's SpecialMoveIndex integer.
	/// </summary>
	public SpecialAction SpecialMove {
		get { return _specialAction; }
		set { 
			_specialAction = value;
			animator.SetInteger (AnimatorHashes.CharacterAnimator.Parameters.SpecialMoveIndex, (int)value);
		}
	}

	#region AI
	// ========================================
	/// <summary>
	/// AI Brain handle
	/// </summary>
	public AIBrain AIBrain {
		get { return _aibrain; }
	}

	/// <summary>
	/// Index of the waypoint being walked to. It equals the path's Count once the end is reached.
	/// </summary>
	public int AIPathExecutionPoint {
		get;
		private set;
	}

	/// <summary>
	/// Path version already in use. When the brain reports a newer version, ExecuteAIMovement
	/// restarts at waypoint 0.
	/// </summary>
	public uint AIPathCurrentVersion {
		get;
		private set;
	}

	public ActionParameters AIActionParameters {
		get { return _AIActionParameters; }
	}

	#endregion AI

	public bool SnapVaultDirection {
		get;
		set;
	}
	#region Roundings
	/// <summary>
	/// Position of the first Collider2D GetComponent finds, including its offset. Without a
	/// collider it falls back to the transform position. z is always 0.
	/// </summary>
	public Vector3 FootPosition {
		get {
			Collider2D coll = null;
			if (gameObject != null) {
				coll = GetComponent<Collider2D> ();
			}
			if (coll != null) {
				return new Vector3 (transform.position.x + coll.offset.x, transform.position.y + coll.offset.y, 0);
			}
			return transform.position;
		}
	}

	/// <summary>
	/// Radius of the CircleCollider2D, read in Awake; 0 when there is none.
	/// </summary>
	public float FootRadius {
		get;
		private set;
	}

	/// <summary>
	/// Coarse collider rectangle built from its offset and size in Start; ChangeCoarseColliderSize
	/// rewrites it.
	/// </summary>
	public Rect ColliderBounds_Normal {
		get;
		set;
	}

	/// <summary>
	/// If nothing set it before Start, Start derives it from the coarse collider: same width, half
	/// height, lowered by a quarter of the height.
	/// </summary>
	public Rect ColliderBounds_Ducking {
		get;
		set;
	}

	/// <summary>
	/// Latched true the first frame the foot lies inside the camera's orthographic bounds. It gates
	/// AI throwing, off-screen hearing and cover visibility checks.
	/// </summary>
	public bool EverEnteredScreen {
		get;
		set;
	}
	#endregion Roundings



	/// <summary>
	/// Runs before Start, so LastPosition and FootRadius are ready for Start's bumper setup.
	/// </summary>
	void Awake ()
	{
		animator = GetComponent<Animator> ();
		LastPosition = FootPosition;
		if (GetComponent<CircleCollider2D> () != null) {
			FootRadius = GetComponent<CircleCollider2D> ().radius;
		}
		// With the vision cone disabled, CalculateAIVision marks a target with clear line of sight
		// as spotted at once instead of charging timer_visionDelay.
		DisableVisionCone = true;
	}

	/// <summary>
	/// One-time setup after every Awake. Collider bounds, bumper placement and the camera target
	/// are prepared for all modes; audio listener, input binding and vault probe only for a human.
	/// </summary>
	void Start ()
	{
		if (aimCrosshair != null) {
			aimCrosshair.gameObject.SetActive (currentMode == ControllerMode.HumanPlayer);
		}
		if (coarseCollider != null) {
			ColliderBounds_Normal = new Rect (coarseCollider.offset, coarseCollider.size);
			// Keeps a ducking rectangle assigned before Start. For example an offset of (0, 0.5)
			// and size (0.4, 1) give position (0, 0.25) and size (0.4, 0.5).
			if (ColliderBounds_Ducking.size.x == 0 && ColliderBounds_Ducking.size.y == 0) {
				ColliderBounds_Ducking = new Rect (new Vector2 (coarseCollider.offset.x, coarseCollider.offset.y - coarseCollider.size.y / 4f), new Vector2 (coarseCollider.size.x, coarseCollider.size.y / 2));
			}
		}

		// Warns when the camera's map renderer lerps slower than 2.5 times this character's speed.
		if (movementVectorPoint != null && movementVectorPoint.GetComponent<CameraTarget>() != null && movementVectorPoint.GetComponent<CameraTarget>().mapRenderer != null &&
			movementVectorPoint.GetComponent<CameraTarget> ().mapRenderer.LerpSpeed < speed * 2.5f) {
			Debug.LogWarning (string.Format("Maprenderer speed is too low! (suggested speed is {0})", speed * 2.5f));
		}

		cameraTarget = GetComponent<CameraTarget> ();
		if (movementBumper != null) {
			// Puts the bumper at the foot's height; Update later shifts it sideways with the
			// movement direction.
			movementBumper.offset = new Vector2 (0, FootPosition.y - transform.position.y);
			movementBumper.radius = FootRadius * MOVEMENT_BUMPER_RADIUS;
		}

		if (currentMode == ControllerMode.HumanPlayer) {
			// Moves the FMOD StudioListener from the main camera onto this character and zeroes
			// its local position and scale, so 3D audio is heard from the player.
			if (Camera.main.transform.GetComponentInChildren<FMODUnity.StudioListener> () != null) {
				Camera.main.transform.GetComponentInChildren<FMODUnity.StudioListener> ().gameObject.transform.SetParent (transform);
				GetComponentInChildren<FMODUnity.StudioListener> ().transform.localPosition = Vector3.zero;
				GetComponentInChildren<FMODUnity.StudioListener> ().transform.localScale = Vector3.one;
			}

			// An existing reservation for this tag wins. Otherwise the main player takes the
			// keyboard, and the sidekick takes joypad 1, or joypad 2 if joypad 1 is already
			// reserved.
			if (!string.IsNullOrEmpty (ControlInterfaceNames.GetSuffixForTag (tag))) {
				ControlNames = new ControlInterfaceNames (ControlInterfaceNames.GetSuffixForTag (tag) == ControlInterfaceNames.SUFFIX_KEYBOARD ? ControlInterfaceNames.ControllerClass.KeyboardMouse : ControlInterfaceNames.ControllerClass.Joypad, ControlInterfaceNames.GetSuffixForTag (tag), tag);
			} else if (!CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK)) {
				ControlNames = new ControlInterfaceNames (ControlInterfaceNames.ControllerClass.KeyboardMouse, ControlInterfaceNames.SUFFIX_KEYBOARD, tag);
			} else {
				ControlNames = new ControlInterfaceNames (ControlInterfaceNames.ControllerClass.Joypad, ControlInterfaceNames.IsSuffixReserved (ControlInterfaceNames.SUFFIX_JOYPAD_1) ? ControlInterfaceNames.SUFFIX_JOYPAD_2 : ControlInterfaceNames.SUFFIX_JOYPAD_1, tag);
			}
			// The probe starts disabled; HandleVault_ enables it to test the landing spot.
			if (vaultProbe == null) {
				GameObject g = new GameObject ("Vault Probe");
				g.transform.SetParent (transform);
				g.transform.localPosition = Vector3.zero;
				vaultProbe = g.AddComponent<CharacterVaultProbe> ();
				vaultProbe.Setup (this);
				vaultProbe.enabled = false;
			} 
		}
	}

	/// <summary>
	/// Per-frame driver. It latches screen entry, lets the mode branch set currentAxis and trigger
	/// actions, then applies shared movement, pushing, vaulting, animator and renderer updates and
	/// the camera target. LastPosition is written last, so the stuck check and CurrentSpeed both
	/// compare against the previous frame.
	/// </summary>
	void Update ()
	{
		if (!EverEnteredScreen) {
			// Uses the main camera's view; characters spawned off screen stay unlatched until they
			// walk in.
			if (GraphicsHelper.OrthographicBounds (Camera.main).Contains (FootPosition)) {
				EverEnteredScreen = true;
			}
		}
		switch (currentMode) {
			
		case ControllerMode.HumanPlayer:

			// Length of the raw stick or key input, computed before any lock or walk scaling.
			float axisMagnitude = Mathf.Sqrt (Mathf.Pow (Mathf.Abs (ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_AXIS_X)), 2) + Mathf.Pow (Mathf.Abs (ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_AXIS_Y)), 2));
			if (!IsVaulting && !IsRolling && !IsOnFire) {
				// Direction times magnitude capped at 1. A stick at (0.3, 0.4) keeps its length of
				// 0.5, while keyboard (1, 1) becomes about (0.707, 0.707). While vaulting, rolling
				// or burning the previous axis is kept.
				currentAxis = new Vector2 (ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_AXIS_X), ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_AXIS_Y)).normalized * Mathf.Min(axisMagnitude, RUNNING_THRESHOLD * 2);
			}

			// For example, with a lock of (1, 0), input x of 0.8 is zeroed, -0.8 passes, and 0.05
			// releases the lock on x.
			if (lockDirectionUntilRelease != Vector2.zero) {
				if (Mathf.Abs (currentAxis.x) < AFTERSTRANGLE_DUCK_COOLDOWN) {
					lockDirectionUntilRelease.x = 0;
				} else {
					if (lockDirectionUntilRelease.x * currentAxis.x > 0) {
						currentAxis.x = 0;
					}
				}

				if (Mathf.Abs (currentAxis.y) < AFTERSTRANGLE_DUCK_COOLDOWN) {
					lockDirectionUntilRelease.y = 0;
				} else {
					if (lockDirectionUntilRelease.y * currentAxis.y > 0) {
						currentAxis.y = 0;
					}
				}
			}

			// The walk button (if mapped) or ForceWalk halves the axis, so a full stick gives 0.5.
			if ((!string.IsNullOrEmpty (ControlNames.CONTROLLERNAME_SPEED_MODIFIER) && 
				ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_SPEED_MODIFIER)) ||
				ForceWalk) {
				currentAxis *= SPEED_ALT_MODIFIER;
			} 

			// Joypads use the Strangle button; keyboard players use Duck for the same action.
			if ((ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_STRANGLE) && ControlNames.UsedSuffix != ControlInterfaceNames.SUFFIX_KEYBOARD)
				|| (ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.UsedSuffix == ControlInterfaceNames.SUFFIX_KEYBOARD)) {
				if (!LockMovement) {
					if (timer_duckingPressingTime == 0) {
						GameCharacter enemyInRange = null;
						// Takes the first living enemy within reach in FindGameObjectsWithTag
						// order, not the nearest one.
						foreach (GameObject g in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY)) {
							GameCharacter enemy = g.GetComponent<GameCharacter> ();
							if (enemy != null && enemy.Health != null && enemy.Health.HitPoints > 0) {
								float distance = ((Vector2)enemy.CharacterInput.FootPosition - (Vector2)FootPosition).magnitude;
								if (distance <= FootRadius * STRANGLE_DISTANCE_CHECK_MULTIPLIER) {
									enemyInRange = enemy;
									break;
								}
							}
						}
						// Only AI enemies that allow instant kills and aren't invulnerable can be
						// strangled, pushed or answer with a refusal.
						if (enemyInRange != null && enemyInRange.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && enemyInRange.Health.AllowInstantKill && !enemyInRange.Health.Invulnerable) {
							GameCharacter myGameCharacter = GetComponent<GameCharacter>();
							// The enemy counts as knowing about this character once its awareness
							// entry for this GameCharacter reaches 0.9.
							bool playerKnown = myGameCharacter != null && enemyInRange.CharacterInput.AIBrain != null &&
								enemyInRange.CharacterInput.AIBrain.AwarnessMap.ContainsKey (myGameCharacter.GetInstanceID()) && enemyInRange.CharacterInput.AIBrain.AwarnessMap [myGameCharacter.GetInstanceID()] >= 0.9f;
					
							// Unaware enemies are strangled. Aware, pushable enemies are shoved
							// when no push is running. Anything else makes the enemy say a refusal
							// quote.
							if (playerKnown == false) {
								if (!IsStrangling) {
									StartCoroutine (HandleStrangle_ (enemyInRange));
								}
							} else if (pushAmount == Vector2.zero && enemyInRange.CharacterInput.Pushable) {
								Animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Push);
								// Stored here so Update won't start another push until this push
								// vector is cleared.
								pushAmount = (Vector2)enemyInRange.transform.position - (Vector2)transform.position;
								PushCharacter (enemyInRange, pushAmount.normalized * PUSHING_STRENGTH, 0.33f);
							} else {
								int randomCharId = 3;
								// Random.Range with ints excludes the maximum, so the index is 0
								// to 2 and the key ends in -00, -01 or -02.
								int randomQuoteNumber = UnityEngine.Random.Range (0, randomCharId);
								string quoteID = string.Format ("quote_strangled_deny-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
								enemyInRange.CharacterInput.SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 1.5f);
							}
							// Keeps the same press from also ducking the player during the next
							// 0.1 s.
							timer_duckingDelay = AFTERSTRANGLE_DUCK_COOLDOWN;
						}
					}
					// A non-zero hold time blocks another strangle or push until the button is
					// released.
					timer_duckingPressingTime += Time.deltaTime;
				}
			} else if ((ControlNames.RewiredPlayer.GetButtonUp (ControlNames.CONTROLLERNAME_STRANGLE) && ControlNames.UsedSuffix != ControlInterfaceNames.SUFFIX_KEYBOARD)
				|| (ControlNames.RewiredPlayer.GetButtonUp (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.UsedSuffix == ControlInterfaceNames.SUFFIX_KEYBOARD)) {
				timer_duckingPressingTime = 0;
			}
			#region Handling aimcursor interface, reloading states etc
			// ========================================

			if (aimCrosshair != null) {
				// Hides and locks the OS cursor every frame while a crosshair exists.
				if (Cursor.visible || Cursor.lockState != CursorLockMode.Locked) {
					Cursor.visible = false;
					Cursor.lockState = CursorLockMode.Locked;
				}

				// Free and Locked start each frame from zero. Sticky keeps adding up until the
				// unlock threshold is passed.
				if (CursorLock != AimCursorLock.Sticky) {
					mouseDelta = Vector3.zero;
				}

				if (ControlNames.ControllerMode == ControlInterfaceNames.ControllerClass.KeyboardMouse) {
					// Mouse input moves the crosshair by look axis * deltaTime * the mouse speed
					// setting.
					mouseDelta += new Vector3 (ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_LOOK_X), ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_LOOK_Y), 0) * Time.deltaTime * GameSettings.AIMCURSOR_SPEED_MOUSE;
				} else {
					// Joypad input is also scaled by the ramp factor, using the value from before
					// this frame's increase.
					mouseDelta += new Vector3 (ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_LOOK_X), ControlNames.RewiredPlayer.GetAxis (ControlNames.CONTROLLERNAME_LOOK_Y), 0) * Time.deltaTime * GameSettings.AIMCURSOR_SPEED_JOYPAD * mouseDeltaAcceleration;
					// The ramp grows by (acceleration setting + current factor) * deltaTime, so it
					// speeds up as it rises. It is capped at 1 and falls back to 0.1 when there is
					// no look input.
					mouseDeltaAcceleration += (GameSettings.AIMCURSOR_ACCELERATION_JOYPAD + mouseDeltaAcceleration) * Time.deltaTime;
					if (mouseDeltaAcceleration > 1) {
						mouseDeltaAcceleration = 1;
					}
					if (mouseDelta.magnitude == 0) {
						mouseDeltaAcceleration = 0.1f;
					}
				}

				// Clamps the delta so the crosshair can't leave the camera view. For example,
				// crosshair x 9.8, view max 10 and delta 0.5 become a delta of 0.2.
				Bounds orthographicBounds = GraphicsHelper.OrthographicBounds (Camera.main);
				if (CursorLock != AimCursorLock.Sticky) {
					if (aimCrosshair.transform.position.x + mouseDelta.x < orthographicBounds.min.x) {
						mouseDelta.x = orthographicBounds.min.x - aimCrosshair.transform.position.x;
					} else if (aimCrosshair.transform.position.x + mouseDelta.x > orthographicBounds.max.x) {
						mouseDelta.x = orthographicBounds.max.x - aimCrosshair.transform.position.x;
					}

					if (aimCrosshair.transform.position.y + mouseDelta.y < orthographicBounds.min.y) {
						mouseDelta.y = orthographicBounds.min.y - aimCrosshair.transform.position.y;
					} else if (aimCrosshair.transform.position.y + mouseDelta.y > orthographicBounds.max.y) {
						mouseDelta.y = orthographicBounds.max.y - aimCrosshair.transform.position.y;
					}
				}

				// With the gun drawn and almost no look input, a crosshair that drifted inside the
				// 0.5 ring is pushed out along its direction: local (0.2, 0) becomes (0.5, 0).
				if ((aimCrosshair.transform.localPosition + mouseDelta).magnitude < CROSSHAIR_CIRCLE_DISTANCE_RADIUS && mouseDelta.magnitude < AI_VISION_CONE_ACTIVATION_VALUE && GunDrawn) {
					aimCrosshair.transform.localPosition = aimCrosshair.transform.localPosition.normalized * CROSSHAIR_CIRCLE_DISTANCE_RADIUS;
				}

				switch (CursorLock) {
				case AimCursorLock.Locked:
					mouseDelta = Vector2.zero;						// lock on position
					break;
				case AimCursorLock.Sticky:
					// Aim-assist strength from the settings for the active controller class; it
					// scales the unlock threshold below.
					float aimAssistForceMagnitude = (ControlNames.ControllerMode == ControlInterfaceNames.ControllerClass.KeyboardMouse ? GameSettings.AIM_ASSIST_GLOBAL_VALUE_KEYBOARD : GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD);
					timer_cursorLock += Time.deltaTime;				// immediatedly return the crosshair to where the character center is
					// Returning the cursor in Sticky recenters the crosshair. It also loads a
					// delta that points back toward the character and is long enough to pass the
					// unlock test once 0.25 s have passed.
					if (ControlNames.CONTROLLERNAME_CURSOR_RETURN != null && ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_CURSOR_RETURN)) {
						mouseDelta = (this.transform.position - this.aimCrosshair.transform.position).normalized * (CROSSHAIR_CIRCLE_DISTANCE_RADIUS * 3.57f * aimAssistForceMagnitude + 1);
						aimCrosshair.transform.localPosition = Vector3.zero;
						aimCrosshair.GetComponent<UI_PlayerAimScope> ().ClearAssistedAimTarget ();
					}

					// Unlocks once Sticky has lasted 0.25 s and the accumulated delta exceeds 0.5
					// * 3.57 * strength * 0.5. The setter clears delta and timer, and the joypad
					// ramp restarts at 0.25.
					if (timer_cursorLock >= AI_VISION_HEAD_OFFSET && mouseDelta.magnitude > CROSSHAIR_CIRCLE_DISTANCE_RADIUS * 3.57f * aimAssistForceMagnitude * 0.5f) {
						CursorLock = AimCursorLock.Free;
						mouseDelta = Vector3.zero;
						mouseDeltaAcceleration = AI_VISION_HEAD_OFFSET;
					}
					break;
				default:
					// In Free mode the return button recenters the crosshair. Locked skips this
					// case, so it neither moves nor recenters.
					if (ControlNames.CONTROLLERNAME_CURSOR_RETURN != null && ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_CURSOR_RETURN)) {
						mouseDelta = Vector2.zero;
						aimCrosshair.transform.localPosition = Vector3.zero;
					}
					aimCrosshair.transform.localPosition += mouseDelta;
					break;
				}

				// aimAngle in radians from the character's transform to the crosshair's world
				// position; animator looking axes and AI-free firing use it.
				aimAngle = Mathf.Atan2 (aimCrosshair.position.y - this.transform.position.y, aimCrosshair.position.x - this.transform.position.x);
			}

			// Fires while the trigger is held and fireLock is off, or without input while a burst
			// is running. fireLock clears only when the trigger is released with no burst left, or
			// when a draw finishes.
			if (GunDrawn) {
				if ((!fireLock && (ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_FIRE_GUN) || ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_FIRE_GUN) > 0)) || (burstCount >= 0 && burstCount < weaponData.burstCount)) {
					FireGun ();
				} else if (fireLock && !ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_FIRE_GUN) && ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_FIRE_GUN) == 0 && burstCount < 0) {
					fireLock = false;
				}
			} else {
				// With the gun holstered, a trigger press draws it instead of firing.
				if (!fireLock && (ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_FIRE_GUN) || ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_FIRE_GUN) > 0)) {
					if (weaponData != null) {
						DrawGun (null);
					}
				}
			}

			// A pending Shoot trigger blocks throwing in the same frame.
			if (ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_THROW) && !Animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.Shoot)) {
				Throw ();
			}

			// Human covers are kept only while duck is held, so releasing duck also resets the
			// cover overlay color.
			if (registeredCovers.Count > 0 && 
				!ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_DUCK) != 1f) {
				ClearRegisteredCovers ();
			}
			#endregion handling interface (moved to animator)

			#region Stop sidekick going offscreen
			// ========================================
			if (PlayerSidekickSpawner.CurrentSidekick != null && currentAxis != Vector2.zero) {
				// Runs only while a sidekick exists and this character is moving. It zeroes each
				// axis that would push the foot circle past the camera edge, and the sidekick
				// stops FootRadius earlier.
				Bounds orthographicBounds = GraphicsHelper.OrthographicBounds (Camera.main);
				float stopTolerance = 0;
				if (CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK)) {
					stopTolerance = FootRadius;
				}
				// For example, with view min x -10, foot x -9.7 and FootRadius 0.3, the left edge
				// of the foot reaches -10, so leftward input is zeroed.
				if ((currentAxis.x < 0 && FootPosition.x - FootRadius <= orthographicBounds.min.x + stopTolerance) || 
					(currentAxis.x > 0 && FootPosition.x + FootRadius >= orthographicBounds.max.x - stopTolerance)) {
					currentAxis.x = 0;
				} else if (currentAxis.x != 0 && CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK) && PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror != null) {
					if (currentAxis.x > 0) {
						if (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror.FootPosition.x < orthographicBounds.min.x) {
							currentAxis.x = 0;
						}
					} else {
						if (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror.FootPosition.x > orthographicBounds.max.x) {
							currentAxis.x = 0;
						}
					}
				} 
				if ((currentAxis.y < 0 && FootPosition.y - FootRadius <= orthographicBounds.min.y + stopTolerance) || 
					(currentAxis.y > 0 && FootPosition.y + FootRadius >= orthographicBounds.max.y - stopTolerance)) {
					currentAxis.y = 0;
				} else if (currentAxis.y != 0 && CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK) && PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror != null) {
					if (currentAxis.y > 0) {
						if (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror.FootPosition.y < orthographicBounds.min.y) {
							currentAxis.y = 0;
						}
					} else {
						if (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.characterToMirror.FootPosition.y > orthographicBounds.max.y) {
							currentAxis.y = 0;
						}
					}
				}
			}
			#endregion Stop sidekick going offscreen
			break;
			
		case ControllerMode.AI:
			// An AI without a brain produces no movement or actions this frame.
			if (AIBrain == null) {
				break;
			}
			// Path following runs first, so the behaviour-based halving below applies to this
			// frame's waypoint direction.
			ExecuteAIMovement ();

			#region Vision calculations
			// ========================================
			if (!Blind) {
				// CalculateAIVision falls back to the player when the sidekick tag finds nothing.
				CalculateAIVision (AIVisionSidekickSwitch ? Globals.TagDictionary.PLAYER_SIDEKICK : null);
				AIVisionSidekickSwitch = !AIVisionSidekickSwitch;
			}
			#endregion Vision calculations

			if (AIBrain.MovementBehaviour == MovementBehaviours.Roam ||
				AIBrain.MovementBehaviour == MovementBehaviours.LookForCover ||
				AIBrain.MovementBehaviour == MovementBehaviours.ReturnFromSeek ||
				AIBrain.MovementBehaviour == MovementBehaviours.Patrol) {
				currentAxis *= SPEED_ALT_MODIFIER;
			}

			if (!GunDrawn) {
				if (AIActionParameters.drawGun) {
					DrawGun (null);
				}
			}

			// Looks up the player every frame. A sidekick that this AI rates at 0.9 or more and
			// that is closer takes the player's place as the target for aiming and shooting.
			if (GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER) != null) {
				GameCharacter player = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER).GetComponent<GameCharacter> ();
				float targetAwarnessLevel = 0;
				if (_aibrain.AwarnessMap.ContainsKey (player.GetInstanceID ())) {
					targetAwarnessLevel = _aibrain.AwarnessMap [player.GetInstanceID ()];
				}

				if (GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK) != null) {
					 GameCharacter sidekick = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<GameCharacter> ();
					if (_aibrain.AwarnessMap.ContainsKey (sidekick.GetInstanceID ()) && _aibrain.AwarnessMap [sidekick.GetInstanceID ()] >= 0.9f) {
						if ((transform.position - player.transform.position).sqrMagnitude > (transform.position - sidekick.transform.position).sqrMagnitude) {
							player = sidekick;
							targetAwarnessLevel = _aibrain.AwarnessMap [sidekick.GetInstanceID ()];
						}
					}
				}
					
				// Not alarmed or gun away: the AI faces its last idle direction, or its look
				// target while seeking without a path. Alarmed: the first frame only sets
				// AILookTarget and aiming starts the next frame.
				if (!GunDrawn || targetAwarnessLevel < 0.9f) {
					if (AIBrain == null || AIBrain.MovementBehaviour != MovementBehaviours.SeekEnemy || AIBrain.CurrentMovementPath != null) {
						aimAngle = Mathf.Atan2 (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y), animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X));
					} else if (AILookTarget != null) {
						aimAngle = Mathf.Atan2 (AILookTarget.position.y - this.transform.position.y, AILookTarget.position.x - this.transform.position.x);
					}
				} else {
					if (AILookTarget == null || AILookTarget != player.transform) {
						AILookTarget = player.transform;
					} else if (GameSettings.DIFFICULTY < GameSettings.DifficultyLevel.HARDEST_LV1 || AILookTarget != player.transform) {
						aimAngle = Mathf.Atan2 (AILookTarget.position.y - this.transform.position.y, AILookTarget.position.x - this.transform.position.x);
					} else {
						aimAngle = Mathf.Atan2 (player.CharacterInput.coarseCollider.bounds.center.y - transform.position.y, player.CharacterInput.coarseCollider.bounds.center.x - transform.position.x);
					}
				}
				// Holsters once awareness falls below 0.75, unless the brain asks for the gun or
				// gun drawing is locked.
				if (GunDrawn && targetAwarnessLevel < 0.75f && !_AIActionParameters.drawGun && !LockGunDraw) {
					HolsterGun (null);
				}

				// Shooting needs awareness of at least 0.9 and a ready weapon-layer state
				// (standing or crouched).
				if (AIActionParameters.shoot || AIActionParameters.probeShoot) {
					if (targetAwarnessLevel >= 0.9f) {
						if (animator.GetCurrentAnimatorStateInfo(AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady || 
							animator.GetCurrentAnimatorStateInfo(AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady_Crouch) {
							// A weapon with maxAmmo 0 is never treated as empty here, matching the
							// 999 shown to the animator.
							if (AmmoCount > 0 || (WeaponData != null && WeaponData.maxAmmo == 0)) {
								bool playerInLineOfFire = false;
								if (weaponData != null) {
									// A ranged weapon fires whenever this AI is on screen. Melee
									// weapons, or AIs off screen, need the target within weapon
									// range.
									if (GraphicsHelper.OrthographicBounds (Camera.main).Contains (FootPosition) && weaponData.bulletType != BulletManager.BulletType.Melee && weaponData.bulletType != BulletManager.BulletType.MeleeInstantKill) {
										playerInLineOfFire = true;
									} else {
										float distance = ((Vector2)player.transform.position - (Vector2)transform.position).magnitude;
										if (distance < weaponData.range) {
											playerInLineOfFire = true;
										}
									}
								}
								if (playerInLineOfFire) {
									if (!_AIActionParameters.probeShoot) {	
										// If a throwable is held, about half the time the AI tries
										// to throw instead. It only throws at targets between 2
										// units and the throwable's range, and only after having
										// been on screen; otherwise it shoots.
										if (ThrowableWeapon != null && 
											UnityEngine.Random.Range (0, 100) < 50) {
											float distance = ((Vector2)FootPosition - (Vector2)player.CharacterInput.FootPosition).magnitude;
											if (distance > 2 && distance < ThrowableWeapon.range && EverEnteredScreen) {
												Throw ();
											} else {
												FireGun ();
											}
										} else {
											FireGun();
										}
									} else {
										// probeShoot aims without firing and is dropped only once
										// awareness is exactly 1.
										if (targetAwarnessLevel == 1) {
											_AIActionParameters.probeShoot = false;
										}
									}
									// The shoot request is used up after one attempt, even if
									// FireGun found the weapon layer busy.
									_AIActionParameters.shoot = false;
								} else {
									// A melee weapon out of range drops the request instead of
									// keeping it.
									if (WeaponData.bulletType == BulletManager.BulletType.Melee || WeaponData.bulletType == BulletManager.BulletType.MeleeInstantKill) {
										_AIActionParameters.shoot = false;
									}
								}
							} else {
								if (weaponData != null) {
									// Empty magazine: the reload animation and sound start.
									// Without a gun the AI may only throw.
									animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Reload);
									AudioHelper.PlaySoundAttached (weaponData.sound_reload, gameObject);
								} else {
									if (ThrowableWeapon != null) {
										// throw
										float distance = ((Vector2)FootPosition - (Vector2)player.CharacterInput.FootPosition).magnitude;
										if (distance > 2 && distance < ThrowableWeapon.range && EverEnteredScreen) {
											Throw ();
											_AIActionParameters.shoot = false;
										}
									}
								}
							}
						}
					}
				}

				// AI covers are kept only while the brain asks to duck.
				if (registeredCovers.Count > 0) {
					if (!AIActionParameters.duck) {
						ClearRegisteredCovers ();
					}
				}
				if (ForceWalk) {
					currentAxis *= CharacterInput.SPEED_ALT_MODIFIER;
				}
				// Detects behaviour transitions here because the brain changes MovementBehaviour
				// on its own; this class only sees the result a frame later.
				if (_aibrain.MovementBehaviour != lastBehaviour) {
					HandleBehaviourChange (lastBehaviour, AIBrain.MovementBehaviour, targetAwarnessLevel);
				}

				lastBehaviour = _aibrain.MovementBehaviour;
			}
			// After 0.5 s without progress the AI stops. From the first path point it skips ahead
			// one point. Further along, a Roam patrol skips a point and any other behaviour drops
			// its path: LookForCover becomes KeepCover, everything else becomes DefendPosition.
			if (timer_stuckTime >= 0.5f) {
				// Zeroing the axis sends the shared code below into its no-movement branch, which
				// resets timer_stuckTime, so each stuck episode is handled once.
				currentAxis = Vector2.zero;
				if (_aibrain.CurrentMovementPath != null) {
					if (AIPathExecutionPoint == 0) {
						AIPathExecutionPoint++;
					} else {
						if (_aibrain.MovementBehaviour != MovementBehaviours.Roam) {
							_aibrain.ResetCurrentPath ();
							if (_aibrain.MovementBehaviour == MovementBehaviours.LookForCover) {
								_aibrain.MovementBehaviour = MovementBehaviours.KeepCover;
							} else {
								_aibrain.MovementBehaviour = MovementBehaviours.DefendPosition;
							}
						} else {
							AIPathExecutionPoint++;
						}
					}
				}
			}

			break;
		}
		// Applies to every mode, including scripted and idle characters.
		if (IsStrangling || LockMovement) {
			currentAxis = Vector2.zero;
		}

		// Velocity is the axis times speed times a state multiplier, with the vertical part scaled
		// by 0.75; for example an axis of (0, 1) at speed 2 gives (0, 1.5). Ducked states use
		// multiplier 0.
		if (currentAxis != Vector2.zero) {
			float speedMultiplier = 1f;
			int currentState = animator.GetCurrentAnimatorStateInfo (0).shortNameHash;

			if (currentState == AnimatorHashes.CharacterAnimator.States.Rolling) {
				speedMultiplier = ROLLING_MULTIPLIER;
			} else if (currentState == AnimatorHashes.CharacterAnimator.States.Vaulting) {
				speedMultiplier = VAULTING_MULTIPLIER;
			} else if (animator.GetCurrentAnimatorStateInfo (0).tagHash == AnimatorHashes.CharacterAnimator.Tags.Ducking) {
				speedMultiplier = 0;
			}

			GetComponent<Rigidbody2D> ().velocity = new Vector2 (currentAxis.x, currentAxis.y * 0.75f) * speed * speedMultiplier;
			// A human moving faster than 0.125 with a weapon but a holstered gun draws it
			// automatically.
			if (currentMode == ControllerMode.HumanPlayer && !GunDrawn && weaponData != null && animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed) > 0.125f) {
				DrawGun (null);
			}
			// LastPosition still holds last frame's foot, so this counts time while the same input
			// produces no movement.
			if (currentAxis == lastCurrentAxis && LastPosition == FootPosition) {
				timer_stuckTime += Time.deltaTime;
			} else {
				timer_stuckTime = 0;
			}


		} else {
			// No input: the Rigidbody stops and any stuck time is forgotten.
			GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
			timer_stuckTime = 0;
		}

		if (pushed) {
			// While pushed, the decaying push vector replaces the input velocity, with the same
			// 0.75 vertical scaling.
			GetComponent<Rigidbody2D> ().velocity = new Vector2 (pushAmount.x, pushAmount.y * 0.75f);
			currentAxis = Vector2.zero;
			pushAmount *= 1 - PUSHING_DECAY * Time.deltaTime;
			// The push ends once both components are 0.4 or less, because the decay alone never
			// reaches zero.
			if (Mathf.Abs (pushAmount.x) <= 0.4f && Mathf.Abs (pushAmount.y) <= 0.4f) {
				pushAmount = Vector2.zero;
				pushed = false;
			}
		}

		lastCurrentAxis = currentAxis;

		if (movementBumper != null) {
			// CeilToInt(|x|) is 1 for any non-zero x and 0 for none. The bumper shifts a full
			// FootRadius + radius toward the horizontal movement, or sits centred when there is
			// none.
			movementBumper.offset = new Vector2 (Mathf.CeilToInt (Mathf.Abs (currentAxis.x)) * Mathf.Sign (currentAxis.x) * (FootRadius + movementBumper.radius), movementBumper.offset.y);
		}

		#region New vault handling method
		// A vault starts only when the animator reports CanVault, the axis is nearly full (above
		// 0.9) and no vault is running.
		if (animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Movement).shortNameHash == AnimatorHashes.CharacterAnimator.States.CanVault &&
		    currentAxis.magnitude > 0.9f && !handlingVault) {
			bool vaultRequested = false;
			CoverObject vaultingCover = null;
			List<CoverObject> vaultedCovers = new List<CoverObject> ();
			float closestVaultingCoverDistance = float.MaxValue;
			foreach (CoverObject cover in registeredCovers) {

				float distance;

				// CanBeVaultedBy also returns how far the cover is; the loop keeps the vaultable
				// cover with the smallest value.
				bool canBeVaulted = cover.CanBeVaultedBy (this, out distance);
				vaultRequested = vaultRequested || canBeVaulted;
				if (vaultRequested == true && canBeVaulted && Mathf.Abs (distance) < closestVaultingCoverDistance) {
					vaultingCover = cover;
					closestVaultingCoverDistance = distance;
				}
			}
			if (vaultRequested == true) {
				// All registered covers are passed, not only the chosen one, so HandleVault_
				// disables collisions with every foot area the character might cross.
				foreach (CoverObject cover in registeredCovers) {
					vaultedCovers.Add (cover);
				}
				handlingVault = true;
				StartCoroutine (HandleVault_ (vaultingCover, vaultedCovers));
			}
		}
		#endregion New vault handling method
		if (movementVectorPoint != null) {
			// The marker sits at a local offset equal to the axis; OnCollisionEnter2D reads it as
			// the roll heading.
			movementVectorPoint.transform.localPosition = currentAxis;
		}

		if (characterToMirror != null) {
			// Flags are copied before the animator update so locks take effect this frame.
			_MirrorCharacterFlags (characterToMirror);
		}
		// Order matters: UpdateAnimatorParameters resets SpeedMultiplier to 1, then
		// UpdateGraphicsRenderer may set it to -1 for backwards walking.
		UpdateAnimatorParameters ();
		UpdateGraphicsRenderer ();

		if (cameraTarget != null) {
			// Needs an aimCrosshair whenever a CameraTarget with a map renderer is enabled.
			if (cameraTarget.enabled && cameraTarget.mapRenderer != null) {
				Vector3 targetCenter = Vector3.zero;
				if (PlayerSidekickSpawner.CurrentSidekick == null || PlayerSidekickSpawner.CurrentSidekick.Health.HitPoints <= 0 || PlayerSidekickSpawner.CurrentSidekick.CharacterInput.currentMode == ControllerMode.ScriptControlled) {
					// Solo: the camera aims halfway from the character to its crosshair.
					targetCenter = ((Vector2)aimCrosshair.transform.position - (Vector2)transform.position) * 0.5f;
				} else {
					Vector2 vector1 = aimCrosshair.transform.position - transform.position;
					Vector2 vector2 = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.aimCrosshair.transform.position - PlayerSidekickSpawner.CurrentSidekick.transform.position;
					float angle = Vector2.Angle (vector1, vector2);
					// With a live, non-scripted sidekick the midpoint of both crosshairs is used.
					// It is scaled by 0.5 when both aim vectors point the same way (cos 1), rising
					// to 1 when they are 90° or more apart (cos clamped to 0).
					float angleRadio = Mathf.Max (0, Mathf.Cos (angle * Mathf.Deg2Rad));
					Vector2 meanCrosshairPos = aimCrosshair.transform.position + (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.aimCrosshair.transform.position - aimCrosshair.transform.position) * 0.5f;
					targetCenter = (meanCrosshairPos - (Vector2)transform.position) * (0.5f + 0.5f * (1 - angleRadio));
				}

				if (targetCenter.magnitude > MAX_CAMERA_DISTANCE) {
					targetCenter = targetCenter.normalized * MAX_CAMERA_DISTANCE;
				}

				cameraTarget.Target = transform.position + targetCenter;
			}
		}

		// Saved last, so next frame's stuck check and CurrentSpeed measure this frame's movement.
		LastPosition = FootPosition; 
	}

	#region Weapon handling methods
	// ========================================
	/// <summary>
	/// Swaps to the gun even if the player wasn't holding one before. Callback for finished swap animation.
	/// </summary>
	public void DrawGun (System.Action OnAnimationFinished = null, bool skipAnimation = false)
	{
		// Acts only from GunHolstered, and only if gun drawing isn't locked and the character
		// isn't strangling. Otherwise the call does nothing and the callback never runs.
		if (animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunHolstered &&
			!LockGunDraw && !IsStrangling) {
			if (!skipAnimation) {
				animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.DrawGun);
			} else {
				// The immediate variant uses a separate trigger, and DrawGun_ then waits a single
				// frame instead of for GunReady.
				animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.DrawGunImmediately);			
			}
			StartCoroutine (DrawGun_ (OnAnimationFinished, true, skipAnimation));
		}
	}

	/// <summary>
	/// Swaps to the melee mode from the gun mode. Callback for finished swap animation.
	/// </summary>
	public void HolsterGun (System.Action OnAnimationFinished = null, bool skipAnimation = false)
	{
		// Fires the same DrawGun trigger that drawing uses, or DrawGunImmediately when skipping
		// the animation.
		if (!skipAnimation) {
			animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.DrawGun);
		} else if (skipAnimation) {
			animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.DrawGunImmediately);			
		} else {
			return;
		}
		// The callback coroutine runs only when the gun is in the standing GunReady state at the
		// moment of the call.
		if (GunReady) {
			StartCoroutine (DrawGun_ (OnAnimationFinished, false, false));
		}
	}

	/// <summary>
	/// Waits until the weapon layer reaches GunReady (drawing) or GunHolstered (holstering), or one
	/// frame when skipping. It then clears fireLock so the first trigger press after a draw can
	/// fire, and invokes the callback.
	/// </summary>
	private IEnumerator DrawGun_ (System.Action OnAnimationFinished, bool drawOrHolster, bool skipAnimation)
	{
		if (!skipAnimation) {
			while ((drawOrHolster && !GunReady) ||
				   (!drawOrHolster && animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Weapon).shortNameHash != AnimatorHashes.CharacterAnimator.States.GunHolstered)) {
				yield return null;
			}
		} else {
			yield return null;
		}
		fireLock = false;
		if (OnAnimationFinished != null) {
			OnAnimationFinished.Invoke ();
		}
	}
		
	/// <summary>
	/// Set after a non-automatic shot so holding the trigger fires once; Update clears it on
	/// release.
	/// </summary>
	private bool fireLock = false;

	/// <summary>
	/// Shoot from the gun and move it randomly by aimPrecision value
	/// </summary>
	public void FireGun ()
	{
		// Needs the weapon layer fully weighted and in a ready state. Calls that arrive while the
		// layer is in Shooting fail here, so holding the trigger fires once per animation cycle.
		if (animator.GetLayerWeight (2) == 1 && (animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady || animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady_Crouch)) {

			// Semi-automatic weapons lock the trigger until it is released; a null weapon doesn't
			// lock.
			fireLock = weaponData != null && !weaponData.allowAutomatic;
			// Shooting while ducked with ammo holds off ducking for 0.2 s. Firing empty plays the
			// no-ammo sound, but the Shoot animation still starts.
			if (IsDucking && animator.GetInteger (AnimatorHashes.CharacterAnimator.Parameters.AmmoCount) > 0) {
				// shooting while ducked delay setup
				timer_duckingDelay = 0.2f;
			} else if (animator.GetInteger(AnimatorHashes.CharacterAnimator.Parameters.AmmoCount) <= 0 && weaponData != null) {
				AudioHelper.PlaySound (weaponData.sound_noAmmo, transform.position);
			}

			// The weapon's animationDelay is the normalized time of the shoot animation at which
			// the bullet leaves.
			StartCoroutine (FireGun_ (weaponData != null ? weaponData.animationDelay : 0));
		}
	}

	/// <summary>
	/// Throw molotov etc.
	/// </summary>
	public void Throw ()
	{
		// Throwing uses the same ready states as firing, and the count comes from the animator's
		// ThrowableCount, not a field.
		if (animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady || animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady_Crouch) {
			if (ThrowableWeapon != null && animator.GetInteger (AnimatorHashes.CharacterAnimator.Parameters.ThrowableCount) > 0) {
				// Throw delay setup
				if (IsDucking) {
					// Throwing while ducked holds off ducking for 0.1 s.
					timer_duckingDelay = AFTERSTRANGLE_DUCK_COOLDOWN;
				}
				StartCoroutine (Throw_ ());
			}
		}
	}

	/// <summary>
	/// Two frames pass after the trigger so the weapon layer can reach Shooting. The loop then
	/// fires once when the normalized time passes the shoot moment. If the layer leaves Shooting
	/// first, no bullet, sound or ammo use happens.
	/// </summary>
	private IEnumerator FireGun_ (float animationPercentageShootMoment)
	{
		animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Shoot);
		yield return null;
		yield return null;

		int aimAngleIndex = 0;
		while (animator.GetLayerWeight (2) != 1 || animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.Shooting) {
			if (animator.GetCurrentAnimatorStateInfo (2).normalizedTime >= animationPercentageShootMoment) {
				aimAngleIndex = ExecuteFiring (); 
				break;
			}
			yield return null;
		}	

		if (weaponData != null) {
			if (weaponData.shellFX != SpriteFX.FXType.None) {
				// Shells are spawned only while still in Shooting. If the shell delay is later
				// than the shot, the coroutine waits for it.
				if (animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.Shooting) { // make sure again just to be 100%
					if (weaponData.shellDelay > 0 && weaponData.shellDelay > animationPercentageShootMoment) {
						while (animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.Shooting &&
						       animator.GetCurrentAnimatorStateInfo (2).normalizedTime < weaponData.shellDelay) {
							yield return null;
						}
					}
					// Shell position is the transform plus the facing's shell point, 0.15625
					// lower. Its height above the foot is scaled by (1 - z), so z 0.5 halves the
					// drawn height.
					Vector3 bulletShellPosition = this.transform.position + new Vector3 (weaponData.firePoints [aimAngleIndex].shellExpulsionPoint.x, weaponData.firePoints [aimAngleIndex].shellExpulsionPoint.y, 0) + Vector3.down * 0.15625f;
					float heightOffset = bulletShellPosition.y - FootPosition.y;
					heightOffset *= 1 - weaponData.firePoints [aimAngleIndex].shellExpulsionPoint.z;
					SpriteFX.SpawnEffect (weaponData.shellFX, gameObject, bulletShellPosition, heightOffset);
				}
			} 
		}

		// Burst bookkeeping: the first shot moves burstCount from -1 to 0, which tells Update to
		// keep firing. The last planned shot or an empty magazine sets it back to -1.
		if (weaponData != null && weaponData.burstCount > 0) {
			burstCount++;
			if (burstCount >= weaponData.burstCount - 1 || ammoCount_ <= 0) {
				burstCount = -1;
			}
		}
	}


	private IEnumerator Throw_ ()
	{
		animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Throw);
		// wait 
		yield return null;
		// Two frames let the Throw trigger reach the Throwing state before the throw point and its
		// timing are read.
		yield return null;

		// The facing index picks the throw point and the normalized time at which the object is
		// released.
		int aimAngleIndex = 0;
		Vector3 throwPoint = CalculateThrowablePoint (out aimAngleIndex);
		float animationPercentageShootMoment = ThrowableWeapon.throwPoints [aimAngleIndex].animationDelay;

		while (animator.GetLayerWeight (2) != 1 || animator.GetCurrentAnimatorStateInfo (2).shortNameHash == AnimatorHashes.CharacterAnimator.States.Throwing) {
			if (animator.GetCurrentAnimatorStateInfo (2).normalizedTime >= animationPercentageShootMoment) {
				if (ThrowableWeapon.audio_throw != null) {
					AudioHelper.PlaySound (ThrowableWeapon.audio_throw, transform.position);
				}
				// Recomputed at release because the facing may have changed during the wind-up.
				throwPoint = CalculateThrowablePoint (out aimAngleIndex);
				if (currentMode == ControllerMode.AI) {
					// An AI throws at the player's foot. If the sidekick is closer to the throw
					// point, it throws at the sidekick instead, looks at it and raises its own
					// awareness of the sidekick to at least 0.9.
					Vector3 targetPosition = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER).GetComponent<CharacterInput> ().FootPosition;
					if (PlayerSidekickSpawner.CurrentSidekick != null) {
						if ((throwPoint - targetPosition).sqrMagnitude > (PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootPosition - throwPoint).sqrMagnitude) {
							targetPosition = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootPosition;
							AILookTarget = PlayerSidekickSpawner.CurrentSidekick.transform;
							if (_aibrain != null && (!_aibrain.AwarnessMap.ContainsKey (PlayerSidekickSpawner.CurrentSidekick.GetInstanceID ()) || _aibrain.AwarnessMap [PlayerSidekickSpawner.CurrentSidekick.GetInstanceID ()] < 0.9f)) {
								_aibrain.AwarnessMap [PlayerSidekickSpawner.CurrentSidekick.GetInstanceID ()] = 0.9f;
							}
						}
					}
					SingletonMonoBehaviour<BulletManager>.instance.Throw (gameObject, throwPoint, targetPosition, 0, ThrowableWeapon.throwableType, coarseCollider);
				} else {
					// Human throws land at the crosshair; without a crosshair, at the look target;
					// with neither, nothing is thrown but a charge is still used.
					if (aimCrosshair != null) {
						SingletonMonoBehaviour<BulletManager>.instance.Throw (gameObject, throwPoint, aimCrosshair.transform.position, 0, ThrowableWeapon.throwableType, coarseCollider);
					} else if (AILookTarget != null) {
						SingletonMonoBehaviour<BulletManager>.instance.Throw (gameObject, throwPoint, AILookTarget.transform.position, 0, ThrowableWeapon.throwableType, coarseCollider);
					}
				}
				int throwableAmount = animator.GetInteger (AnimatorHashes.CharacterAnimator.Parameters.ThrowableCount);
				// The GameCheats infiniteMolotovs flag keeps the count unchanged.
				if (SingletonMonoBehaviour<GameCheats>.instance == null || !SingletonMonoBehaviour<GameCheats>.instance.infiniteMolotovs) {
					throwableAmount--;
				}
				animator.SetInteger (AnimatorHashes.CharacterAnimator.Parameters.ThrowableCount, throwableAmount);
				// When the last charge is used, the throwable is removed, and a human's inventory
				// slot is consumed for the player or sidekick.
				if (throwableAmount <= 0) {
					ThrowableWeapon = null;
					if (currentMode == ControllerMode.HumanPlayer) {
						SingletonMonoBehaviour<GameUI>.instance.root_Inventory.Consume (CompareTag (Globals.TagDictionary.PLAYER));
					}
				}
				break;
			}
			yield return null;
		}	
	}

	/// <summary>
	/// Internal firing used in FireGun_. Shooting alerts the enemies that can see or hear the shot.
	/// </summary>
	private int ExecuteFiring ()
	{
		#region Weapon handling
		// ========================================
		int aimAngleIndex;
		// The fire point and facing index come from the animator's looking axes, and the index is
		// returned for the shell spawn.
		Vector3 firePoint = CalculateFirePoint (out aimAngleIndex);
		Vector3 aimTargetPoint = Vector3.zero;
		if (aimCrosshair != null && aimCrosshair.gameObject.activeSelf) {
			aimTargetPoint = aimCrosshair.transform.position;
			// Burst shots after the first get a random offset per axis. Its range grows with
			// burstCount and the squared distance but is clamped to ±0.1: burstCount 2 at squared
			// distance 4 allows ±0.8, clamped to ±0.1.
			if (burstCount > 0) {		// burst bullet spread
				float multiplier = (aimTargetPoint - firePoint).sqrMagnitude;
				aimTargetPoint += new Vector3 (Mathf.Clamp (Random.Range (-burstCount * 0.1f * multiplier, burstCount * 0.1f * multiplier), -0.1f, 0.1f), Mathf.Clamp (Random.Range (-burstCount * 0.1f * multiplier, burstCount * 0.1f * multiplier), -0.1f, 0.1f), 0);
			}
		} else {
			// Without a visible crosshair the target point is one unit from the fire point along
			// aimAngle plus the precision-scaled error.
			aimTargetPoint = firePoint + Quaternion.Euler (0, 0, (aimAngle + (1 - aimPrecision) * Random.Range (-1f, 1f) * MAX_AIM_ERROR) * Mathf.Rad2Deg) * Vector3.right;

		}

		if (SingletonMonoBehaviour<BulletManager>.instance != null) {
			if (weaponData != null) {
				// Range is passed through PhysicsHelper.PerspectiveDistance with the aim angle
				// before BulletManager fires.
				SingletonMonoBehaviour<BulletManager>.instance.Fire (gameObject, firePoint, aimTargetPoint, PhysicsHelper.PerspectiveDistance (weaponData.range, aimAngle), weaponData.bulletType, coarseCollider, IgnoredCollidersWhenFiring, weaponData.ignoreInvulnerabilityWindow, weaponData.spreadMultiplier);
			}
		} else {
			Debug.LogWarning ("NO BULLET MANAGER FOUND!");
		}
		#endregion Weapon handling

		#region AI handling
		// ========================================
			GameObject player = null;
			// The shot alerts others about the target last seen through this character's cone, or
			// about the player when none was seen.
			if (!string.IsNullOrEmpty (AITargetTag)) {
				player = GameObject.FindGameObjectWithTag (AITargetTag);
			} else {
				player = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER);
			}
			GameCharacter pgc = null;
			if (player != null) {
				pgc = player.GetComponent<GameCharacter> ();
			}
			// Every other enemy with a brain that rates the target below 0.9 may react.
			foreach (GameObject g in GameObject.FindGameObjectsWithTag("Enemy")) {
				if (g != this.gameObject) {
					CharacterInput ci = g.GetComponent<CharacterInput> ();
					if (pgc != null && ci.AIBrain != null) {
						if (!ci.AIBrain.AwarnessMap.ContainsKey (pgc.GetInstanceID ()) || ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] < 0.9f) {
							Bounds b = GraphicsHelper.OrthographicBounds (Camera.main);
							float distance = (g.transform.position - firePoint).magnitude;
							// On-screen listeners that aren't deaf react. If this shooter is an AI
							// at 0.99 or more, a ranged shot copies its awareness and aims the
							// listener at the target. A melee hit copies it only to listeners
							// within their own weapon range.
							if (b.Contains (ci.FootPosition) || b.Contains ((Vector2)ci.transform.position)) {
								if (!ci.Deaf) {
									if (currentMode == ControllerMode.AI && AIBrain.AwarnessMap.ContainsKey (pgc.GetInstanceID ()) && AIBrain.AwarnessMap [pgc.GetInstanceID ()] >= 0.99f) {
										if (!ci.AIBrain.AwarnessMap.ContainsKey (pgc.GetInstanceID ()) || ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] < 0.75f) {
											if (weaponData.bulletType != BulletManager.BulletType.Melee && weaponData.bulletType != BulletManager.BulletType.MeleeInstantKill) {
												ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] = AIBrain.AwarnessMap [pgc.GetInstanceID ()];
												ci.SetAimTarget (pgc.transform.position);
											} else {
												if (ci.weaponData != null) {
													if ((ci.transform.position - transform.position).magnitude <= ci.weaponData.range ) {
														ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] = AIBrain.AwarnessMap [pgc.GetInstanceID ()];
													}
												}
											}
										}
									} else {
										// Otherwise (human shooter or a less certain AI) listeners
										// below 0.75 are raised to 0.75 and start looking toward
										// the target.
										if (!ci.AIBrain.AwarnessMap.ContainsKey (pgc.GetInstanceID ()) || ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] < 0.75f) {
											ci.suspectLookPosition = pgc.transform;
											ci.timer_suspectLookTimeout = CharacterInput.AI_VISION_SUSPECT_LOOK_TIMEOUT;
											ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] = 0.75f;
										}
									}
									// Every on-screen listener that isn't deaf restarts its look
									// timer toward the target, and a seeking brain recalculates
									// its seek timer.
									ci.suspectLookPosition = pgc.transform;
									ci.timer_suspectLookTimeout = CharacterInput.AI_VISION_SUSPECT_LOOK_TIMEOUT;
									if (ci.AIBrain.MovementBehaviour == MovementBehaviours.SeekEnemy) {
										ci.AIBrain.ExtendSeek (0.0f); // re-think the seek timer
									}
								}
							} else {
								// Off-screen listeners only react if they have been on screen
								// before and the shot falls within hearing distance along that
								// direction; they rise to 0.75.
								if (ci.EverEnteredScreen && !ci.Deaf) {
									Vector2 distVector = (Vector2)g.transform.position - (Vector2)firePoint;
									if (distance < PhysicsHelper.PerspectiveDistance (CharacterInput.AI_HEARING_DISTANCE, Mathf.Atan2 (distVector.y, distVector.x))) {
										if (!ci.AIBrain.AwarnessMap.ContainsKey (pgc.GetInstanceID ()) || ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] < 0.75f) {
											ci.suspectLookPosition = pgc.transform;
											ci.timer_suspectLookTimeout = CharacterInput.AI_VISION_SUSPECT_LOOK_TIMEOUT;
											ci.AIBrain.AwarnessMap [pgc.GetInstanceID ()] = 0.75f;
										}
									}
								}
							}
							// Any such listener within 6 units of the shot who has a weapon and
							// isn't deaf draws it, on screen or not.
							if (distance < 6f) {
								if (ci.weaponData != null && !ci.Deaf) {
									ci.DrawGun (null);
								}
							}
						}
					}
				}
			}
		#endregion AI handling - shooting a gun may spook the enemies


		if (weaponData != null && weaponData.sound_shoot.Length > 0) {
			AudioHelper.PlaySound (weaponData.sound_shoot, transform.position);
		}
		if (OnShoot != null) {
			OnShoot.Invoke ();
		}
		// Ammo can't go below 0. A weapon with maxAmmo 0 still decrements, but the animator is
		// always shown 999.
		AmmoCount--;
		if (AmmoCount < 0) {
			AmmoCount = 0;
		}

		return aimAngleIndex;
	}
	#endregion Weapon handling methods

	/// <summary>
	/// Picks one of the weapon's fire points by facing. The index is round((π - atan2(y, x)) /
	/// (π/4)) wrapped by the table length, so left is 0, up 2, right 4 and down 6 in an eight-entry
	/// table.
	/// </summary>
	public Vector3 CalculateFirePoint (out int aimAngleIndex)
	{
		if (WeaponData != null) {
			float x = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X);
			float y = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y);
			// Facing just above -π rounds to 8, which the modulo wraps back to 0, the same as
			// facing left.
			aimAngleIndex = Mathf.RoundToInt ((Mathf.PI - Mathf.Atan2 (y, x)) / (Mathf.PI / 4)) % WeaponData.firePoints.Length;
			Vector3 offset = new Vector3 (WeaponData.firePoints [aimAngleIndex].firePoint.x, WeaponData.firePoints [aimAngleIndex].firePoint.y, 0);
			return transform.position + offset;
		} else {
			aimAngleIndex = 0;
			return transform.position;
		}
	}

	/// <summary>
	/// Same lookup with quarter-turn steps: left 0, up 1, right 2, down 3, wrapped by the number of
	/// throw points.
	/// </summary>
	public Vector3 CalculateThrowablePoint (out int aimAngleIndex)
	{
		if (ThrowableWeapon != null) {
			float x = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X);
			float y = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y);
			aimAngleIndex = Mathf.RoundToInt ((Mathf.PI - Mathf.Atan2 (y, x)) / (Mathf.PI * 2 / 4)) % ThrowableWeapon.throwPoints.Length;
			Vector3 offset = new Vector3 (ThrowableWeapon.throwPoints [aimAngleIndex].throwPoint.x, ThrowableWeapon.throwPoints [aimAngleIndex].throwPoint.y, 0);
			return transform.position + offset;
		} else {
			aimAngleIndex = 0;
			return transform.position;
		}
	}

	#region AI handling
	// ========================================
	/// <summary>
	/// Sets the aim target where the player will attempt to shoot (with the shaking effect defined by the aimPrecision value)
	/// </summary>
	public void SetAimTarget (Vector2 target)
	{
		// A character with a crosshair moves it onto the target and keeps its z. Otherwise
		// aimAngle is aimed from the centre of the coarse collider.
		if (aimCrosshair != null) {
			aimCrosshair.transform.position = new Vector3 (target.x, target.y, aimCrosshair.transform.position.z);
		} else {
			Vector2 vector = (target - (Vector2)coarseCollider.bounds.center);
			aimAngle = Mathf.Atan2 (vector.y, vector.x);
		}
	}

	/// <summary>
	/// For the AI: Sets the look target transform.
	/// Temporary used for the player and his sidekick.
	/// </summary>
	/// <param name="target">Target.</param>
	public void SetAimTarget (Transform target)
	{
		// Without a crosshair the transform becomes AILookTarget, which Update's alarmed aiming
		// follows every frame.
		if (aimCrosshair != null) {
			aimCrosshair.transform.position = new Vector3 (target.position.x, target.position.y, aimCrosshair.transform.position.z);
		} else {
			AILookTarget = target;
		}
	}

	/// <summary>
	/// Gets the look target transform.
	/// </summary>
	/// <returns>The aim target.</returns>
	public Transform GetAimTarget ()
	{
		return AILookTarget;
	}

	#endregion AI handling

	/// <summary>
	/// 0 means a normal reload step. Any other value sets the ammo directly, and negative values
	/// become 0.
	/// </summary>
	public void ReloadGun (int forcedAmmoCount = 0)
	{	
		if (forcedAmmoCount == 0) {
			if (weaponData != null) {
				// Adds one reload step and clamps at maxAmmo: 4 ammo, 2 per click and a maximum of
				// 5 give 5.
				AmmoCount = Mathf.Clamp (AmmoCount + weaponData.bulletReloadedPerClick, 0, weaponData.maxAmmo);
			}
		} else {
			AmmoCount = Mathf.Max (0, forcedAmmoCount);
		}
	}

	/// <summary>
	/// Non-forced quotes need the character on screen and not muted.
	/// </summary>
	public void SayQuote (string quote, float duration = 2, bool force = false)
	{
		if (force || (GraphicsHelper.OrthographicBounds (Camera.main).Contains ((Vector2)transform.position) && !Mute)) {
			bool allowQuoting = true;

			PooledObject currentObject = SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner (gameObject);
			// One quote per speaker: a forced quote replaces the current one, while a normal quote
			// is dropped.
			if (currentObject != null) {
				if (force) {
					currentObject.DestroyPooled ();
				} else {
					allowQuoting = false;
				}
			}

			// A normal quote is refused once more than two quotes are showing, so at most three
			// show at a time unless forced.
			if (!force && SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetActiveInstances () > 2) {
				allowQuoting = false;
			}

			if (allowQuoting) {
				PooledObject currentWarning = SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.Balloons_Spotted.GetObjectByOwner (gameObject);
				// If this character's "spotted" balloon is showing, the quote waits until that
				// balloon is deactivated, then re-checks these conditions.
				if (currentWarning == null) {
					SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote (gameObject.GetComponent<GameCharacter> (), quote, duration);
				} else {
					StartCoroutine (SayQuoteAfterObjectDisable (quote, duration, currentWarning.gameObject));
				}
			}
		}
	}

	/// <summary>
	/// Pushes the character away from his registered cover (or his current position).
	/// Useful for AI that ducks behind the crates when pushed.
	/// </summary>
	/// <param name="character">The character to be pushed.</param>
	/// <param name="amount">Amount to push.</param>
	/// <param name="animPercentage">Animation percentage.</param>
	private void PushCharacter (GameCharacter character, Vector2 amount, float animPercentage)
	{
		// The pushing character runs the coroutine; the target only receives Push when the
		// animation reaches the given point.
		StartCoroutine (PushCharacter_ (character, amount, animPercentage));
	}

	private IEnumerator PushCharacter_ (GameCharacter character, Vector2 amount, float animPercentage)
	{
		// Waits for either pushing state on layer 2, then for the animation's normalized time to
		// reach animPercentage.
		while (animator.GetCurrentAnimatorStateInfo (2).shortNameHash != AnimatorHashes.CharacterAnimator.States.Pushing &&
			   animator.GetCurrentAnimatorStateInfo (2).shortNameHash != AnimatorHashes.CharacterAnimator.States.Pushing_NoGun) {
			yield return null;
		}
		while (animator.GetCurrentAnimatorStateInfo (2).normalizedTime < animPercentage) {
			yield return null;
		}

		character.CharacterInput.Push (amount);
		// The pushed character always speaks its quote, even off screen or muted.
		character.CharacterInput.SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + "quote_pushed-00"), 0.75f, true);
	}

	/// <summary>
	/// Starts pushing this character by the given vector
	/// </summary>
	public void Push (Vector2 amount)
	{
		// A zero vector clears the push instead of starting one.
		pushAmount = amount;
		pushed = amount != Vector2.zero;
	}

	/// <summary>
	/// Turns controller state into animator parameters each frame. Layer weights, movement speeds,
	/// ducking, reload requests, ammo and facing axes are all set here.
	/// </summary>
	private void UpdateAnimatorParameters ()
	{
		int weaponState = animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_WEAPON).shortNameHash;
		int movementState = animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash;
		// The weapon layer is fully on unless the gun is holstered or the character is rolling or
		// vaulting, and the no-weapon layer always gets the remaining weight.
		bool weaponLayerActive = weaponState != AnimatorHashes.CharacterAnimator.States.GunHolstered &&
			movementState != AnimatorHashes.CharacterAnimator.States.Rolling &&
			movementState != AnimatorHashes.CharacterAnimator.States.Vaulting;
		animator.SetLayerWeight (ANIMATOR_LAYER_WEAPON, weaponLayerActive ? 1 : 0);
		animator.SetLayerWeight (ANIMATOR_LAYER_NOWEAPON, 1 - animator.GetLayerWeight (ANIMATOR_LAYER_WEAPON));
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, currentAxis.magnitude);

		// CurrentSpeed is the foot's displacement since last frame divided by deltaTime (0.05
		// units at 1/60 s gives 3). AI in DefendPosition or StandStill keeps its previous value.
		if (AIBrain == null || (AIBrain.MovementBehaviour != MovementBehaviours.DefendPosition && AIBrain.MovementBehaviour != MovementBehaviours.StandStill)) {
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed, (FootPosition - LastPosition).magnitude / Time.deltaTime);
		}

		// RollLock, set while a vault probe runs, is released once input is nearly zero or the
		// character is moving normally again.
		if (animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.RollLock)) {
			if (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude) < 0.1f ||
				animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash == AnimatorHashes.CharacterAnimator.States.Moving) {
				animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.RollLock, false);
			}
		}

		bool duckingPressed = false;
		bool humanDucking = currentMode == ControllerMode.HumanPlayer &&
			(ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_DUCK) || ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_DUCK) == 1f || rollRequest);
		// An AI ducks only when its brain asks for it and it has almost stopped (CurrentSpeed
		// below 0.5).
		bool aiDucking = currentMode == ControllerMode.AI && AIActionParameters.duck && animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.CurrentSpeed) < 0.5f;
		if (humanDucking || aiDucking) {
			AnimatorStateInfo weaponStateInfo = animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_WEAPON);
			// Ducking may start outside gun actions (reloading excepted) and draw actions. During
			// those actions, enough movement queues a roll instead.
			if ((weaponStateInfo.tagHash != AnimatorHashes.CharacterAnimator.Tags.GunAction || weaponStateInfo.shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading) &&
				weaponStateInfo.tagHash != AnimatorHashes.CharacterAnimator.Tags.GunDrawingAction) {
				// The ducking delay only counts down while ducking is requested, so a delay set
				// while idle is still waiting when duck is pressed.
				if (timer_duckingDelay <= 0 && !LockMovement) {
					duckingPressed = true;
				} else {
					timer_duckingDelay -= Time.deltaTime;
					if (timer_duckingDelay < 0) {
						timer_duckingDelay = 0;
					}
				}
			} else if (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude) > CURSOR_LOCK_UNSTICK_MAGNITUDE && !IsStrangling) {
				rollRequest = true;
			}
		} else if (weaponState == AnimatorHashes.CharacterAnimator.States.Reloading_Crouch) {
			duckingPressed = true;
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, 0);
		} else if (animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.Ducked) &&
			animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash != AnimatorHashes.CharacterAnimator.States.Ducking &&
			animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash != AnimatorHashes.CharacterAnimator.States.CanVault) {
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Ducked, false);
		} else if (currentMode == ControllerMode.ScriptControlled && animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed)) {
			duckingPressed = true;
		}

		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, duckingPressed);
		// A queued roll is used up once a duck actually goes through.
		if (rollRequest && duckingPressed) {
			rollRequest = false;
		}

		if (currentMode == ControllerMode.HumanPlayer) {
			// SpacebarLock is released only after duck is let go.
			if (animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.SpacebarLock) &&
				!ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_DUCK) != 1f) {
				animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.SpacebarLock, false);
			}
			// The reload press is kept in reloadRequest until the weapon is ready and no burst is
			// running.
			if (ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_RELOAD)) {
				reloadRequest = true;
			}
			if (reloadRequest &&
				(weaponState == AnimatorHashes.CharacterAnimator.States.GunReady || weaponState == AnimatorHashes.CharacterAnimator.States.GunReady_Crouch) &&
				(weaponData == null || weaponData.bulletReloadedPerClick > 0) && burstCount < 0) {
				animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Reload);
				animator.ResetTrigger (AnimatorHashes.CharacterAnimator.Parameters.Shoot);
				timer_duckingDelay = 0;
				// Holding duck with an axis value above 0.2 keeps the reload crouched.
				if (ControlNames.RewiredPlayer.GetButton (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.RewiredPlayer.GetAxisRaw (ControlNames.CONTROLLERNAME_DUCK) > 0.2f) {
					animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
				}
				if (weaponData != null) {
					AudioHelper.PlaySoundAttached (weaponData.sound_reload, gameObject);
				}
				reloadRequest = false;
			}
		}

		// Weapons with maxAmmo 0 report 999 so the animator never treats them as empty.
		if (weaponData == null || weaponData.maxAmmo > 0) {
			animator.SetInteger (AnimatorHashes.CharacterAnimator.Parameters.AmmoCount, AmmoCount);
		} else {
			animator.SetInteger (AnimatorHashes.CharacterAnimator.Parameters.AmmoCount, 999);
		}

		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.CurrentAxis_X, currentAxis.x);
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.CurrentAxis_Y, currentAxis.y * animatorYAxisDirection);
		// Idle axes only update during real movement (above 0.1 on an axis), so they keep the last
		// facing. The AI's idle aiming reads them.
		if (Mathf.Abs (currentAxis.x) >= 0.1f || Mathf.Abs (currentAxis.y) >= 0.1f) {
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, currentAxis.x);
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, currentAxis.y);
		}

		// With the weapon layer on, the looking axes follow aimAngle, except while pushing or
		// being pushed.
		if (animator.GetLayerWeight (ANIMATOR_LAYER_WEAPON) == 1) {
			Vector3 lookVector = Quaternion.Euler (0, 0, aimAngle * Mathf.Rad2Deg) * Vector3.right;
			if (weaponState != AnimatorHashes.CharacterAnimator.States.Pushing && weaponState != AnimatorHashes.CharacterAnimator.States.Pushing_NoGun && !pushed) {
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, lookVector.x);
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, lookVector.y);
			} else {
				// While pushing, the pusher faces the sign of its push vector, toward the enemy.
				// The pushed character faces the opposite sign, back toward the pusher.
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, Mathf.Sign (pushed ? -pushAmount.x : pushAmount.x));
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, 0);
			}
			// While shooting, the idle axes follow the aim, so the character still faces that way
			// after the shot.
			if (weaponState == AnimatorHashes.CharacterAnimator.States.Shooting) {
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, lookVector.x);
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, lookVector.y);
			}
		} else {
			// Without the weapon layer, the looking axes copy the idle axes.
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X));
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y));
		}
		// Reset every frame; UpdateGraphicsRenderer sets -1 afterwards when the legs should play
		// backwards.
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, 1);
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Pushed, pushed);
	}

	/// <summary>
	/// Chooses whether legs and torso are mirrored, sets the backwards-walk multiplier, bobs the
	/// torso by whole pixels and fades the overlay color. flipLegs true means a scale of -1, chosen
	/// for movement or facing toward positive x.
	/// </summary>
	private void UpdateGraphicsRenderer ()
	{
		bool flipLegs = renderer_Legs.transform.localScale.x < 0;
		bool flipTorso = renderer_Torso.transform.localScale.x < 0;
		animatorYAxisDirection = 1;

		if (!Animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.Ducked)) {
			if (!IsStrangling) {
				if (currentAxis.magnitude > 0) {
					// Legs face the movement when running with a mostly vertical aim, with no
					// weapon layer, or during a shoulder dash.
					if ((currentAxis.magnitude > 0.5f && Mathf.Abs (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y)) > 0.8f) ||
						animator.GetLayerWeight (ANIMATOR_LAYER_NOWEAPON) >= 1 ||
						animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash == AnimatorHashes.CharacterAnimator.States.ShoulderDash) {
						flipLegs = currentAxis.x > 0;
					} else if (Mathf.Abs (currentAxis.normalized.y) < 0.9f) {
						if (Mathf.Abs (aimAngle) < Mathf.PI * 0.5f) {
							flipLegs = true;
							if (currentAxis.x < 0) {
								animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, -1);
							}
						} else {
							flipLegs = false;
							if (currentAxis.x > 0) {
								animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, -1);
							}
						}
					} else {
						// Mostly vertical movement (normalized |y| at least 0.9): legs follow x.
						// Aiming up while moving down, or the reverse, plays the walk backwards
						// and flips the animator's vertical axis.
						flipLegs = currentAxis.x > 0;
						if ((aimAngle > 0 && currentAxis.y < 0) || (aimAngle <= 0 && currentAxis.y > 0)) {
							animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, -1);
							animatorYAxisDirection = -1;
						}
					}
				} else if (animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash == AnimatorHashes.CharacterAnimator.States.Idle) {
					// Standing idle: legs face the looking direction.
					flipLegs = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X) > 0;
				}
			} else {
				// A strangling character is never mirrored.
				flipLegs = false;
			}
		} else if (registeredCovers.Count > 0 && !IsRolling) {
			// Ducked in cover: faces by this character's stored angle to the cover. Angles within
			// ±π/2 mirror the legs, and the last cover that knows this character decides.
			for (int i = 0; i < registeredCovers.Count; i++) {
				if (registeredCovers [i].RegisteredCharactersAngles.ContainsKey (this)) {
					float coverAngle = registeredCovers [i].RegisteredCharactersAngles [this];
					flipLegs = coverAngle >= -Mathf.PI * 0.5f && coverAngle <= Mathf.PI * 0.5f;
				}
			}
		} else {
			// Ducked without cover: faces the last idle direction.
			flipLegs = animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X) > 0;
		}

		if (allowRendererFlip) {
			renderer_Legs.transform.localScale = new Vector3 (flipLegs ? -1 : 1, 1, 1);
			renderer_Legs.transform.localPosition = new Vector3 (flipLegs ? 0.5f : -0.5f, renderer_Legs.transform.localPosition.y, renderer_Legs.transform.localPosition.z);
			// The torso only mirrors with the legs while the weapon layer is off; with a gun out
			// the torso art is never mirrored.
			flipTorso = flipLegs && animator.GetLayerWeight (ANIMATOR_LAYER_WEAPON) == 0;
			renderer_Torso.transform.localScale = new Vector3 (flipTorso ? -1 : 1, 1, 1);
		}

		// torso bobbing while walking
		float torsoOffset = 0;
		// Torso bobbing runs while walking or while standing gun-ready on a fully weighted weapon
		// layer.
		if (animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash == AnimatorHashes.CharacterAnimator.States.Moving ||
			(animator.GetLayerWeight (ANIMATOR_LAYER_WEAPON) == 1 && animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_WEAPON).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady)) {
			// Eight bob frames per animation loop: normalized time 2.3 gives 18.4, truncated to
			// 18, which is frame 2 (mod 8). Backwards playback counts the frames down.
			int frame = Mathf.Abs ((int)(animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).normalizedTime / 0.125f % 8f));
			if (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier) < 0) {
				frame = 7 - frame;
			}
			int pixelOffset = 0;
			// Slow movement (0.5 or less) and idle gun-ready use gentler offset tables than
			// running.
			if (currentAxis.magnitude <= 0.5f) {
				if (animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_MOVEMENT).shortNameHash == AnimatorHashes.CharacterAnimator.States.Moving) {
					if (frame == 1 || frame == 3 || frame == 5 || frame == 7) {
						pixelOffset = -1;
					} else if (frame == 2 || frame == 6) {
						pixelOffset = -2;
					}
				} else if (frame == 1 || frame == 5) {
					pixelOffset = -1;
				} else if (frame == 3 || frame == 7) {
					pixelOffset = 1;
				}
			} else if (frame == 1 || frame == 5) {
				pixelOffset = -2;
			} else if (frame == 2 || frame == 6) {
				pixelOffset = -1;
			} else if (frame == 3 || frame == 7) {
				pixelOffset = 1;
			}
			int pixelsPerUnit = GraphicsHelper.CalculatePixelsPerUnit (renderer_Torso);
			if (pixelsPerUnit != 0) {
				// Pixel offsets become world units through the torso's pixels per unit, so -2
				// pixels at 16 pixels per unit would be -0.125.
				torsoOffset = pixelOffset * (1f / pixelsPerUnit);
			}
		}

		// Crouched aiming or reloading (unless burning) pulls the torso 0.01 in z past the legs.
		bool torsoInFront = (animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_WEAPON).shortNameHash == AnimatorHashes.CharacterAnimator.States.GunReady_Crouch ||
			animator.GetCurrentAnimatorStateInfo (ANIMATOR_LAYER_WEAPON).shortNameHash == AnimatorHashes.CharacterAnimator.States.Reloading_Crouch) && !IsOnFire;
		renderer_Torso.transform.localPosition = new Vector3 (flipTorso ? 0.5f : -0.5f, 0.5f + torsoOffset, torsoInFront ? renderer_Legs.transform.localPosition.z + 0.01f : torsoZOffset);

		// Both renderers share one color, lerped from the torso's current color toward the target.
		if (targetOverlayColor != renderer_Torso.color) {
			renderer_Legs.color = Color.Lerp (renderer_Torso.color, targetOverlayColor, Time.deltaTime * COVER_COLOR_LERP_SPEED_MULTIPLIER);
			renderer_Torso.color = renderer_Legs.color;
		}
	}

	/// <summary>
	/// Sets the overlay color of the character renderers
	/// </summary>
	public void SetOvelayColor (Color color, bool smooth = false)
	{
		// Without smoothing the color changes at once. Either way UpdateGraphicsRenderer keeps
		// fading toward the target.
		if (!smooth) {
			renderer_Legs.color = color;
			renderer_Torso.color = color;
		}
		targetOverlayColor = color;
	}

	/// <summary>
	/// Disabling the component stops Update. Physics parts are removed, coroutines stopped, the
	/// brain marked dead and a final sprite update drawn. This must run before ClearBody can
	/// finish, since ClearBody waits for the Dead state set here.
	/// </summary>
	public void KillCharacter ()
	{
		enabled = false;
		currentAxis = Vector2.zero;
		// Animator parameters are only written while the animator is enabled.
		if (animator.enabled) {
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Dead, true);
			animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, 0);
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);
			animator.SetLayerWeight (ANIMATOR_LAYER_WEAPON, 0);
			animator.SetLayerWeight (ANIMATOR_LAYER_NOWEAPON, 1);
		}
		// Destroying the Rigidbody, foot collider and bumper removes the body from movement
		// physics; the coarse collider is only disabled.
		Destroy (GetComponent<Rigidbody2D> ());
		Destroy (GetComponent<CircleCollider2D> ());
		Destroy (movementBumper);
		if (coarseCollider != null) {
			coarseCollider.enabled = false;
		}
		if (transform.Find ("Mask") != null) {
			transform.Find ("Mask").gameObject.SetActive (false);
		}
		// Stops any strangle, vault, fire or spot coroutine mid-way. AbortStrangle below then
		// clears the strangle flags those coroutines would have reset.
		StopAllCoroutines ();

		// AI characters say a death quote (index 0 to 2) with a 20% chance.
		if (Random.Range (0f, 1f) < 0.2f && currentMode == ControllerMode.AI) {
			int randomQuoteNumber = Random.Range (0, 3);
			string quoteID = string.Format ("quote_death-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
			SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 1f);
		}
		AbortStrangle ();
		if (_aibrain != null) {
			_aibrain.Alive = false;
		}
		if (renderer_Torso != null && renderer_Legs != null) {
			// Runs once more by hand because Update no longer runs. The renderers are then moved
			// to layer 0.
			UpdateGraphicsRenderer ();
			renderer_Legs.gameObject.layer = 0;
			renderer_Torso.gameObject.layer = 0;
		}
		if (visionCone != null && visionCone.gameObject.activeSelf) {
			visionCone.gameObject.SetActive (false);
		}
		if (FindObjectOfType<MapRenderer> () != null) {
			// Player characters unsubscribe ReEnterBoundaries so the map renderer stops moving a
			// dead body.
			if (gameObject.CompareTag (Globals.TagDictionary.PLAYER) || gameObject.CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK)) {
				FindObjectOfType<MapRenderer> ().OnBoundsChange -= ReEnterBoundaries;
			}
		}
	}

	/// <summary>
	/// A null weapon holsters at once and leaves the ammo as it was. A real weapon starts full,
	/// sets the fire animation speed, resets any burst and raises OnWeaponChange.
	/// </summary>
	public void ChangeWeapon (WeaponData weaponData)
	{
		this.weaponData = weaponData;
		if (weaponData == null) {
			if (GunDrawn) {
				HolsterGun (null, true);
			}
			return;
		}
		// Written to the field, so OnAmmoChange isn't raised for the refill.
		ammoCount_ = weaponData.maxAmmo;

		bool fireClipFound = false;
		for (int i = 0; !fireClipFound && i < animator.runtimeAnimatorController.animationClips.Length; i++) {
			if (animator.runtimeAnimatorController.animationClips [i].name.StartsWith ("T_Fire")) {
				float clipLength = animator.runtimeAnimatorController.animationClips [i].length;
				// Stretches the first clip whose name starts with "T_Fire" to the weapon's fire
				// interval: a 0.5 s clip at 4 shots per second gets multiplier 0.5 / 0.25 = 2.
				animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.ShootingSpeedMultiplier, clipLength / (1f / weaponData.fireRate));
				fireClipFound = true;
			}
		}
		burstCount = -1;
		if (OnWeaponChange != null) {
			OnWeaponChange.Invoke (weaponData);
		}
	}

	/// <summary>
	/// The remaining count lives in the animator's ThrowableCount; Throw and Throw_ read it from
	/// there.
	/// </summary>
	public void SetThrowableWeapon (ThrowableData weaponData)
	{
		ThrowableWeapon = weaponData;
		if (weaponData == null) {
			return;
		}
		animator.SetInteger (AnimatorHashes.CharacterAnimator.Parameters.ThrowableCount, weaponData.maxAmmo);
	}

	public void AbortRoll ()
	{
		animator.SetTrigger (AnimatorHashes.CharacterAnimator.Parameters.AbortRoll);
	}

	/// <summary>
	/// Clears Strangled on both characters and stops the strangle sound saved by HandleStrangle_
	/// under the same "strangle_" + instance ID key.
	/// </summary>
	public void AbortStrangle ()
	{
		if (IsStrangling && strangledCharacter != null) {
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
			strangledCharacter.CharacterInput.Animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
			strangledCharacter = null;
			string soundInstanceID = "strangle_" + GetInstanceID ();
			AudioHelper.KillSavedInstance (soundInstanceID);
		}
	}

	/// <summary>
	/// Hands the character over to scripted control (cutscenes etc.)
	/// </summary>
	public void SwitchToScriptedMode ()
	{
		// State is saved only on the first switch, so repeated calls don't overwrite savedMode
		// with ScriptControlled.
		if (currentMode != ControllerMode.ScriptControlled) {
			// An AI brain is paused, with its previous pause flag saved, and its path and pattern
			// are cleared.
			if (currentMode == ControllerMode.AI && AIBrain != null) {
				savedAIPauseState = AIBrain.Paused;
				AIBrain.Paused = true;
				AIBrain.ClearCurrentPath ();
				AIBrain.ClearCurrentPattern ();
			} else if (currentMode == ControllerMode.HumanPlayer) {
				// The main player also switches the sidekick. The sidekick is shown with a grey,
				// zero-alpha overlay and, unless an info text is already showing, a two-player
				// wait message.
				if (!CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK)) {
					if (GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK) != null) {
						GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<CharacterInput> ().SwitchToScriptedMode ();
					}
				} else {
					SetOvelayColor (new Color (0.5f, 0.5f, 0.5f, 0f), true);
					if (!SingletonMonoBehaviour<GameUI>.instance.root_InfoTexts.GetChild (0).gameObject.activeSelf) {
						SingletonMonoBehaviour<GameUI>.instance.ShowInfoText (ScriptLocalization.Get (Globals.Localization.LocCategories.GUI + "generic_2p_wait").ToUpperInvariant (), GameUI.InfoTextIndex.TwoPlayerStatus);
					}
				}
				if (aimCrosshair != null) {
					aimCrosshair.GetComponent<UI_PlayerAimScope> ().Hide (true);
				}
			}
			savedMode = currentMode;
		}
		// Always applied, even on repeat calls: movement, duck, roll and reload requests are
		// cleared.
		currentMode = ControllerMode.ScriptControlled;
		currentAxis = Vector2.zero;
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
		rollRequest = false;
		reloadRequest = false;
	}

	/// <summary>
	/// Returns the character to the mode it had before the scripted control
	/// </summary>
	public void RestoreFromScriptedMode ()
	{
		// Returns to savedMode. An AI regains its saved pause flag.
		currentMode = savedMode;
		if (currentMode == ControllerMode.AI && AIBrain != null) {
			AIBrain.Paused = savedAIPauseState;
		} else if (currentMode == ControllerMode.HumanPlayer) {
			if (aimCrosshair != null) {
				aimCrosshair.GetComponent<UI_PlayerAimScope> ().Hide (false);
			}
			// The main player also restores the sidekick and moves it onto the player's position.
			// The sidekick clears its overlay and wait message.
			if (!CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK)) {
				if (GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK) != null) {
					GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<CharacterInput> ().RestoreFromScriptedMode ();
					GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK).transform.position = transform.position;
				}
			} else {
				SetOvelayColor (Color.white, true);
				SingletonMonoBehaviour<GameUI>.instance.HideInfoText (GameUI.InfoTextIndex.TwoPlayerStatus);
			}
		}
	}

	public void RegisterToCover (CoverObject cover)
	{
		// Duplicate registrations are ignored.
		if (!registeredCovers.Contains (cover)) {
			registeredCovers.Add (cover);
		}
	}

	/// <summary>
	/// Greys the character out when no enemy is able to see it behind its covers
	/// </summary>
	public void CheckCoverVisibilitySituation ()
	{
		// The character greys out only when every living enemy with a brain fails to reach it. An
		// enemy fully aware of this character (1 or more) ends the check at once. An enemy that
		// has been on screen, isn't standing still and is within 5 units sees it unless a
		// registered cover's protection angle contains the line to it.
		if (registeredCovers.Count > 0) {
			bool hidden = true;
			int myID = GetComponent<GameCharacter> ().GetInstanceID ();
			foreach (GameObject g in GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY)) {
				GameCharacter enemy = g.GetComponent<GameCharacter> ();
				if (enemy != null && enemy.Health.HitPoints > 0 && enemy.CharacterInput.AIBrain != null) {
					Vector2 toEnemyLine = (Vector2)enemy.CharacterInput.FootPosition - (Vector2)FootPosition;
					if (enemy.CharacterInput.AIBrain.AwarnessMap.ContainsKey (myID) && enemy.CharacterInput.AIBrain.AwarnessMap [myID] >= 1f) {
						hidden = false;
						break;
					}
					if (enemy.CharacterInput.EverEnteredScreen && enemy.CharacterInput.AIBrain.MovementBehaviour != MovementBehaviours.StandStill && toEnemyLine.sqrMagnitude <= AI_VISION_DISTANCE_SQR) {
						bool exposed = true;
						foreach (CoverObject c in registeredCovers) {
							float alpha = 0, beta = 0;
							c.CalculateProtectionAngle (FootPosition, out alpha, out beta);
							float angleDELTA = 0f;
							// angleDELTA is 0, so angleMIN is 0 and the scaling below leaves alpha
							// and beta unchanged; only the two clamps adjust the angles.
							float angleMIN = Mathf.Min (0.1f, angleDELTA);
							// For example, alpha -0.3π with beta 0.2π (opposite signs) becomes
							// -0.4π. An alpha below -π/2 with beta of the same sign becomes -π.
							if (alpha < 0 && alpha > -Mathf.PI * 0.5f && alpha * beta < 0) {
								alpha = -Mathf.PI * 0.4f;
							} else if (alpha < 0 && alpha < -Mathf.PI * 0.5f && alpha * beta > 0) {
								alpha = -Mathf.PI;
							}
							int multip = (beta * alpha < 0) && alpha < -Mathf.PI * 0.5f && beta > Mathf.PI * 0.5f ? -1 : 1;
							alpha *= (1 - angleMIN * multip * Mathf.Sign (alpha));
							beta *= (1 + angleMIN * multip * Mathf.Sign (beta));

							if (AIHelper.InsideConvexAngle (alpha, beta, Mathf.Atan2 (toEnemyLine.y, toEnemyLine.x))) {
								exposed = false;
								break;
							}
						}
						if (exposed) {
							hidden = false;
						}
					}
				}
			}
			if (hidden) {
				// The grey is applied smoothly. This method never turns it back to white;
				// UnregisterFromCover, ClearRegisteredCovers or an enemy's sighting do.
				SetOvelayColor (new Color (0.5f, 0.5f, 0.5f, 1f), true);
			}
		}
	}

	public void UnregisterFromCover (CoverObject cover)
	{
		// A human left with no covers gets its normal white overlay back.
		if (registeredCovers.Contains (cover)) {
			registeredCovers.Remove (cover);
		}
		if (registeredCovers.Count == 0 && currentMode == ControllerMode.HumanPlayer) {
			SetOvelayColor (Color.white, true);
		}
	}

	/// <summary>
	/// Clears registered covers (to prevent characters from randomly ducking)
	/// </summary>
	public void ClearRegisteredCovers ()
	{
		// Humans also lose the grey overlay.
		registeredCovers.Clear ();
		if (currentMode == ControllerMode.HumanPlayer) {
			SetOvelayColor (Color.white, true);
		}
	}

	/// <summary>
	/// Sets the aim angle
	/// </summary>
	/// <param name="angle">Angle.</param>
	public void SetLookingDirection (float angle, bool saveAsDefault = false)
	{
		// Writes both looking and idle axes so the facing holds whether or not the weapon layer is
		// active; angle π/2 gives (0, 1).
		Vector3 rightVector = Vector3.right;
		rightVector = Quaternion.Euler (0, 0, angle * Mathf.Rad2Deg) * rightVector;
		aimAngle = angle;
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, rightVector.x);
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, rightVector.y);
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, rightVector.x);
		animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, rightVector.y);
		if (saveAsDefault) {
			defaultLookAngle = angle;
		}
	}


	/// <summary>
	/// Invoked by the attacking player when the enemy has been grabbed by the throat.
	/// </summary>
	public void Strangle ()
	{
		// Called on the victim by HandleStrangle_. Its weapon layer is switched off, the gun
		// holstered immediately and the brain marked dead.
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Strangled, true);
		if (GetComponent<Rigidbody2D> () != null) {
			GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
		}
		currentAxis = Vector2.zero;
		animator.SetLayerWeight (2, 0);
		animator.SetLayerWeight (1, 1);
		if (GunDrawn || IsDrawingGun) {
			HolsterGun (null, true);
		}
		if (AIBrain != null) {
			AIBrain.Alive = false;
		}
		if (currentMode == ControllerMode.AI) {
			// An AI victim becomes Idle so Update no longer runs its brain or vision.
			currentMode = ControllerMode.Idle;
		}
		_AIActionParameters = new ActionParameters ();
	}

	void OnCollisionEnter2D (Collision2D coll)
	{
		// Rolling into anything except static map colliders. The roll stops when the contact lies
		// within 60° of the heading, and a shoulder dash deals 1 damage to a character it hits.
		if (IsRolling && !coll.gameObject.CompareTag (Globals.TagDictionary.MAPSTATICCOLLIDER)) {
			Vector3 toLookPos = (Vector3)((Vector2)movementVectorPoint.transform.position - (Vector2)FootPosition).normalized;
			Vector3 toObstacledPos = (Vector3)(coll.contacts [0].point - (Vector2)FootPosition).normalized;
			float angle = Mathf.Acos (Vector3.Dot (toLookPos, toObstacledPos));
			if (angle < STOP_ROLLING_ANGLE_THRESHOLD) {
				AbortRoll ();
			}
			if (coll.gameObject.GetComponent<CharacterInput> () != null && IsDashing) {
				coll.gameObject.GetComponent<GameCharacter> ().HitHealth (1, coll.transform.position, currentAxis, true);
			}
		} else {
			if (currentMode == ControllerMode.AI && coll.transform.GetComponent<GameCharacter> () != null) {
				// An AI that bumps into a character stops colliding with that collider for good.
				Physics2D.IgnoreCollision (GetComponent<CircleCollider2D> (), coll.collider);
			} else if (currentMode == ControllerMode.HumanPlayer) {
				// A human bumping into an AI that isn't fully aware of the main player makes it
				// fully aware after 1 second.
				GameCharacter targetCharacter = coll.transform.GetComponent<GameCharacter> ();
				if (targetCharacter != null && targetCharacter.CharacterInput.currentMode == ControllerMode.AI) {
					GameObject p = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER);
					GameCharacter player = null;
					if (p != null) {
						player = p.GetComponent<GameCharacter> ();
					}
					bool alreadySpotted = player != null && targetCharacter.CharacterInput.AIBrain != null && 
					                      targetCharacter.CharacterInput.AIBrain.AwarnessMap.ContainsKey (player.GetInstanceID ()) && targetCharacter.CharacterInput.AIBrain.AwarnessMap [player.GetInstanceID ()] >= 1f;
					if (!alreadySpotted) {
						// Runs on the target's GameCharacter rather than on this component.
						// DelayedPlayerSpot checks brain.Alive after the wait, so a target killed
						// in the meantime isn't alerted.
						targetCharacter.StartCoroutine (targetCharacter.CharacterInput.DelayedPlayerSpot (targetCharacter.CharacterInput.AIBrain, 1f, 1f));
					}
				} 
			}
		}
		if (animator.GetBool (AnimatorHashes.CharacterAnimator.Parameters.OnFire)) {
			// apply burn damages
			GameCharacter burnObject = coll.transform.GetComponent<GameCharacter> ();
			// A burning character spreads fire to characters it touches if they can be instantly
			// killed and aren't invulnerable. A human with more than 1 hit point takes 1 damage
			// instead, as do all other touched characters.
			if (burnObject != null) {
				if (!burnObject.Health.Invulnerable && burnObject.Health.AllowInstantKill) {
					if (burnObject.CharacterInput.currentMode != ControllerMode.HumanPlayer || burnObject.Health.HitPoints <= 1) {
						burnObject.SetOnFire ();
					} else {
						burnObject.HitHealth (1, burnObject.transform.position, Vector2.zero, true, false); // prevents the player from getting insta-killed by walking into fire
					}
				} else {
					burnObject.HitHealth (1, burnObject.transform.position, Vector2.zero, true, false);
				}
			}
		}
	}

	/// <summary>
	/// Enables the main collider. Used for flying particles when killing enemies
	/// </summary>
	/// <param name="enable">If set to <c>true</c> enable.</param>
	public void EnableFootCollision (bool enable)
	{
		// Foot collider and bumper are switched together; a character without a CircleCollider2D
		// keeps both as they are.
		if (GetComponent<CircleCollider2D> () != null) {
			GetComponent<CircleCollider2D> ().enabled = enable;
			movementBumper.enabled = enable;
		}
	}

	public void ChangeCoarseColliderSize (Vector2 newSize)
	{
		// Keeps the old centre and places the new rectangle's position at centre - (0.25 * width,
		// 0.5 * height): centre (0, 0.5) and size (0.4, 1) give position (-0.1, 0).
		ColliderBounds_Normal = new Rect (new Vector2 (ColliderBounds_Normal.center.x - newSize.x * AI_VISION_HEAD_OFFSET, ColliderBounds_Normal.center.y - newSize.y * 0.5f), newSize);
	}

	/// <summary>
	/// Ignores collision with some collider.
	/// Mainly used in pathfinding AI agents - otherwise they would collide with the player.
	/// </summary>
	/// <param name="withCollider">With collider.</param>
	/// <param name="ignore">If set to <c>true</c> ignore.</param>
	public void IgnoreCollision (Collider2D withCollider, bool ignore = true)
	{
		// Both the foot collider and the bumper must ignore the collider, or the bumper would
		// still push against it.
		Physics2D.IgnoreCollision (GetComponent<CircleCollider2D> (), withCollider, ignore);
		Physics2D.IgnoreCollision (movementBumper, withCollider, ignore);
	}

	/// <summary>
	/// Ignores collision with another player
	/// </summary>
	/// <param name="withCharacter">With character.</param>
	/// <param name="ignore">If set to <c>true</c> ignore.</param>
	public void IgnoreCollision (CharacterInput withCharacter, bool ignore)
	{
		// All four pairs between the two characters' foot colliders and bumpers are set.
		Physics2D.IgnoreCollision (GetComponent<CircleCollider2D> (), withCharacter.GetComponent<CircleCollider2D> (), ignore);
		Physics2D.IgnoreCollision (GetComponent<CircleCollider2D> (), withCharacter.movementBumper, ignore);
		Physics2D.IgnoreCollision (movementBumper, withCharacter.GetComponent<CircleCollider2D> (), ignore);
		Physics2D.IgnoreCollision (movementBumper, withCharacter.movementBumper, ignore);
	}

	#region AI managment
	// ========================================
	public void ImplantBrain (AIBrain brain)
	{
		// The previous brain is marked dead before being replaced.
		if (_aibrain != null) {
			_aibrain.Alive = false;
		}
		_aibrain = brain;
		// Resets LastPosition so stuck detection doesn't count a move that happened before this
		// brain. lastBehaviour is synced so no false transition fires.
		LastPosition = FootPosition;
		if (brain != null) {
			lastBehaviour = brain.MovementBehaviour;
		}
	}

	/// <summary>
	/// Steers toward the current waypoint. It advances when close, waits out waypoint timeouts and
	/// handles the end of the path. currentAxis ends as a unit vector or zero, so AI speed comes
	/// only from later scaling.
	/// </summary>
	private void ExecuteAIMovement ()
	{
		Vector2 aggregatedMovement = Vector2.zero;
	
		if (_aibrain.CurrentMovementPath != null && _aibrain.CurrentMovementPath.Count > 0) {
			// A newer path version from the brain restarts at waypoint 0.
			if (AIPathCurrentVersion < _aibrain.currentMovementPathVersion) {
				AIPathExecutionPoint = 0;
				AIPathCurrentVersion = _aibrain.currentMovementPathVersion;
			}

			if (_aibrain.CurrentMovementPath != null) {
				// The index is clamped for reading, since it may equal Count at the end: Count 3
				// with index 3 reads waypoint 2.
				int safeExecutionPoint = Mathf.Min (AIPathExecutionPoint, _aibrain.CurrentMovementPath.Count - 1);
				if (_aibrain.CurrentMovementPath [safeExecutionPoint] != null) {
					aggregatedMovement = _aibrain.CurrentMovementPath [safeExecutionPoint].Position.ToVector2 () - (Vector2)FootPosition;
				}
			}

			// A waypoint is reached within FootRadius * 1.5 * the brain's tolerance. Roam steps
			// one point at a time; other behaviours may skip ahead with FindNextSmoothPathPoint.
			if (aggregatedMovement.magnitude <= FootRadius * 1.5f * AIBrain.PATHFINDING_WAYPOINT_TOLERANCE) {
				int nextExecutionPoint = AIPathExecutionPoint + 1;
				if (AIBrain.MovementBehaviour != MovementBehaviours.Roam) {
					nextExecutionPoint = AIExecutor.FindNextSmoothPathPoint (AIBrain.CurrentMovementPath, AIPathExecutionPoint, GetComponent<CircleCollider2D> (), 1.5f);
				}

				bool nextPointAllowed = true;
				// A waypoint with a positive timeout holds the AI still. The first frame stores
				// the timeout; later frames count it down and release the AI at 0, resetting the
				// float.MinValue sentinel. A timeout of 2 holds for about 2 seconds.
				if (AIBrain.currentMovementPath_timeouts != null && AIPathExecutionPoint < AIBrain.currentMovementPath_timeouts.Length && AIBrain.currentMovementPath_timeouts [AIPathExecutionPoint] > 0) {
					nextPointAllowed = false;
					aggregatedMovement = Vector2.zero;
					if (timer_AIPathpointTimeout == float.MinValue) {
						timer_AIPathpointTimeout = AIBrain.currentMovementPath_timeouts [AIPathExecutionPoint];
					} else {
						timer_AIPathpointTimeout -= Time.deltaTime;
						if (timer_AIPathpointTimeout <= 0) {
							timer_AIPathpointTimeout = float.MinValue;
							nextPointAllowed = true; 
						}
					}  
				}
				if (nextPointAllowed) {
					AIPathExecutionPoint = nextExecutionPoint;
					// Past the last waypoint the AI stands still and the index sits at Count while
					// the reset timer runs.
					if (_aibrain.CurrentMovementPath != null && AIPathExecutionPoint >= _aibrain.CurrentMovementPath.Count) {
						aggregatedMovement = Vector2.zero;
						AIPathExecutionPoint = _aibrain.CurrentMovementPath.Count;
						timer_AIPathreset += Time.deltaTime;
						float pathResetTimeout = 0.5f;
						// Default reset timeout is 0.5 s. A matching entry in the brain's
						// pathresetTimeout list replaces it, and the last match wins.
						for (int i = 0; i < _aibrain.Psicology.parameters.pathresetTimeout.Length; i++) {
							if (_aibrain.Psicology.parameters.pathresetTimeout [i].behaviour == _aibrain.MovementBehaviour) {
								pathResetTimeout = _aibrain.Psicology.parameters.pathresetTimeout [i].timeout;
							}
						}
						if (timer_AIPathreset > pathResetTimeout) {
							AIPathExecutionPoint = 0;
							timer_AIPathreset = 0;
							// Non-Roam paths are reset on the brain. A reversing patrol flips its
							// vertex list in place and walks it back; other Roam patrols simply
							// start again from waypoint 0.
							if (_aibrain.MovementBehaviour != MovementBehaviours.Roam) {
								_aibrain.ResetCurrentPath ();
							} else {
								if (lastPatrolData.HasValue) {
									if (lastPatrolData.Value.reverse) {
										_aibrain.CurrentMovementPath.Reverse ();
									}
								}
							}
						}
					} else {
						// When the next waypoint is accepted, this frame keeps the previous
						// direction; the new waypoint steers from the next frame.
						aggregatedMovement = currentAxis;
					}
				}
			}
		}

		currentAxis = aggregatedMovement.normalized;
	}

	/// <summary>
	/// Handles the AI vision cone: spotting the player, aiming at him and alerting the others.
	/// </summary>
	private void CalculateAIVision (string targetTag = null)
	{
		// One target per call: the given tag's object, or the player. Below 0.99 awareness the
		// cone charges timer_visionDelay through angle, cover and wall checks. At 0.99 or more,
		// periodic rays only confirm or weaken the sighting.
		GameObject player = null;
		if (targetTag != null) {
			player = GameObject.FindGameObjectWithTag (targetTag);
		}
		if (player == null) {
			player = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER);
		}
		bool forcedVisionCone = ForceVisionCone;
		if (player != null) {
			GameCharacter gameCharacter = player.GetComponent<GameCharacter> ();
			if (gameCharacter != null) {
				if (!AIBrain.AwarnessMap.ContainsKey (gameCharacter.GetInstanceID ()) || AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] < 0.99f) {
					// Sways the cone by up to ±10° over time.
					float currentAngle = Mathf.Sin (Time.timeSinceLevelLoad) * AI_VISION_DELTA_AMOUNT;

					bool playerKillingSpree = false;
					// Any entry at 0.99 or more, for any target, keeps a hidden cone from being
					// shown again in this branch.
					foreach (KeyValuePair<int, float> pair in AIBrain.AwarnessMap) {
						if (pair.Value >= 0.99f) {
							playerKillingSpree = true;
						}
					}
					if (!visionCone.gameObject.activeSelf && timer_visionDelay > 0 && !playerKillingSpree) {
						visionCone.gameObject.SetActive (true);
					}
					// Seeking: a charge below 0.95 jumps to 0.95 * 1.2 = 1.14, just short of
					// spotting.
					if (AIBrain.MovementBehaviour == MovementBehaviours.SeekEnemy && timer_visionDelay < 0.95f) {
						timer_visionDelay = AI_VISION_DELAY * 0.95f;
					} else if (!DisableVisionCone) {
						// In these behaviours (StandStill only with the target within 2 units) the
						// charge is kept at least 0.01 and the cone is forced visible, so it
						// doesn't switch off when the charge decays.
						if (AIBrain.MovementBehaviour == MovementBehaviours.IdleRotation ||
							AIBrain.MovementBehaviour == MovementBehaviours.DefendPosition ||
							AIBrain.MovementBehaviour == MovementBehaviours.Roam ||
							(AIBrain.MovementBehaviour == MovementBehaviours.StandStill && ((Vector2)transform.position - (Vector2)gameCharacter.transform.position).magnitude <= AI_VISION_DISTANCE * 0.4f)) {
							if (timer_visionDelay < AI_VISION_CONE_ACTIVATION_VALUE) {
								timer_visionDelay = AI_VISION_CONE_ACTIVATION_VALUE;
							}
							forcedVisionCone = true;
						}
					}
					// While alerted by a shot, the AI keeps turning its aim, looking and idle axes
					// toward the suspected transform until the timer runs out.
					if (timer_suspectLookTimeout > 0) {
						if (suspectLookPosition != null) {
							SetAimTarget (suspectLookPosition.position);
							Vector3 rightVector = Vector3.right;
							rightVector = Quaternion.Euler (0, 0, aimAngle * Mathf.Rad2Deg) * rightVector;
							animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, rightVector.x);
							animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, rightVector.y);
							animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, rightVector.x);
							animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, rightVector.y);
						}
						timer_suspectLookTimeout -= Time.deltaTime;
					}
					float targetConeAngle = (aimAngle + currentAngle) * Mathf.Rad2Deg;
					// Euler z is in [0, 360) while the target may be negative. 360 is added when
					// they differ by more than 180, so the lerp turns the short way: cone 350° and
					// target -20° give a target of 340°.
					if (visionCone.transform.rotation.eulerAngles.z * targetConeAngle < 0) {
						if (Mathf.Abs (targetConeAngle - visionCone.transform.rotation.eulerAngles.z) > 180) {
							targetConeAngle = 360 + targetConeAngle;
						}
					} else if (Mathf.Abs (visionCone.transform.rotation.eulerAngles.z - targetConeAngle) > 180) {
						targetConeAngle = 360 + targetConeAngle;
					}
					visionCone.transform.rotation = Quaternion.Euler (0, 0, Mathf.Lerp (visionCone.transform.rotation.eulerAngles.z, targetConeAngle, Time.deltaTime * AI_VISION_LERP_SPEED));
					// The blue channel fades as the charge rises: a charge of 0.6 gives (1, 1,
					// 0.5), and 1.2 or more gives yellow.
					Color currentVisionConeGlow = new Color (1, 1, 1 - timer_visionDelay / AI_VISION_DELAY);
					for (int i = 0; i < visionConeColors.Count; i++) {
						visionConeColors [i] = currentVisionConeGlow;
					}
					// Colors are only applied to a cone mesh with exactly three vertices.
					if (visionCone != null && visionCone.mesh != null && visionCone.mesh.vertexCount == visionConeColors.Count) {
						visionCone.mesh.SetColors (visionConeColors);
					}

					Bounds orthographicBounds = GraphicsHelper.OrthographicBounds (Camera.main);
					// Vision is tested only when this AI is on screen, or when its cone is showing
					// and a point 2.5 units along its aim is on screen.
					if (orthographicBounds.Contains ((Vector2)transform.position) || 
						(visionCone.gameObject.activeSelf && EverEnteredScreen && orthographicBounds.Contains ((Vector2)transform.position + (Vector2)(Quaternion.Euler (0, 0, aimAngle * Mathf.Rad2Deg) * Vector3.right * AI_VISION_DISTANCE * 0.5f)))) {
						Vector2 vector = gameCharacter.transform.position - transform.position;
						float targetAngle = Mathf.Atan2 (vector.y, vector.x);
						float piAngle = Mathf.PI * 2;

						// Angles are brought into [0, 2π). If the cone range crosses 2π, targets
						// in the lower half are moved up by 2π: an aim of 10° gives a range of
						// 330° to 410°, and a target at 5° becomes 365°.
						if (targetAngle < 0) {
							targetAngle = piAngle + targetAngle;
						}

						float aimPoint = aimAngle + currentAngle;
						if (aimPoint < 0) {
							aimPoint = piAngle + aimPoint;
						}


						float visionRangeA = aimPoint - AI_VISION_ANGLE * 0.5f;
						if (visionRangeA < 0) {
							visionRangeA = piAngle + visionRangeA;
						}
						float visionRangeB = visionRangeA + AI_VISION_ANGLE;
						if (visionRangeA < piAngle && visionRangeB > piAngle && targetAngle < Mathf.PI) {
							targetAngle += piAngle;
						}

						float distanceAwarenessMultiplier = 1f;

						// Already suspicious (0.75 or more) doubles the squared limit, so the
						// reach grows from 5 to about 7.07 units.
						if (AIBrain.AwarnessMap.ContainsKey (gameCharacter.GetInstanceID ()) && AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] >= 0.75f) {
							distanceAwarenessMultiplier = 2f;
						}
						if (targetAngle >= visionRangeA && targetAngle <= visionRangeB && vector.sqrMagnitude <= AI_VISION_DISTANCE_SQR * distanceAwarenessMultiplier) {
							bool playerVulnerable = true;
							Vector2 toEnemyLine = (Vector2)FootPosition - (Vector2)gameCharacter.CharacterInput.FootPosition;	// vector from the player to character
							// Cover protection is judged from the target's own registered covers
							// along the line from target to this AI; the adjustment matches
							// CheckCoverVisibilitySituation.
							if (playerVulnerable && gameCharacter.CharacterInput.registeredCovers != null && gameCharacter.CharacterInput.registeredCovers.Count > 0) {
								float atan = Mathf.Atan2 (toEnemyLine.y, toEnemyLine.x);
								foreach (CoverObject c in gameCharacter.CharacterInput.registeredCovers) {
									float alpha = 0, beta = 0;
									c.CalculateProtectionAngle (gameCharacter.CharacterInput.FootPosition, out alpha, out beta);
									float angleDELTA = 0f;
									// angleDELTA is 0, so this is 0 and the protection angles are
									// only changed by the clamps below.
									float angleMIN = Mathf.Min (MAX_AIM_ERROR * 0.3f, angleDELTA);
									if (alpha < 0 && alpha > -Mathf.PI * 0.5f && alpha * beta < 0) {
										alpha = -Mathf.PI * 0.4f;
									} else if (alpha < 0 && alpha < -Mathf.PI * 0.5f && alpha * beta > 0) {
										alpha = -Mathf.PI;
									}
									int multip = (beta * alpha < 0) && alpha < -Mathf.PI * 0.5f && beta > Mathf.PI * 0.5f ? -1 : 1;
									alpha *= (1 - angleMIN * multip * Mathf.Sign (alpha));
									beta *= (1 + angleMIN * multip * Mathf.Sign (beta));

									if (AIHelper.InsideConvexAngle (alpha, beta, atan)) {
										playerVulnerable = false;
										break;
									}
								}
							}
							if (playerVulnerable) {
								#region AI vision line of sight
								// ========================================
								if (timer_AIVisionRaycast <= 0 || toEnemyLine.magnitude < 1f) {
									if (AIVisionLayerMask == -1) {
										AIVisionLayerMask = LayerMask.GetMask (new string[] {
											Globals.LayerDictionary.SOLID_OBJECTS
										});
									}
									// Rays are cast every 0.35 s, or every frame within 1 unit.
									// They start 0.25 above the transform and stop at the target
									// or at 5 units, and only WALL or WALL_INTERIOR tags block.
									Vector2 vecFrom = (Vector2)transform.position + Vector2.up * AI_VISION_HEAD_OFFSET;
									RaycastHit2D[] hits = Physics2D.RaycastAll (vecFrom, 
										(Vector2)gameCharacter.transform.position - vecFrom, Mathf.Min (AI_VISION_DISTANCE, vector.magnitude), AIVisionLayerMask);
									for (int i = 0; i < hits.Length && playerVulnerable; i++) {
										if (hits [i].collider.CompareTag (Globals.TagDictionary.WALL) || 
											hits [i].collider.CompareTag (Globals.TagDictionary.WALL_INTERIOR)) {
											playerVulnerable = false;
										}
									}
									if (playerVulnerable) {
										if (!DisableVisionCone) {
											// The "doubt" warning appears only when the charge is
											// exactly 0, on the first gain, and the target is at
											// least 1 unit away.
											if (timer_visionDelay == 0 && toEnemyLine.magnitude >= CharacterInput.AI_VISION_IMMEDIATE_DISTANCE) {
												GameUI.instance.root_GameWarnings.ShowWarning (UI_GameWarnings.WarningType.SpottedByEnemy_doubt, gameObject, transform.position);
											}
											// For example, a ray cast with 0.01 s of overshoot at
											// 2.5 units adds 0.36 * 5 / 2.5 = 0.72.
											timer_visionDelay += (AI_VISION_RAYCASTING_INTERVAL - timer_AIVisionRaycast) * 5f / toEnemyLine.magnitude; // actual seconds passed while raycasting + some takedown for the distance from the player (closer = faster detection)
											// Being seen clears the target's cover grey at once.
											gameCharacter.CharacterInput.SetOvelayColor (Color.white, false);
										}
										SetAimTarget (gameCharacter.transform.position);
										AITargetTag = targetTag;
									}
									// Restarting the interval after every cast spaces the charge
									// increments 0.35 s apart.
									timer_AIVisionRaycast = AI_VISION_RAYCASTING_INTERVAL;
								} else {
									// Between rays the target counts as not visible, so spotting
									// is only decided on ray frames.
									playerVulnerable = false;
									timer_AIVisionRaycast -= Time.deltaTime;
								}
								#endregion AI vision line of sight
							} else {
								// Covered: the next ray fires as soon as cover is lost. The charge
								// decays, and below 0.01 the cone hides unless forced.
								timer_AIVisionRaycast = 0;
								if (timer_visionDelay > 0) {
									timer_visionDelay -= Time.deltaTime * AI_AWARNESS_DECAY_RATIO * AI_VISION_DELAY;
									if (timer_visionDelay < AI_VISION_CONE_ACTIVATION_VALUE && !forcedVisionCone) {
										timer_visionDelay = 0;
										visionCone.gameObject.SetActive (false);
									}
								}
							}

							if (playerVulnerable) {
								// Spotted when the charge reaches 1.2, when the cone is disabled
								// (instant), or when the target is strangling someone. Awareness
								// becomes 1, the suspect look ends, the gun is drawn and
								// OnPlayerSpot fires.
								if (timer_visionDelay >= AI_VISION_DELAY || DisableVisionCone || gameCharacter.CharacterInput.IsStrangling) {
									AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] = 1f;
									timer_suspectLookTimeout = 0;
									GameUI.instance.root_GameWarnings.ShowWarning (UI_GameWarnings.WarningType.SpottedByEnemy, gameObject, transform.position);
									DrawGun (null);
									if (OnPlayerSpot != null) {
										OnPlayerSpot (this);
									}
								}
								// the other enemies on screen become suspicious
								foreach (GameObject g in GameObject.FindGameObjectsWithTag ("Enemy")) {
									if (g != gameObject) {
										CharacterInput ci = g.GetComponent<CharacterInput> ();
										if (ci.AIBrain != null) {
											if (orthographicBounds.Contains (ci.FootPosition) || orthographicBounds.Contains ((Vector2)ci.transform.position)) {
												// Other on-screen enemies are raised to 0.89 on
												// every visible ray frame, even before spotting,
												// which stays below the 0.9 needed to shoot.
												if (!ci.AIBrain.AwarnessMap.ContainsKey (gameCharacter.GetInstanceID ()) || ci.AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] < 0.89f) {
													ci.AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] = 0.89f;
												}
											}
										}
									}
								}
							}

						} else {
							bool playerInMeleeRange = false;
							if (!DisableVisionCone) {
								// Out of the cone: a second range from aim - 60° to aim + 40°
								// within 5 units keeps the charge at 0.01 so the cone stays shown.
								// Otherwise the charge is capped at 1.2 and decays.
								visionRangeA = aimPoint - AI_VISION_ANGLE * 0.75f;
								if (visionRangeA < 0) {
									visionRangeA = piAngle + visionRangeA;
								}
								visionRangeB = visionRangeA + AI_VISION_ANGLE * 1.25f;
								if (visionRangeA < piAngle && visionRangeB > piAngle && targetAngle < Mathf.PI) {
									targetAngle += piAngle;
								}
								if (targetAngle >= visionRangeA && targetAngle <= visionRangeB && vector.sqrMagnitude <= AI_VISION_DISTANCE_SQR) {
									playerInMeleeRange = true;
								}
							}
							if (timer_visionDelay > 0 && !playerInMeleeRange) {	// discard vision counter if let player go
								if (timer_visionDelay > AI_VISION_DELAY) {
									timer_visionDelay = AI_VISION_DELAY;
								}
								timer_visionDelay -= Time.deltaTime * AI_AWARNESS_DECAY_RATIO * AI_VISION_DELAY;
								if (timer_visionDelay < AI_VISION_CONE_ACTIVATION_VALUE && !forcedVisionCone) {
									timer_visionDelay = 0;
									visionCone.gameObject.SetActive (false);
								}
							} else if (playerInMeleeRange) {
								timer_visionDelay = CharacterInput.AI_VISION_CONE_ACTIVATION_VALUE;				// activate the vison cone, just to make sure player is informed on the melee attack cone
							}
						}
					}
				} else {
					// Aware branch: every 0.35 s a ray goes to the centre of the target's coarse
					// collider over the full distance.
					if (timer_AIVisionRaycast <= 0) {
						Vector2 vector = (Vector2)gameCharacter.transform.position - (Vector2)transform.position;
						float playerDistance = vector.magnitude;
						timer_AIVisionRaycast = AI_VISION_RAYCASTING_INTERVAL;
						if (AIVisionLayerMask == -1) {
							AIVisionLayerMask = LayerMask.GetMask (new string[] {
								Globals.LayerDictionary.SOLID_OBJECTS
							});
						}
						Vector2 vecFrom = (Vector2)transform.position + Vector2.up * AI_VISION_HEAD_OFFSET;
						RaycastHit2D[] hits = Physics2D.RaycastAll (vecFrom, 
							(Vector2)gameCharacter.CharacterInput.coarseCollider.bounds.center - vecFrom, playerDistance, AIVisionLayerMask);
						bool clearLineOfSight = true;
						for (int i = 0; i < hits.Length && clearLineOfSight; i++) {
							if (hits [i].collider.CompareTag (Globals.TagDictionary.WALL) ||
								hits [i].collider.CompareTag (Globals.TagDictionary.WALL_INTERIOR)) {
								clearLineOfSight = false;
								// A wall removes 0.1155 and floors the result at 0.75. From 1 it
								// drops to 0.8845, which is below 0.99, so later frames go back to
								// the charging branch above; seeking is also extended.
								AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] -= 0.1155f;
								if (AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] < 0.75f) {
									AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] = 0.75f;
								}
								if (AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] < 1) {
									AIBrain.ExtendSeek (2 * 6);
								}
							} else if (hits [i].collider.CompareTag (Globals.TagDictionary.COVER)) {
								// Cover blocks only a target that is in cover while rated 0.99 or
								// more. That caps it at 0.99, which also sends later frames back
								// to the charging branch.
								if (AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] >= 0.99f &&
								    gameCharacter.CharacterInput.registeredCovers != null && gameCharacter.CharacterInput.registeredCovers.Count > 0) {
									AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] = 0.99f;
									clearLineOfSight = false;
								}
							}

						}
						if (clearLineOfSight == false) {
							if (!visionCone.gameObject.activeSelf) {
								visionCone.gameObject.SetActive (true);
							}
						} else {
							// A clear line restores full awareness and clears the target's cover
							// grey.
							gameCharacter.CharacterInput.SetOvelayColor (Color.white, false);
							AIBrain.AwarnessMap [gameCharacter.GetInstanceID ()] = 1f;
						}
					} else {
						timer_AIVisionRaycast -= Time.deltaTime;
					}
					if (visionCone.gameObject.activeSelf) {
						// The cone turns red for one second after the charge reaches 1.2, while it
						// counts up to 2.2. After that, or if it never got there, the cone hides.
						if (timer_visionDelay >= AI_VISION_DELAY && timer_visionDelay < AI_VISION_DELAY + 1f) {
							timer_visionDelay += Time.deltaTime;
							Color col = new Color (1, 0, 0);
							for (int i = 0; i < visionConeColors.Count; i++) {
								visionConeColors [i] = col;
							}
							if (visionCone.mesh.vertexCount == visionConeColors.Count) {
								visionCone.mesh.SetColors (visionConeColors);
							}
						} else {
							visionCone.gameObject.SetActive (false);
						}

						visionCone.transform.rotation = Quaternion.Euler (0, 0, aimAngle * Mathf.Rad2Deg);
					}
				}
			}
		}
	}

	/// <summary>
	/// Reverses the ai vision. If the player kills some characters, the ones behind him will resolutely start shooting at his direction.
	/// </summary>
	public void ReverseAIVision (int awarnessID, float awarnessLevel, bool drawGun)
	{
		// Other on-screen enemies whose cone (aim ±40°, within 5 units) contains this character
		// have the given awareness entry raised to the level, and draw their guns when asked.
		// Lower existing values are overwritten; higher ones are kept.
		GameObject[] tagged = GameObject.FindGameObjectsWithTag (Globals.TagDictionary.ENEMY);
		Bounds gameBounds = GraphicsHelper.OrthographicBounds (Camera.main);
		foreach (GameObject g in tagged) {
			if (g.GetInstanceID () != gameObject.GetInstanceID ()) {
				GameCharacter gc = g.GetComponent<GameCharacter> ();
				if (gc != null && gameBounds.Contains (gc.CharacterInput.FootPosition)) {
					Vector2 vector = (Vector2)transform.position - (Vector2)gc.transform.position;
					float targetAngle = Mathf.Atan2 (vector.y, vector.x);
					if (targetAngle < 0) {
						targetAngle = Mathf.PI * 2 + targetAngle;
					}

					float aimPoint = gc.CharacterInput.AimAngle;
					if (aimPoint < 0) {
						aimPoint = Mathf.PI * 2 + aimPoint;
					}

					if (targetAngle >= aimPoint - AI_VISION_ANGLE * 0.5f && targetAngle <= aimPoint + AI_VISION_ANGLE * 0.5f && vector.sqrMagnitude <= AI_VISION_DISTANCE_SQR) {
						if (!gc.CharacterInput.AIBrain.AwarnessMap.ContainsKey (awarnessID) || gc.CharacterInput.AIBrain.AwarnessMap [awarnessID] < awarnessLevel) {
							gc.CharacterInput.AIBrain.AwarnessMap [awarnessID] = awarnessLevel;
							if (drawGun && !gc.CharacterInput.GunDrawn) {
								gc.CharacterInput.DrawGun (null);
							}
						}
					}
				}
			}
		}
	}
	#endregion AI managment


	public void SetAIActionParameters (ActionParameters parameters)
	{
		// Stored whole; Update reads it every AI frame and clears individual flags after acting on
		// them.
		_AIActionParameters = parameters;
	}

	public bool HasBrain ()
	{
		return _aibrain != null;
	}

	/// <summary>
	/// Called once per behaviour transition from Update. It picks quotes from the seen and heard
	/// flags, handles what follows a patrol and updates those flags for the next call.
	/// </summary>
	private void HandleBehaviourChange (MovementBehaviours from, MovementBehaviours to, float playerAwarnessLevel)
	{
		if (to == MovementBehaviours.SeekEnemy && Random.Range(0, 1) < 0.2f) {
			if (from == MovementBehaviours.Roam || from == MovementBehaviours.IdleRotation || from == MovementBehaviours.StandStill) {
				// The pool depends on whether this AI has ever fully seen the player: five quotes
				// (00 to 04) if not, four otherwise.
				if (!_aibrain.Psicology.status.quoteDiscriminator_everSeenPlayer) {
					int randomQuoteNumber = Random.Range (0, 5);
					string quoteID = string.Format ("quote_behaviourChange_toSeekEnemy-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
					SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
				} else {
					int randomQuoteNumber = Random.Range (0, 4);
					string quoteID = string.Format ("quote_behaviourChange_toSeekEnemy_seen-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
					SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
				}
			}
		}

		if (from == MovementBehaviours.SeekEnemy) {
			if (to == MovementBehaviours.Wait || to == MovementBehaviours.StandStill || to == MovementBehaviours.Roam) {
				if (Random.Range (0, 1) < 0.5f) {
					// Leaving a seek for waiting, standing or roaming: the quote pool is chosen by
					// whether the player was seen, only heard, or neither.
					if (_aibrain.Psicology.status.quoteDiscriminator_everSeenPlayer) {
						int randomQuoteNumber = Random.Range (0, 4);
						string quoteID = string.Format ("quote_behaviourChange_fromSeekEnemy_toRoam_seen-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
						SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
					} else if (_aibrain.Psicology.status.quoteDiscriminator_everHeardPlayer) {
						int randomQuoteNumber = Random.Range (0, 3);
						string quoteID = string.Format ("quote_behaviourChange_fromSeekEnemy_toRoam_heard-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
						SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
					} else {
						int randomQuoteNumber = Random.Range (0, 4);
						string quoteID = string.Format ("quote_behaviourChange_fromSeekEnemy_toRoam-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
						SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
					}
				}
			} 
		} 

		// Only when the target awareness rose since the last transition.
		if (from == MovementBehaviours.SeekEnemy && playerAwarnessLevel > lastPlayerAwarnessLevel) {
			if (to == MovementBehaviours.LookForCover || to == MovementBehaviours.DefendPosition) {
				if (Random.Range (0, 1) < 0.2f) {
					int randomQuoteNumber = Random.Range (0, 4);
					string quoteID = string.Format ("quote_behaviourChange_fromSeekEnemy_toCombatStance-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());
					SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 2f);
				}
			}
		}

		if (from == MovementBehaviours.Patrol) {
			// Leaving a patrol restores the saved default facing. The AI then starts in-place
			// rotation every 5 s or reapplies the stored patrol.
			SetLookingDirection (defaultLookAngle);
			if (to == MovementBehaviours.IdleRotation) {
				StartCoroutine (InPlaceIdleRotation (5, lastInPlaceRotationAngle));
			} else if (to == MovementBehaviours.Roam && lastPatrolData.HasValue) {
				SetPatrol (lastPatrolData.Value.patrolPoints, lastPatrolData.Value.timeouts, lastPatrolData.Value.reverse);
			}
		}

		// The flags are updated after the quotes, so this transition's quote still uses the old
		// values.
		lastPlayerAwarnessLevel = playerAwarnessLevel;
		if (playerAwarnessLevel >= 1f) {
			_aibrain.Psicology.status.quoteDiscriminator_everSeenPlayer = true;
		}
		if (playerAwarnessLevel >= 0.75f) {
			_aibrain.Psicology.status.quoteDiscriminator_everHeardPlayer = true;
		}
	}

	/// <summary>
	/// Sets the AI parameters to patrol behaviour
	/// </summary>
	/// <param name="points">Points for the character to travel through.</param>
	/// <param name="timeouts">Timeout when the character gets to the individial points. Leave it blank to use defaults.</param>
	/// <param name="reverseLoop">If set to <c>true</c> reverse loop (aka instead of roaming on path 0 -> 1 -> 2 -> 3 -> 0 use 0 -> 1 -> 2 -> 3 -> 2 -> 1 -> 0).</param>
	public void SetPatrol (List<Vector2> points, List<float> timeouts = null, bool reverseLoop = false)
	{
		// Replaces the path with a Roam path through the points. When timeouts is given it must
		// have an entry per point; a 0 means no wait. Nothing happens without a brain.
		if (AIBrain != null) {
			AIBrain.MovementBehaviour = MovementBehaviours.Roam;
			AIBrain.CurrentMovementPath = new List<MovementVertex> ();
			AIBrain.currentMovementPath_timeouts = new float[points.Count];
			for (int i = 0; i < points.Count; i++) {
				AIBrain.CurrentMovementPath.Add (new MovementVertex (points [i].x, points [i].y));
				if (timeouts != null) {
					AIBrain.currentMovementPath_timeouts [i] = timeouts [i];
				} else {
					AIBrain.currentMovementPath_timeouts [i] = 0;
				}
			}
			lastPatrolData = new PatrolData {
				patrolPoints = points,
				timeouts = timeouts,
				reverse = reverseLoop
			};
		}
	}

	/// <summary>
	/// Resets the enemy patrol
	/// </summary>
	public void RestoreLastPatrol ()
	{
		// Reapplies the stored patrol only if one was set.
		if (lastPatrolData != null) {
			SetPatrol (lastPatrolData.Value.patrolPoints, lastPatrolData.Value.timeouts, lastPatrolData.Value.reverse);
		}
	}

	/// <summary>
	/// Finds a direction with a clear landing (human only), then drives currentAxis over the cover
	/// while its foot area is ignored. Colliders and handlingVault are restored at the end.
	/// </summary>
	private IEnumerator HandleVault_ (CoverObject cover, List<CoverObject> vaultedCovers)
	{
		float distance = 0f;
		Vector2 vaultingDirection = currentAxis.normalized;
		if (SnapVaultDirection) {
			// Snapping keeps only the dominant axis as ±1: (0.8, 0.6) becomes (1, 0).
			vaultingDirection = new Vector2 (Mathf.Abs (vaultingDirection.x) > Mathf.Abs (vaultingDirection.y) ? Mathf.CeilToInt (Mathf.Abs (vaultingDirection.x)) * Mathf.Sign (vaultingDirection.x) : 0, Mathf.Abs (vaultingDirection.y) > Mathf.Abs (vaultingDirection.x) ? Mathf.CeilToInt (Mathf.Abs (vaultingDirection.y)) * Mathf.Sign (vaultingDirection.y) : 0);
		}
		float angle = Mathf.Atan2 (vaultingDirection.y, vaultingDirection.x);

		// the vault probe checks for collisions at the landing point before vaulting
		if (vaultProbe != null) {
			// Up to two probe tries: the first along the input direction, the second along the
			// snapped axis. Only a collision on the first try leads to a second.
			int tryCount = 0;
			do {		// need to try twice - first using the direction, second only the vertical/horizontal direction
				if (tryCount == 1) {
					vaultingDirection = new Vector2 (Mathf.Abs (vaultingDirection.x) > Mathf.Abs (vaultingDirection.y) ? Mathf.CeilToInt (Mathf.Abs (vaultingDirection.x)) * Mathf.Sign (vaultingDirection.x) : 0, Mathf.Abs (vaultingDirection.y) > Mathf.Abs (vaultingDirection.x) ? Mathf.CeilToInt (Mathf.Abs (vaultingDirection.y)) * Mathf.Sign (vaultingDirection.y) : 0);
					angle = Mathf.Atan2 (vaultingDirection.y, vaultingDirection.x);
				}
				if (cover.footArea != null) {
					// Distance from the foot to the foot-area box (0 inside), capped at 1.5 *
					// FootRadius. A foot 0.3 to the right of the box edge gives 0.3.
					float distX = Mathf.Max (0, Mathf.Abs (FootPosition.x - cover.footArea.bounds.center.x) - cover.footArea.bounds.extents.x);
					float distY = Mathf.Max (0, Mathf.Abs (FootPosition.y - cover.footArea.bounds.center.y) - cover.footArea.bounds.extents.y);
					distance = Mathf.Sqrt (distX * distX + distY * distY);
					distance = Mathf.Min (distance, FootRadius * 1.5f);
				}
				// the probe is placed where the character should finally land
				vaultProbe.ProbeCollider.offset = (Vector2)FootPosition - (Vector2)transform.position + (Vector2)vaultingDirection * PhysicsHelper.PerspectiveDistance (0.5f + FootRadius * 2 + distance, angle, 0.45f);
				// The probe is placed 0.5 + 2 * FootRadius + that gap beyond the foot, through
				// PerspectiveDistance, and the coroutine waits until the probe reports.
				vaultProbe.ProbeCollider.enabled = true;
				vaultProbe.enabled = true;
				animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.RollLock, true);
				vaultProbe.collisionFound = false;
				while (!vaultProbe.CollisionChecked) {
					yield return null;
				}
				vaultProbe.ProbeCollider.enabled = false;
				tryCount++;
			} while (tryCount < 2 && vaultProbe.collisionFound);
		} else {
			yield return null;
		}

		// A clear landing, or an AI without a probe, continues the vault and ignores the foot
		// areas of every cover passed in.
		if (vaultProbe == null || (!vaultProbe.collisionFound)) {
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, true);
			foreach (CoverObject v in vaultedCovers) {
				Physics2D.IgnoreCollision (GetComponent<CircleCollider2D> (), v.footArea);
				Physics2D.IgnoreCollision (movementBumper, v.footArea);
			}
			float travelledDistance = 0;
			float failsafeTimer = 0f;
			Vector2 lastPos = FootPosition;
			MapObjectBehaviour ob = GetComponent<MapObjectBehaviour> ();
			distance = ((Vector2)FootPosition - (Vector2)cover.footArea.bounds.center).magnitude; // takedown distance of the arc height
			// The height offset is the cover's solid top above its foot area's top edge (solid max
			// y - foot area max y).
			ob.heightOffset = cover.solidArea.bounds.max.y - cover.footArea.bounds.extents.y - cover.footArea.bounds.center.y;
			// Phase one pushes along the vault direction until the character has travelled the
			// foot-to-centre distance or 0.5 units, or 1 second passes.
			do {
				currentAxis = vaultingDirection;
				travelledDistance += ((Vector2)FootPosition - lastPos).magnitude;
				lastPos = FootPosition;
				failsafeTimer += Time.deltaTime;
				yield return null;
			} while (travelledDistance < distance && travelledDistance < RUNNING_THRESHOLD && failsafeTimer < 1f);

			// Phase two keeps going while the foot is within FootRadius * (1 +
			// PerspectiveDistance(0.5, angle, 1)) of the foot area and the animator stays in
			// Vaulting. An upward vault drops the height once the foot clears the box top.
			do {
				currentAxis = vaultingDirection;
				if (cover.footArea != null) {
					float distX = Mathf.Max (0, Mathf.Abs (FootPosition.x - cover.footArea.bounds.center.x) - cover.footArea.bounds.extents.x);
					float distY = Mathf.Max (0, Mathf.Abs (FootPosition.y - cover.footArea.bounds.center.y) - cover.footArea.bounds.extents.y);
					distance = Mathf.Sqrt (distX * distX + distY * distY);
				} else {
					distance = float.MaxValue;
				}
				if (vaultingDirection.y >= 0.9f && ob.heightOffset > 0) {
					if (FootPosition.y > cover.footArea.bounds.max.y) {
						ob.heightOffset = 0;
					}
				}
				yield return null;
				if (!(distance < FootRadius * (1 + PhysicsHelper.PerspectiveDistance (0.5f, angle, 1f)))) {
					break;
				}
				if (animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Movement).shortNameHash != AnimatorHashes.CharacterAnimator.States.Vaulting) {
					break;
				}
			} while (animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Movement).normalizedTime <= 1);
			ob.heightOffset = 0;
		} else {
			// A blocked landing cancels the vault and releases the roll lock.
			animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.RollLock, false);
		}
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.ContinueVault, false);

		if (GetComponent<CircleCollider2D> () != null) {
			GetComponent<CircleCollider2D> ().enabled = true;
		}
		// Colliders and cover collisions are restored on both paths, and handlingVault reopens
		// vaulting in Update.
		movementBumper.enabled = true;
		for (int i = 0; i < vaultedCovers.Count; i++) {
			Physics2D.IgnoreCollision (vaultedCovers [i].footArea, GetComponent<Collider2D> (), false);
			Physics2D.IgnoreCollision (vaultedCovers [i].footArea, movementBumper, false);
		}

		handlingVault = false;
	}
	/// <summary>
	/// Handles the strangling minigame of the strangled character.
	/// </summary>
	/// <returns>The strangle.</returns>
	/// <param name="strangledCharacter">Strangled character.</param>
	private IEnumerator HandleStrangle_ (GameCharacter strangledCharacter)
	{
		// Collisions between attacker and victim are ignored first, including for the partner
		// character, so the snap below doesn't push them apart.
		IgnoreCollision (strangledCharacter.CharacterInput, true);
		rollRequest = false;

		if (CompareTag (Globals.TagDictionary.PLAYER) && PlayerSidekickSpawner.CurrentSidekick != null) {
			PlayerSidekickSpawner.CurrentSidekick.CharacterInput.IgnoreCollision (strangledCharacter.CharacterInput, true);
		} else if (CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK) && GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER) != null) {
			GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER).GetComponent<CharacterInput> ().IgnoreCollision (strangledCharacter.CharacterInput, true);
		}
		// if the enemy has the vision cone active, switch it off - preventing the strangling player from seeing the red alert glow
		if (strangledCharacter.CharacterInput.visionCone != null && strangledCharacter.CharacterInput.visionCone.gameObject.activeSelf) {
			// Hides the victim's vision cone so its alert colors don't show during the strangle.
			strangledCharacter.CharacterInput.visionCone.gameObject.SetActive (false);
		}
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Strangled, true);
		// The victim's StrangledColorIndex is 1 when the sidekick strangles and 0 for the player.
		strangledCharacter.CharacterInput.animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.StrangledColorIndex, CompareTag (Globals.TagDictionary.PLAYER_SIDEKICK) ? 1 : 0);
		animator.SetLayerWeight (2, 0);
		animator.SetLayerWeight (1, 1);
		// Remembers whether a gun was out, so it can be redrawn after the victim is released.
		bool gunDrawn = GunDrawn || IsDrawingGun;
		if (gunDrawn) {
			HolsterGun (null, true);
		}
		strangledCharacter.CharacterInput.Strangle ();

		GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
		currentAxis = Vector2.zero;
		strangledCharacter.CharacterInput.currentAxis = Vector2.zero;
		strangledCharacter.GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
		// Snaps the attacker onto the victim: same x, feet aligned, and z one FootRadius behind
		// the victim.
		transform.position = new Vector3 (strangledCharacter.transform.position.x, 
			strangledCharacter.CharacterInput.FootPosition.y + (transform.position.y - FootPosition.y), strangledCharacter.transform.position.z + FootRadius);
		
		this.strangledCharacter = strangledCharacter;
		yield return null; 

		// A victim destroyed during the first frame ends the strangle without a kill.
		if (strangledCharacter == null) {
			AbortStrangle ();
			yield break;
		}

		int randomQuoteNumber = Random.Range (0, 4);
		string quoteID = string.Format ("quote_strangled-{0}{1}", randomQuoteNumber < 10 ? "0" : string.Empty, randomQuoteNumber.ToString ());

		strangledCharacter.CharacterInput.SayQuote (ScriptLocalization.Get (Globals.Localization.LocCategories.DIALOGUES + quoteID), 0.75f, true);
		float tappingBouns = 0;

		float elapsedTime = 0;
		// Strangle sound 
		FMOD.Studio.EventInstance strangleSoundInstance = AudioHelper.CreateInstance (AudioHelper.AUDIO_FX_NAME_CHARACTERS_STRANGLED);
		// The sound instance is saved under the same key AbortStrangle uses, so an aborted
		// strangle can stop it.
		FMOD.Studio.ParameterInstance strangleSoundInstanceParams = null;
		string soundInstanceID = "strangle_" + GetInstanceID ();
		AudioHelper.SaveInstance (soundInstanceID, strangleSoundInstance);
		float strangleSoundValue = 0f;
	
		if (strangleSoundInstance != null) {
			strangleSoundInstance.setParameterValue (AudioHelper.PARAMETER_NAME_CHARACTER_GENDER, strangledCharacter.CharacterData.sound_femaleVersion ? 1 : 0);
			strangleSoundInstance.start ();
			strangleSoundInstance.set3DAttributes (new FMOD.ATTRIBUTES_3D () {
				position = {
					x = strangledCharacter.transform.position.x,
					y = strangledCharacter.transform.position.y,
					z = 0
				}
			});
			strangleSoundInstance.getParameter ("Strangle", out strangleSoundInstanceParams); 
		}
		// Runs until the victim's no-weapon animation finishes or the victim dies. A sidekick
		// attacker also stops once it is switched to scripted mode.
		while (strangledCharacter != null && strangledCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.NoWeapon).normalizedTime < 1 &&
			strangledCharacter.Health.HitPoints > 0 && (tag != Globals.TagDictionary.PLAYER_SIDEKICK || currentMode != ControllerMode.ScriptControlled)) {
			// Moves the player with enemy while he's struggling
			transform.position = new Vector3 (strangledCharacter.transform.position.x, 
				strangledCharacter.CharacterInput.FootPosition.y + (transform.position.y - FootPosition.y), strangledCharacter.transform.position.z + FootRadius);

			//Count down the animation sound volume until it begins again
			if (strangleSoundInstanceParams != null) {
				// The "Strangle" sound parameter drops by deltaTime each frame and is set back to
				// 1 by a tap once it has reached 0.
				strangleSoundInstanceParams.getValue (out strangleSoundValue);
				strangleSoundInstanceParams.setValue (strangleSoundValue -= Time.deltaTime);
			}

			// The victim's animation slows with progress: at normalized time 0.8 the speed is 1 -
			// 0.6 = 0.4.
			float speedMultiplier = 1 - strangledCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo (1).normalizedTime * 0.75f;
			if (ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_STRANGLE) && ControlNames.UsedSuffix != ControlInterfaceNames.SUFFIX_KEYBOARD ||
				   ControlNames.RewiredPlayer.GetButtonDown (ControlNames.CONTROLLERNAME_DUCK) && ControlNames.UsedSuffix == ControlInterfaceNames.SUFFIX_KEYBOARD) {
				// A tap sets the bonus to 12.5 and shakes the camera; each frame without a tap
				// halves it. Up to normalized time 0.75 the speed is multiplied by the bonus, so
				// at 0.2 a tap gives 0.85 * 12.5 = 10.6, and without tapping the animation stalls.
				tappingBouns = 12.5f;
				if (SingletonMonoBehaviour<FootSceneInitializer>.instance != null) {
					if (SingletonMonoBehaviour<FootSceneInitializer>.instance.mapEngine != null) {
						SingletonMonoBehaviour<FootSceneInitializer>.instance.mapEngine.ShakeCamera (Mathf.Max (2, Mathf.RoundToInt (3 * speedMultiplier)), 5.5f);
					}
				}
				//Resume sound if fast enough
				if ((strangleSoundInstanceParams != null) && (strangleSoundValue <= 0)) {
					strangleSoundInstanceParams.setValue (1);
				}
			} else {
				tappingBouns *= 0.5f;
			}
			if (strangledCharacter.CharacterInput.Animator.GetCurrentAnimatorStateInfo (1).normalizedTime <= .75f) {
				speedMultiplier *= tappingBouns;
			}
			strangledCharacter.CharacterInput.Animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, speedMultiplier);
			elapsedTime += Time.deltaTime;
			yield return null;
		}
		if (strangledCharacter != null) {
			strangledCharacter.CharacterInput.Animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.SpeedMultiplier, 1);
			// The victim takes damage equal to its starting health. Strangle kills by the human
			// main player are added to the stats.
			strangledCharacter.HitHealth ((int)strangledCharacter.Health.StartingValue, Vector2.zero, Vector2.zero, true);
			if (strangleSoundInstance != null) {
				AudioHelper.KillSavedInstance (soundInstanceID);
			}

			if (currentMode == ControllerMode.HumanPlayer && CompareTag (Globals.TagDictionary.PLAYER)) {
				StatsAndAchievements.StatsManager.SetStat (StatsAndAchievements.StatsDictionary.IDs.KILL_COUNT, 1, true, true);
				StatsAndAchievements.StatsManager.SetStat (StatsAndAchievements.StatsDictionary.IDs.KILL_COUNT_STRANGLE, 1, true, true);
			}
		}
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.Strangled, false);
		// One frame passes between releasing Strangled and redrawing the gun.
		yield return null; // avoid gun shaking
		if (gunDrawn) {
			DrawGun (null);
		}
		this.strangledCharacter = null;
		// The same ducking delay the strangle button uses keeps the release from ducking at once.
		timer_duckingDelay = AFTERSTRANGLE_DUCK_COOLDOWN;
	}

	/// <summary>
	/// Handles the burning fate of the character.
	/// </summary>
	private IEnumerator HandleBurn_ ()
	{
		// After 0.75 s the fire flag is cleared and the character is killed.
		yield return new WaitForSeconds (0.75f);
		animator.SetBool (AnimatorHashes.CharacterAnimator.Parameters.OnFire, false);
		KillCharacter ();
	}

	private IEnumerator SayQuoteAfterObjectDisable (string quote, float duration, GameObject objectToWait)
	{
		// Waits until the object is destroyed or inactive. SayQuote then re-checks its own
		// conditions as a normal, non-forced quote.
		while (objectToWait != null && objectToWait.activeSelf) {
			yield return null;
		}
		SayQuote (quote, duration);
	}

	/// <summary>
	/// After the wait, applies only if the brain is still alive. By default it only raises the
	/// player's awareness, then shows the spotted warning and raises OnPlayerSpot.
	/// </summary>
	private IEnumerator DelayedPlayerSpot (AIBrain brain, float timeout, float awarnessLevel, bool onlyIfGreater = true)
	{
		yield return new WaitForSeconds (timeout);

		GameObject playerObj = GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER);
		GameCharacter player = null;
		if (playerObj != null) {
			player = playerObj.GetComponent<GameCharacter> ();
		}
		if (player != null && brain != null && brain.Alive) {
			if (!onlyIfGreater || (!brain.AwarnessMap.ContainsKey (player.GetInstanceID ()) || brain.AwarnessMap [player.GetInstanceID ()] < awarnessLevel)) {
				brain.AwarnessMap [player.GetInstanceID ()] = awarnessLevel;
				GameUI.instance.root_GameWarnings.ShowWarning (UI_GameWarnings.WarningType.SpottedByEnemy, gameObject, transform.position);
				if (OnPlayerSpot != null) {
					OnPlayerSpot (this);
				}
			}
		}

	}

	/// <summary>
	/// Every timeout seconds, while the brain keeps the behaviour it had at the start, turns the
	/// idle facing by angle. It only turns when the spotting charge is 0.01 or less: (1, 0) turned
	/// 90° becomes (0, 1).
	/// </summary>
	public IEnumerator InPlaceIdleRotation (float timeout, float angle = 90f)
	{
		if (_aibrain != null) {
			lastInPlaceRotationAngle = angle;
			MovementBehaviours startingBehaviour = _aibrain.MovementBehaviour;
			while (_aibrain != null && _aibrain.MovementBehaviour == startingBehaviour) {
				yield return new WaitForSeconds (timeout);
				if (timer_visionDelay <= AI_VISION_CONE_ACTIVATION_VALUE) {
					Vector2 idlePointing = new Vector2 (animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X), animator.GetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y));
					idlePointing = (Vector2)(Quaternion.Euler (0, 0, angle) * (Vector3)idlePointing);
					animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, idlePointing.x);
					animator.SetFloat (AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, idlePointing.y);
				}
			}
		}
	}

	/// <summary>
	/// Waits for the Dead state and its end (or a disabled animator), then 2 more seconds. It then
	/// destroys the object or just hides both renderers.
	/// </summary>
	public IEnumerator ClearBody (bool destroyGameObject = false)
	{
		while (Animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Movement).shortNameHash != AnimatorHashes.CharacterAnimator.States.Dead) {
			yield return null;
		}
		while (Animator.enabled && Animator.GetCurrentAnimatorStateInfo (AnimatorHashes.CharacterAnimator.Layers.Movement).normalizedTime < 1.0f) {
			yield return null;
		}
		yield return new WaitForSeconds (2f);
		if (destroyGameObject) {
			Destroy (gameObject);
		} else {
			renderer_Legs.enabled = false;
			renderer_Torso.enabled = false;
		}
	}

	/// <summary>
	/// Editor gizmos show fire and shell points, the AI path and the centre and both edges of the
	/// vision cone.
	/// </summary>
	void OnDrawGizmosSelected ()
	{
		if (WeaponData != null) {
			for (int i = 0; i < WeaponData.firePoints.Length; i++) {
				Gizmos.color = Color.gray;
				Gizmos.DrawSphere ((Vector2)transform.position + WeaponData.firePoints[i].firePoint, AI_VISION_CONE_ACTIVATION_VALUE);
				Gizmos.color = Color.red;
				Gizmos.DrawSphere (transform.position + WeaponData.firePoints [i].shellExpulsionPoint, AI_VISION_CONE_ACTIVATION_VALUE);
			}
		}
		if (currentMode == ControllerMode.AI && AIBrain != null) {
			if (AIBrain.CurrentMovementPath != null) {
				for (int i = 0; i < AIBrain.CurrentMovementPath.Count; i++) {
					Gizmos.DrawSphere (AIBrain.CurrentMovementPath [i].Position.ToVector2 (), GetComponent<CircleCollider2D> ().radius * AI_VISION_HEAD_OFFSET);
					if (i - 1 > 0) {
						Gizmos.DrawLine (AIBrain.CurrentMovementPath [i].Position.ToVector2 (), AIBrain.CurrentMovementPath [i - 1].Position.ToVector2 ());
					}
				}
			}
			Gizmos.DrawLine (transform.position, transform.position + Quaternion.Euler (0, 0, aimAngle * Mathf.Rad2Deg) * Vector3.right * AI_VISION_DISTANCE);
			Gizmos.DrawLine (transform.position, transform.position + Quaternion.Euler (0, 0, (aimAngle - AI_VISION_ANGLE * 0.5f) * Mathf.Rad2Deg) * Vector3.right * AI_VISION_DISTANCE);
			Gizmos.DrawLine (transform.position, transform.position + Quaternion.Euler (0, 0, (aimAngle + AI_VISION_ANGLE * 0.5f) * Mathf.Rad2Deg) * Vector3.right * AI_VISION_DISTANCE);
		}
	}

	/// <summary>
	/// Overrides the mode restored after the scripted control
	/// </summary>
	/// <param name="mode">Mode.</param>
	public void ForceSavedMode (ControllerMode mode)
	{
		// Changes which mode RestoreFromScriptedMode returns to without leaving scripted mode.
		savedMode = mode;
	}

	/// <summary>
	/// Prepares the character for the input lock
	/// </summary>
	/// <param name="vertical">Vertical axis of the movement.</param>
	/// <param name="horizontal">Horizontal axis of the movement.</param>
	public void LockDirectionUntilRelease (float vertical, float horizontal)
	{
		// Arguments come in vertical, horizontal order but are stored as (horizontal, vertical).
		lockDirectionUntilRelease = new Vector2 (horizontal, vertical);
	}

	/// <summary>
	/// Mirrors the character flags by updating them in furutre frames
	/// </summary>
	/// <param name="sourceCharacter">Source character; null stops the mirroring.</param>
	public void MirrorCharacterFlags (CharacterInput sourceCharacter = null)
	{
		// A null source stops the copying in Update.
		characterToMirror = sourceCharacter;
	}

	private void _MirrorCharacterFlags (CharacterInput sourceCharacter)
	{
		// While the source has gun drawing locked, this character's gun follows the source's drawn
		// state before the flags are copied.
		if (sourceCharacter.LockGunDraw == true && GunDrawn != sourceCharacter.GunDrawn) {
			if (sourceCharacter.GunDrawn) {
				DrawGun (null);
			} else {
				HolsterGun (null);
			}
		}
		LockGunDraw = sourceCharacter.LockGunDraw;
		LockMovement = sourceCharacter.LockMovement;
		Mute = sourceCharacter.Mute;
		Blind = sourceCharacter.Blind;
		Deaf = sourceCharacter.Deaf;
		Pushable = sourceCharacter.Pushable;
		DisableVisionCone = sourceCharacter.DisableVisionCone;
		ForceVisionCone = sourceCharacter.ForceVisionCone;
		ForceWalk = sourceCharacter.ForceWalk;
	}

	/// <summary>
	/// Re-enters the boundaries if the character has supposedly exited the boundaries.
	/// </summary>
	/// <param name="b">The camera view boundary</param>
	public void ReEnterBoundaries (Bounds b)
	{
		// Moves a character whose foot has left the bounds back inside, FootRadius from the edge.
		// The x fix sets the transform x; the y fix keeps the transform-to-foot offset.
		if (gameObject != null && enabled) {
			if (FootPosition.x < b.min.x) {
				transform.position = new Vector3 (b.min.x + FootRadius, transform.position.y, transform.position.z);
			} else if (FootPosition.x > b.max.x) {
				transform.position = new Vector3 (b.max.x - FootRadius, transform.position.y, transform.position.z);
			}
			if (FootPosition.y < b.min.y) {
				transform.position = new Vector3 (transform.position.x, b.min.y + FootRadius + (transform.position.y - FootPosition.y), transform.position.z);
			} else if (FootPosition.y > b.max.y) {
				transform.position = new Vector3 (transform.position.x, b.max.y - FootRadius + (transform.position.y - FootPosition.y), transform.position.z);
			}
		}
	}

	/// <summary>
	/// Locks the ducking action for a specific amount of time.
	/// </summary>
	/// <param name="forSeconds">For seconds.</param>
	public void LockDuckingAction (float forSeconds)
	{
		// Replaces any running delay. The countdown only advances while ducking is requested.
		timer_duckingDelay = forSeconds;
	}

	/// <summary>
	/// Input binding for one human character. The static reservedSuffixes table maps each player
	/// tag to one suffix and is shared by every instance; the constructor binds the tag's Rewired
	/// player to the matching devices.
	/// </summary>
	public class ControlInterfaceNames
	{
		public enum ControllerClass
		{
			KeyboardMouse,
			Joypad,
		}

		/// <summary>
		/// The reserved suffixes.
		/// Lets player stack up multiple KBs and controllers
		/// </summary>
		private static Dictionary<string, string> reservedSuffixes;

		/// <summary>
		/// Suffix for the keyboard
		/// </summary>
		public static string SUFFIX_KEYBOARD = "_Keyboard";

		/// <summary>
		/// The first joypad device suffix.
		/// </summary>
		public static string SUFFIX_JOYPAD_1 = "_Joy1";

		/// <summary>
		/// The second joypad suffix 
		/// </summary>
		public static string SUFFIX_JOYPAD_2 = "_Joy2";

		/// <summary>
		/// Rewired action names read by Update, UpdateAnimatorParameters and HandleStrangle_.
		/// </summary>
		public string CONTROLLERNAME_AXIS_X = "Horizontal";
		public string CONTROLLERNAME_AXIS_Y = "Vertical";
		public string CONTROLLERNAME_LOOK_X = "LookX";
		public string CONTROLLERNAME_LOOK_Y = "LookY";
		public string CONTROLLERNAME_FIRE_GUN = "FireGun";
		public string CONTROLLERNAME_THROW = "Throw";
		public string CONTROLLERNAME_DUCK = "Duck";
		public string CONTROLLERNAME_STRANGLE = "Strangle";
		public string CONTROLLERNAME_SPEED_MODIFIER = "Walk";
		public string CONTROLLERNAME_RELOAD = "Reload";
		public string CONTROLLERNAME_CURSOR_RETURN = "CursorReturn";
		public ControlInterfaceNames() { 
		}

		/// <summary>
		/// Binds only if the suffix is free or already held by this tag. An empty or taken suffix
		/// leaves UsedSuffix and RewiredPlayer null and ControllerMode at KeyboardMouse.
		/// </summary>
		public ControlInterfaceNames(ControllerClass controllerClass, string suffix, string playerTag)
		{
			if (!string.IsNullOrEmpty(suffix)) {
				if (reservedSuffixes == null) {
					reservedSuffixes = new Dictionary<string, string> ();
				}
				if (!reservedSuffixes.ContainsValue (suffix) || (reservedSuffixes.ContainsKey (playerTag) && reservedSuffixes [playerTag] == suffix)) {
					ReserveSuffix (suffix, playerTag);
					UsedSuffix = suffix;
					this.ControllerMode = controllerClass;
					RewiredPlayer = ReInput.players.GetPlayer (playerTag);
					RewiredPlayer.isPlaying = true;
					// Existing devices are cleared first. The keyboard suffix then gets keyboard
					// and mouse 0, joypad 1 joystick 0, and joypad 2 joystick 1.
					RewiredPlayer.controllers.ClearAllControllers ();
					if (suffix == SUFFIX_KEYBOARD) {
						RewiredPlayer.controllers.AddController (ReInput.controllers.GetController (ControllerType.Keyboard, 0), false);
						RewiredPlayer.controllers.AddController (ReInput.controllers.GetController (ControllerType.Mouse, 0), false);
					} else if (suffix == SUFFIX_JOYPAD_1) {
						RewiredPlayer.controllers.AddController (ReInput.controllers.GetController (ControllerType.Joystick, 0), false);
					} else if (suffix == SUFFIX_JOYPAD_2) {
						RewiredPlayer.controllers.AddController (ReInput.controllers.GetController (ControllerType.Joystick, 1), false);
					}
				}
			}
		}

		/// <summary>
		/// The suffix [of the input system] chosen for this player
		/// </summary>
		public string UsedSuffix {
			get;
			private set;
		}

		public ControllerClass ControllerMode {
			get;
			private set;
		}

		public Player RewiredPlayer {
			get;
			private set;
		}


		/// <summary>
		/// Determines whether a speciifc suffix has been reserved.
		/// </summary>
		/// <returns><c>true</c> if is suffix reserved the specified suffix; otherwise, <c>false</c>.</returns>
		/// <param name="suffix">Suffix.</param>
		public static bool IsSuffixReserved (string suffix)
		{
			// Checks the table's values, meaning any tag holding the suffix.
			return reservedSuffixes != null && reservedSuffixes.ContainsValue (suffix);
		}

		/// <summary>
		/// Gets the suffix for a specific player tag (when loading the suffix values during level programatically)
		/// </summary>
		/// <returns>The suffix for tag.</returns>
		/// <param name="playerTag">Player tag.</param>
		public static string GetSuffixForTag (string playerTag)
		{
			// Null when the table doesn't exist or the tag has no suffix.
			return reservedSuffixes != null && reservedSuffixes.ContainsKey (playerTag) ? reservedSuffixes [playerTag] : null;
		}

		/// <summary>
		/// Linear search; returns the first tag holding the suffix.
		/// </summary>
		public static string GetTagForSuffix (string suffix)
		{
			if (reservedSuffixes != null && reservedSuffixes.ContainsValue (suffix)) {
				foreach (KeyValuePair<string, string> pair in reservedSuffixes) {
					if (pair.Value == suffix)
						return pair.Key;
				}
			}
			return null;
		}

		/// <summary>
		/// Reserves the suffix for a specific player
		/// </summary>
		/// <returns><c>true</c>, if suffix was reserved, <c>false</c> otherwise.</returns>
		/// <param name="suffix">Suffix to reserve.</param>
		/// <param name="forPlayerTag">For tag of the player.</param>
		public static bool ReserveSuffix (string suffix, string forPlayerTag)
		{
			// Refuses only when the tag already holds a different suffix. Unlike the constructor,
			// it doesn't check whether another tag holds this suffix.
			if (reservedSuffixes == null) {
				reservedSuffixes = new Dictionary<string, string> ();
			}
			if (!reservedSuffixes.ContainsKey (forPlayerTag) || reservedSuffixes [forPlayerTag] == suffix) {
				reservedSuffixes [forPlayerTag] = suffix;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Frees the tag's suffix and stops its Rewired player.
		/// </summary>
		public static void RemovePlayer (string playerTag)
		{
			if (reservedSuffixes != null) {
				reservedSuffixes.Remove (playerTag);
			}
			if (ReInput.players.GetPlayer (playerTag) != null) {
				ReInput.players.GetPlayer (playerTag).isPlaying = false;
			}
		}

		/// <summary>
		/// Clears the reservations
		/// </summary>
		public static void Clear ()
		{
			// Stops every reserved Rewired player before emptying the table.
			if (reservedSuffixes != null) {
				foreach (KeyValuePair<string, string> pair in reservedSuffixes) {
					if (ReInput.players.GetPlayer (pair.Key) != null) {
						ReInput.players.GetPlayer (pair.Key).isPlaying = false;
					}
				}
				reservedSuffixes.Clear ();
			}
		}
	}
}
