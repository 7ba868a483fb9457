/*
 * Drives a car's aiming crosshair and turns fire, throw and reload input into animator-synced
 * shots. Each frame Update reads the look axes through the parent CarInput's Rewired player. It
 * either adds them to the crosshair as a delta (keyboard/mouse, or joypad Normal mode) or, in
 * joypad Stick mode, eases the crosshair toward the stick direction scaled by a distance that
 * grows when a raycast finds an on-screen enemy. It then clamps the crosshair to the main camera's
 * orthographic bounds and derives aimAngle from this object to the crosshair. Fire and throw input
 * starts coroutines that play Shoot on the parent animator's driver layer and release each bullet
 * or throwable at a set point of the animation loop, while AmmoCount is shared across Start,
 * OnEnable, reload, every shot and SetAmmo and is reported through OnAmmoChange.
 */
using UnityEngine;
using System.Collections;
using Rewired;
using System.Collections.Generic;

public class CarInputCrosshairModule : MonoBehaviour {
	public delegate void AmmoChangeDelegate(int ammoCount);
	/// <summary>
	/// Raised with the new count whenever AmmoCount changes; Start, the reload step and each shot
	/// invoke it directly, so a handler must be attached before those run, while OnEnable and
	/// SetAmmo check for null first.
	/// </summary>
	public event AmmoChangeDelegate OnAmmoChange;

	/// <summary>
	/// Normal adds scaled stick deltas to the crosshair like a mouse; Stick treats the stick as a
	/// direction and places the crosshair at a distance along it. Keyboard/mouse always takes the
	/// Normal paths.
	/// </summary>
	public enum JoypadMode {
		Normal,
		Stick,
	}

	public JoypadMode joypadControlMode = JoypadMode.Normal;
	/// <summary>
	/// Multiplies the Stick-mode distance easing rate by (1 - factor): 0 leaves the rate unchanged
	/// and 1 freezes the distance.
	/// </summary>
	public float circularAimModeDragFactor = 0f; // hold it back from you

	public const float CROSSHAIR_CIRCLE_DISTANCE_RADIUS	= 0.5f;
	/// <summary>
	/// Compared with this frame's delta length in the minimum-radius step: smaller moves get pushed
	/// out to minRadius, larger ones pass through unchanged.
	/// </summary>
	const float CURSOR_LOCK_UNSTICK_MAGNITUDE			= 0.6f; // if the player tries to move faster than this, break away from being stuck
	const float STOP_ROLLING_ANGLE_THRESHOLD			= 1.0471976f;

	CharacterInput.AimCursorLock	_cursorLock;
	public CharacterInput.AimCursorLock CursorLock
	{
		get { 
			return _cursorLock;
		}
		// Clearing the delta here keeps movement gathered under the old lock mode from carrying
		// into the new one.
		set { 
			_cursorLock = value;
			mouseDelta = Vector3.zero;
		}
	}

	public float circularAimModeBaseDistance = 1f;
	/// <summary>
	/// Current Stick-mode radius, eased each frame toward max(circularAimModeBaseDistance, enemy
	/// hit distance) and multiplied into the stick vector; ResetCircularDistance overwrites it.
	/// </summary>
	float circularAimModeCurrentDistance = 1f;

	/// <summary>
	/// Radians from Mathf.Atan2, so it lies in (-π, π]; 0 points along world +X from this object.
	/// </summary>
	float aimAngle;
	public float AimAngle {
		get {
			return aimAngle;
		}
	}

	public int AmmoCount{
		get;
		private set;
	}
	public CarInput parentInput;
	public Animator parentAnimator;
	public WeaponData weaponData;
	public ThrowableData throwableData;
	public Transform aimCrosshair;
	public float minRadius;
	/// <summary>
	/// Per-frame crosshair move in delta modes, or the target local position in Stick mode; under a
	/// Sticky lock it keeps accumulating across frames.
	/// </summary>
	Vector3 mouseDelta;
	/// <summary>
	/// Joypad Normal-mode ramp between 0 and 1. It starts at 0, so the first frame of input moves
	/// nothing, finds a zero delta and resets it to 0.1.
	/// </summary>
	float mouseDeltaAcceleration;
	LayerMask layerMask;
	/// <summary>
	/// Lets the empty-gun sound play once per press: cleared when the sound plays, set again once
	/// both the fire button and fire axis read zero.
	/// </summary>
	bool buttonreleased = true;
	/// <summary>
	/// Set by FireGun for non-automatic weapons and by every Throw; while set, fire input is
	/// ignored until the driver layer is back in Idle or ReturnFromShoot.
	/// </summary>
	bool fireLock = false;
	bool reloadRequest = false;
	/// <summary>
	/// When true, every bullet of a burst reuses the angle and fire point chosen before the
	/// ShootLoop wait; otherwise each bullet recomputes them from the current aimAngle.
	/// </summary>
	public bool lockBurstDirection = false;
	public bool LockFireInput = false;

	/// <summary>
	/// Passed to BulletManager.Fire for bullets only; throws do not receive it.
	/// </summary>
	public List<Collider2D> fireIgnoreList = new List<Collider2D>();
	void Start(){
		// Mask for the Stick-mode raycast, so only the solid-objects layer can lock the crosshair
		// onto a target.
		layerMask = LayerMask.GetMask(Globals.LayerDictionary.SOLID_OBJECTS);
		aimCrosshair.GetComponent<UI_PlayerAimScope_Chase>().RegisterWithOwner();

		if (weaponData != null) {
			AmmoCount = weaponData.maxAmmo;
			OnAmmoChange.Invoke(AmmoCount);
		}
		// With no animator assigned, the one on the parent CarInput's object is used.
		if (parentInput != null && parentAnimator == null) {
			parentAnimator = parentInput.GetComponent<Animator>();
		}
		if (parentAnimator != null && weaponData != null) {
			// The reciprocal of fireRate, so a fireRate of 0.5 gives a ShootingSpeed of 2.
			parentAnimator.SetFloat (Globals.AnimatorHashes.VehicleAnimator.Parameters.ShootingSpeed, 1f / weaponData.fireRate);
			aimCrosshair.GetComponent<Animator>().SetInteger("MaxAmmo", weaponData.maxAmmo);
		}
	}
	/// <summary>
	/// OnEnable runs before Start, so on the first enable both refill ammo; every later re-enable
	/// also refills to maxAmmo.
	/// </summary>
	void OnEnable(){
		aimCrosshair.gameObject.SetActive (true);
		if (weaponData != null) {
			aimCrosshair.GetComponent <Animator>().SetBool("GunDrawn", true);
			aimCrosshair.GetComponent<Animator>().SetInteger("MaxAmmo", weaponData.maxAmmo);
			AmmoCount = weaponData.maxAmmo;
			if(OnAmmoChange != null){
				OnAmmoChange.Invoke(AmmoCount);
			}
		}
	}
	void OnDisable(){
		aimCrosshair.gameObject.SetActive (false);
	}

	void Update () {
		if (aimCrosshair != null) {
			// Re-applied whenever anything has shown or unlocked the system cursor, so the
			// crosshair is the only visible pointer.
			if(UnityEngine.Cursor.visible || UnityEngine.Cursor.lockState != CursorLockMode.Locked){
				UnityEngine.Cursor.visible = false;
				UnityEngine.Cursor.lockState = CursorLockMode.Locked;
			}

			// Update mouse delta
			if (CursorLock != CharacterInput.AimCursorLock.Sticky) {
				// Outside a Sticky lock each frame starts from zero; under Sticky the delta keeps
				// growing so the break-away check below can compare the total against the assist
				// threshold.
				mouseDelta = Vector3.zero;
			}

			// rather than set the transform position to a given position (which would be relative to the translated
			// area that has the ship at its center), we add the input axis values to the current position making
			// it possible to freely move the cursor around the play area on its own. 

			if (parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse) {
				// X input is multiplied by the parent's horizontal scale, so a mirrored parent
				// (scale -1) reverses the X delta.
				mouseDelta += new Vector3 (
					parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_X) * parentInput.transform.localScale.x,
					parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_Y),
					0
				) * Time.deltaTime * GameSettings.AIMCURSOR_SPEED_MOUSE;
			} else {
				if(joypadControlMode == JoypadMode.Normal){
					mouseDelta += new Vector3 (
						parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_X) * parentInput.transform.localScale.x,
						parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_Y),
						0
					) * Time.deltaTime * GameSettings.AIMCURSOR_SPEED_JOYPAD * mouseDeltaAcceleration;
					
					// The ramp compounds: with acceleration 2, a current value of 0.1 and dt 0.02,
					// it becomes 0.1 + 2.1 × 0.02 = 0.142, and it is capped at 1.
					mouseDeltaAcceleration += (GameSettings.AIMCURSOR_ACCELERATION_JOYPAD + mouseDeltaAcceleration) * Time.deltaTime;
					if(mouseDeltaAcceleration > 1){
						mouseDeltaAcceleration = 1f;
					}

					// A released stick drops the ramp to 0.1, so every new push starts slow.
					if(mouseDelta.magnitude == 0f){
						mouseDeltaAcceleration = 0.1f;
					}
				}else{
					// Stick mode replaces the delta with the raw stick vector; after scaling by
					// distance it becomes the crosshair's target local position.
					mouseDelta = new Vector3 (
						parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_X),
						parentInput.ControlInterface_fire.RewiredPlayer.GetAxis (parentInput.ControlInterface_fire.CONTROLLERNAME_LOOK_Y),
						0
					);

					// The raycast must stay between GoToTempLayer and RestoreLayers on the car's
					// solidArea object, and it runs 10 units along the stick direction.
					PhysicsHelper.GoToTempLayer(parentInput.solidArea.gameObject);
					// Raycast returns a RaycastHit2D struct, so the nullable always has a value; a
					// miss shows up as a null collider, which is checked below.
					RaycastHit2D? hit = Physics2D.Raycast(transform.position, mouseDelta, 10, layerMask); 
					PhysicsHelper.RestoreLayers();

					
					// The mirror is applied after the raycast, so the ray uses the unflipped stick
					// direction while the target position is mirrored.
					mouseDelta.x *= parentInput.transform.localScale.x;
					// With no enemy found the target falls back to the base distance at lerp rate
					// 0.5, and the Big flag is cleared every frame until a lock sets it again.
					float targetDistance = 0f;
					float lerpingSpeed = 0.5f;
					aimCrosshair.GetComponent<Animator>().SetBool("Big", false);
					if(hit != null){
						if(hit.Value.collider != null){
							// Enemies are identified by the tag on the collider's parent; a collider
							// with no parent is checked on its own object instead.
							Transform hitParent = hit.Value.collider.transform.parent;
							GameObject hitObject = hitParent != null ? hitParent.gameObject : hit.Value.collider.gameObject;
							if(hitObject.CompareTag(Globals.TagDictionary.ENEMY) || hitObject.CompareTag(Globals.TagDictionary.CAR_ENEMY)){
								CarInput inputScript = hitObject.GetComponent<CarInput>();
								if(inputScript != null && inputScript.InsideScreen()){
									targetDistance = hit.Value.distance;
									lerpingSpeed = 2f;
									aimCrosshair.GetComponent<Animator>().SetBool("Big", true);
								}
							}
						}
					}

					// Example: base 1, enemy at 4, dt 0.02, rate 2, drag 0 gives t = 0.04, so the
					// distance moves from 1 to 1.12 this frame; Mathf.Lerp clamps t to 0..1.
					circularAimModeCurrentDistance = Mathf.Lerp(circularAimModeCurrentDistance, Mathf.Max(circularAimModeBaseDistance, targetDistance), Time.deltaTime * lerpingSpeed * (1f - circularAimModeDragFactor));

					mouseDelta *= circularAimModeCurrentDistance;
				}
			}
			// Update global position
			Bounds mainCameraBounds = GraphicsHelper.OrthographicBounds(UnityEngine.Camera.main);
			// Delta modes test the predicted position. On X the crosshair snaps to the edge and
			// the delta is zeroed only if it points further out after the scale flip. On Y the
			// delta is trimmed to land exactly on the edge, so y 4.8 with max 5 and delta 0.5
			// gives a delta of 0.2.
			if (parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse || joypadControlMode == JoypadMode.Normal) {
				if (aimCrosshair.transform.position.x + mouseDelta.x < mainCameraBounds.min.x) {
					if (mouseDelta.x * parentInput.transform.localScale.x < 0) {
						mouseDelta.x = 0;
					}
					aimCrosshair.transform.position = new Vector3 (mainCameraBounds.min.x, aimCrosshair.transform.position.y, aimCrosshair.transform.position.z);
				} else if (aimCrosshair.transform.position.x + mouseDelta.x > mainCameraBounds.max.x) {
					if (mouseDelta.x * parentInput.transform.localScale.x > 0) {
						mouseDelta.x = 0;
					}
					aimCrosshair.transform.position = new Vector3 (mainCameraBounds.max.x, aimCrosshair.transform.position.y, aimCrosshair.transform.position.z);
				}

				if (aimCrosshair.transform.position.y + mouseDelta.y < mainCameraBounds.min.y) {
					mouseDelta.y = mainCameraBounds.min.y - aimCrosshair.transform.position.y;
				} else if (aimCrosshair.transform.position.y + mouseDelta.y > mainCameraBounds.max.y) {
					mouseDelta.y = mainCameraBounds.max.y - aimCrosshair.transform.position.y;
				}
			} else {
				// Stick mode tests the current position and, after snapping it to the edge, copies
				// the clamped local coordinate into the target, so the lerp below does not pull it
				// back out on that axis.
				if (aimCrosshair.transform.position.x < mainCameraBounds.min.x) {
					aimCrosshair.transform.position = new Vector3 (mainCameraBounds.min.x, aimCrosshair.transform.position.y, aimCrosshair.transform.position.z);
					mouseDelta.x = aimCrosshair.transform.localPosition.x;
				} else if(aimCrosshair.transform.position.x > mainCameraBounds.max.x){
					aimCrosshair.transform.position = new Vector3 (mainCameraBounds.max.x, aimCrosshair.transform.position.y, aimCrosshair.transform.position.z);
					mouseDelta.x = aimCrosshair.transform.localPosition.x;
				}

				if (aimCrosshair.transform.position.y < mainCameraBounds.min.y) {
					aimCrosshair.transform.position = new Vector3(aimCrosshair.transform.position.x, mainCameraBounds.min.y, aimCrosshair.transform.position.z);
					mouseDelta.y = aimCrosshair.transform.localPosition.y;
				} else if(aimCrosshair.transform.position.y > mainCameraBounds.max.y){
					aimCrosshair.transform.position = new Vector3(aimCrosshair.transform.position.x, mainCameraBounds.max.y, aimCrosshair.transform.position.z);
					mouseDelta.y = aimCrosshair.transform.localPosition.y;
				}
			}

			if (parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse || joypadControlMode == JoypadMode.Normal) { //if using keyboard mouse
				// Limit minimum radius
				if ((aimCrosshair.transform.localPosition + mouseDelta).magnitude < minRadius) {
					if(mouseDelta.magnitude < CURSOR_LOCK_UNSTICK_MAGNITUDE)
						aimCrosshair.transform.localPosition = aimCrosshair.transform.localPosition.normalized * minRadius;
				}
			}

			// Increment local position
			switch (CursorLock) {
				case CharacterInput.AimCursorLock.Locked:
					mouseDelta = Vector2.zero;
					break;
				case CharacterInput.AimCursorLock.Sticky:
					// The break-away threshold is 1.785 times the per-device assist value.
					float cursorReturnMaxForce = parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse ? GameSettings.AIM_ASSIST_GLOBAL_VALUE_KEYBOARD : GameSettings.AIM_ASSIST_GLOBAL_VALUE_JOYPAD;

					if (parentInput.ControlInterface_fire.CONTROLLERNAME_CURSOR_RETURN != null && parentInput.ControlInterface_fire.RewiredPlayer.GetButtonDown (parentInput.ControlInterface_fire.CONTROLLERNAME_CURSOR_RETURN)) {
						// Cursor return recentres the crosshair and sets a delta 1 unit over the
						// threshold, so the check below always breaks the lock to Free on this
						// same frame.
						mouseDelta = (transform.position - aimCrosshair.transform.position).normalized * (1.785f * cursorReturnMaxForce + 1f);
						aimCrosshair.transform.localPosition = Vector3.zero;
						aimCrosshair.GetComponent<UI_PlayerAimScope> ().ClearAssistedAimTarget ();
					}

					if (mouseDelta.magnitude > 1.785f * cursorReturnMaxForce) {
						CursorLock = CharacterInput.AimCursorLock.Free;
						mouseDelta = Vector3.zero;
					}
					break;
				default:
					// Also use the joypad button for centering
					if (parentInput.ControlInterface_fire.CONTROLLERNAME_CURSOR_RETURN != null && parentInput.ControlInterface_fire.RewiredPlayer.GetButtonDown (parentInput.ControlInterface_fire.CONTROLLERNAME_CURSOR_RETURN)) {
						mouseDelta = Vector2.zero;
						aimCrosshair.transform.localPosition = Vector3.zero;
					}
					if(parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse || joypadControlMode == JoypadMode.Normal){
						aimCrosshair.transform.localPosition += mouseDelta;
					}else{
						// Farther targets move more slowly: distance 1 gives 16, 2 gives 8, and 8
						// gives 2, which is clamped up to 4. A distance of 0 divides to infinity
						// and clamps to 16.
						float movementForce = Mathf.Clamp(16f / circularAimModeCurrentDistance, 4f, 16f);
						aimCrosshair.transform.localPosition = Vector3.Lerp(aimCrosshair.transform.localPosition, mouseDelta, Time.deltaTime * movementForce);
					}
					break;
			}

			// Set fire angle
			aimAngle = Mathf.Atan2 (aimCrosshair.position.y - transform.position.y, aimCrosshair.position.x - transform.position.x);

			// Scripted mode skips fire, reload and release tracking entirely.
			if (parentInput.currentMode != CarInput.ControllerMode.Scripted) {
				if (!LockFireInput) {
					// Fire gun
					if (!fireLock) {
						// Fire triggers on the fire button, a positive fire axis such as an analog
						// trigger, or a throw press when a throwable is set; a weapon takes
						// precedence over the throwable.
						if (parentInput.ControlInterface_fire.RewiredPlayer.GetButton (parentInput.ControlInterface_fire.CONTROLLERNAME_FIRE_GUN) || parentInput.ControlInterface_fire.RewiredPlayer.GetAxisRaw (parentInput.ControlInterface_fire.CONTROLLERNAME_FIRE_GUN) > 0 || (throwableData != null && parentInput.ControlInterface_fire.RewiredPlayer.GetButtonDown (parentInput.ControlInterface_fire.CONTROLLERNAME_THROW))) {
							// In Stick mode, firing needs the stick target or the crosshair to be
							// more than 0.5 from centre (squared length over 0.25), so a resting
							// stick does not shoot.
							if (parentInput.ControlInterface_fire.ControllerMode == CharacterInput.ControlInterfaceNames.ControllerClass.KeyboardMouse || joypadControlMode == JoypadMode.Normal || (mouseDelta.sqrMagnitude > 0.5f * 0.5f || ((Vector2)aimCrosshair.localPosition).sqrMagnitude > 0.5f * 0.5f)) {
								if (weaponData != null) {
									FireGun ();
								} else if (throwableData != null) {
									Throw ();
								}
							}
						}
					} else {
						if (parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).tagHash == Globals.AnimatorHashes.CarAnimator.Tags.Idle || parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash == Globals.AnimatorHashes.CarAnimator.States.ReturnFromShoot) {
							fireLock = false;
						}
					}
				}

				if (parentInput.ControlInterface_fire.RewiredPlayer.GetButtonDown (parentInput.ControlInterface_fire.CONTROLLERNAME_RELOAD)) {
					reloadRequest = true;
				}

				if (!buttonreleased && !parentInput.ControlInterface_fire.RewiredPlayer.GetButton (parentInput.ControlInterface_fire.CONTROLLERNAME_FIRE_GUN) && parentInput.ControlInterface_fire.RewiredPlayer.GetAxisRaw (parentInput.ControlInterface_fire.CONTROLLERNAME_FIRE_GUN) == 0) {
					buttonreleased = true;
				}

				if (reloadRequest && weaponData != null) {
					// A reload waits until the driver is idle, so a request made mid-shot is held
					// until then.
					if (parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).tagHash == Globals.AnimatorHashes.CarAnimator.Tags.Idle) {
						// One increment per press, clamped to maxAmmo: 3 ammo plus 2 per click
						// with a max of 6 gives 5, and the next press gives 6.
						AmmoCount = Mathf.Clamp (AmmoCount + weaponData.bulletReloadedPerClick, 0, weaponData.maxAmmo);
						OnAmmoChange.Invoke(AmmoCount);
						parentAnimator.Play (Globals.AnimatorHashes.CarAnimator.States.Driver_Reload);
						AudioHelper.PlaySound (weaponData.sound_reload, transform.position);
						reloadRequest = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// fireLock is set for non-automatic weapons even when the gun is empty, so an empty click also
	/// waits for the idle state.
	/// </summary>
	public void FireGun(){
		fireLock = weaponData != null && weaponData.allowAutomatic == false;
		// fire a bullet in the direction of the gun for some distance and convey the fire status to the car animator
		if (AmmoCount <= 0) {
			if (buttonreleased) {
				AudioHelper.PlaySound (weaponData.sound_noAmmo, transform.position);
				buttonreleased = false;
			}
		} else {
			StartCoroutine (FireGun_ (0));
		}
	}

	IEnumerator FireGun_(float animationPercentageShootMoment){
		int firePoints = 8;
		if (weaponData != null) {
			firePoints = weaponData.firePoints.Length;
		}

		if (parentAnimator != null) {
			int animTag = parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).tagHash;
			// Starts only from Idle or ReturnFromShoot; otherwise the coroutine ends without
			// firing.
			if ( animTag == Globals.AnimatorHashes.CarAnimator.Tags.Idle || parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash == Globals.AnimatorHashes.CarAnimator.States.ReturnFromShoot) { // safety check; shouldn't happen
				float angle = 0f;
				float firingAngle = 0f;
				int angleIndex = 0;
				
				firingAngle = aimAngle;
				// Atan2 negatives are shifted up by 2π, and exactly 0 stays 0. With 8 fire points
				// (45° each), an aimAngle of -0.5 gives 5.783 / 0.785 ≈ 7.36, so index 7; an index
				// equal to firePoints wraps to 0 through the modulo.
				angle = aimAngle > 0 ? aimAngle : Mathf.PI * 2 + aimAngle;

				if(angle > Mathf.PI * 2){
					angle -= Mathf.PI * 2;
				}

				angleIndex = Mathf.RoundToInt (angle / ((Mathf.PI * 2) / firePoints)) % firePoints;

				parentAnimator.SetFloat (Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle, angle);
				parentAnimator.Play (Globals.AnimatorHashes.CarAnimator.States.Shoot);
				parentAnimator.SetTrigger (Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
				
				// Waits frame by frame until the driver layer enters ShootLoop before any bullet
				// leaves.
				while (parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash != Globals.AnimatorHashes.CarAnimator.States.ShootLoop) {
					yield return null;
				}

				// A burstCount of 0 or less still fires one bullet.
				for (int i = 0; i < Mathf.Max(weaponData.burstCount, 1); i++) {
					if(!lockBurstDirection){
						angle = 0f;
						firingAngle = 0f;
						angleIndex = 0;
						
						angle = aimAngle > 0 ? aimAngle : Mathf.PI * 2 + aimAngle;

						if(angle > Mathf.PI * 2){
							angle -= Mathf.PI * 2;
						}

						angleIndex = Mathf.RoundToInt (angle / ((Mathf.PI * 2) / firePoints)) % firePoints;
					}

					parentAnimator.SetFloat (Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle, angle);

					float shootTime = -1f;
					int repeatCount = 0;

					// Yields at least one frame, then waits until the fractional part of
					// normalizedTime reaches 0.5, the middle of the current loop.
					do {
						yield return null;
						shootTime = parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime -
											(int)parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
					} while(shootTime < 0.5f);
				
					// The direction is re-aimed from the chosen fire point to the crosshair with
					// ±2° random spread, so an offset muzzle still hits the crosshair.
					Vector2 firePos = (Vector2)transform.position + weaponData.firePoints [angleIndex].firePoint;
					firingAngle = Mathf.Atan2 (aimCrosshair.transform.position.y - firePos.y, aimCrosshair.transform.position.x - firePos.x);
					Vector2 fireDir = Quaternion.Euler (0, 0, firingAngle * Mathf.Rad2Deg + Random.Range(-2f, 2f)) * Vector2.right;
					SingletonMonoBehaviour<BulletManager>.instance.Fire (gameObject, firePos, firePos + fireDir, weaponData.range, BulletManager.BulletType.ChaseBullet, parentInput.solidArea, fireIgnoreList);
					AudioHelper.PlaySound (weaponData.sound_shoot, firePos);
					AmmoCount--;
					OnAmmoChange.Invoke(AmmoCount);
					// Waits for the integer part of normalizedTime to rise, so each bullet of a
					// burst gets its own animation loop.
					repeatCount = (int)parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
					
					while (repeatCount == (int)parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime) {
						yield return null;
					}
				}

				parentAnimator.SetTrigger (Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
			}
		}
	}

	/// <summary>
	/// Throws always set fireLock, so holding the button never repeats them.
	/// </summary>
	public void Throw(){
		fireLock = true;
		StartCoroutine (Throw_ ());
	}

	IEnumerator Throw_(){
		if (parentAnimator != null) {
			int animTag = parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).tagHash;
			// Unlike bullets, a throw starts only from Idle, not from ReturnFromShoot.
			if ( animTag == Globals.AnimatorHashes.CarAnimator.Tags.Idle) { // safety check; shouldn't happen
				float angle = 0f;
				float firingAngle = 0f;
				int angleIndex = 0;

				firingAngle = aimAngle;
				angle = aimAngle > 0 ? aimAngle : Mathf.PI * 2 + aimAngle; 

				if(angle > Mathf.PI * 2){
					angle -= Mathf.PI * 2;
				}

				angleIndex = Mathf.RoundToInt (angle / (Mathf.PI / 4)) % 8;
				parentAnimator.SetFloat (Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle, angle);
				parentAnimator.Play (Globals.AnimatorHashes.CarAnimator.States.Shoot);
				parentAnimator.SetTrigger (Globals.AnimatorHashes.CarAnimator.Parameters.StartShooting);
				
				while (parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash != Globals.AnimatorHashes.CarAnimator.States.ShootLoop) {
					yield return null;
				}
				
				angle = 0f;
				firingAngle = 0f;
				angleIndex = 0;

				angle = aimAngle > 0 ? aimAngle : Mathf.PI * 2 + aimAngle; 
				
				if(angle > Mathf.PI * 2){
					angle -= Mathf.PI * 2;
				}

				// Throw points use 4 sectors of 90°: an aimAngle of 2.0 gives 2.0 / 1.571 ≈ 1.27,
				// so index 1, and 2π wraps to 0. throwPoints needs at least 4 entries.
				angleIndex = Mathf.RoundToInt (angle / (Mathf.PI / 2)) % 4;
				parentAnimator.SetFloat (Globals.AnimatorHashes.CarAnimator.Parameters.ShootingAngle, angle);

				// animationDelay is the loop fraction (0 to 1 of normalizedTime) at which the
				// throw is released.
				float syncTime = throwableData.throwPoints[angleIndex].animationDelay;

				float shootTime = -1f;
				int repeatCount = 0;

				do {
					yield return null;
					shootTime = parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime -
						(int)parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
				} while(shootTime < syncTime);
				
				Vector2 firePos = (Vector2)transform.position + throwableData.throwPoints [angleIndex].throwPoint;
				firingAngle = Mathf.Atan2 (aimCrosshair.transform.position.y - firePos.y, aimCrosshair.transform.position.x - firePos.x);
				Vector2 fireDir = Quaternion.Euler (0, 0, firingAngle * Mathf.Rad2Deg + Random.Range (-2f, 2f)) * Vector2.right;
				// The throw is aimed at the crosshair's world position and is credited to the
				// parent CarInput's object.
				SingletonMonoBehaviour<BulletManager>.instance.Throw (parentInput.gameObject, firePos, aimCrosshair.transform.position, throwableData.range, throwableData.throwableType, parentInput.solidArea);
				AudioHelper.PlaySound (throwableData.audio_throw, firePos);

				repeatCount = (int)parentAnimator.GetCurrentAnimatorStateInfo (Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime;
				
				while (repeatCount == (int)parentAnimator.GetCurrentAnimatorStateInfo(Globals.AnimatorHashes.CarAnimator.Layers.Driver).normalizedTime) {
					yield return null;
				}

				parentAnimator.SetTrigger (Globals.AnimatorHashes.CarAnimator.Parameters.StopShooting);
			}
		}
	}

	/// <summary>
	/// No clamp is applied, so any count, including negative or above maxAmmo, is stored and
	/// reported as given.
	/// </summary>
	public void SetAmmo(int count){
		AmmoCount = count;
		if(OnAmmoChange != null){
			OnAmmoChange.Invoke (AmmoCount);
		}
	}

	/// <summary>
	/// With the default 0, the Stick-mode radius eases up from the centre toward the base distance,
	/// and the lerp rate stays at its maximum of 16 until it grows.
	/// </summary>
	public void ResetCircularDistance(float forceValue = 0f){
		circularAimModeCurrentDistance = forceValue;
	}
}
