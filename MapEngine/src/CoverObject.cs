/*
 * Cover that characters crouch or roll behind. Each character that registers stores its angle from
 * the cover's foot area. While at least one character is registered, the component and its solid
 * collider stay enabled. Update drops characters that leave the activation area, stop ducking or
 * rolling, or are disabled, and turns everything off when none remain. Destroyable cover takes
 * damage through a hit-point health object whose maximum equals the sprite count. At zero it
 * sinks, disables its colliders and shadow, and spawns effects and an optional replacement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MapEngine.Serialization;

[MapSerialization(MapSerialization.MapSerializationType.Cover)]
public class CoverObject : MapObject  
{
	public List<CharacterInput> RegisteredCharacters {get; private set;}
	public Dictionary<CharacterInput, float> RegisteredCharactersAngles {get; private set;}
    /// <summary>
    /// 25 degrees converted to radians, about 0.436.
    /// </summary>
    private const float VAULT_ALLOWANCE_ANGLE = 25f / (180f / Mathf.PI);
    public const float VAULT_ALLOWANCE_DISTANCE = 0.5f;
    private const float UPWARD_COVER_OFFEST = 1.4f;
	public Bounds activationArea;
	public float bulletStopProbability = 0.5f;
    public bool canVault = true;
    public bool destroyable;
    public SpriteFX.FXType destructionFX = SpriteFX.FXType.HitEffect_WoodenPlank;
	/// <summary>
	/// Packs the box collider's original offset.y into x and its size.y into y. It is set at most
	/// once, on the first enlargement, and is used to restore the box.
	/// </summary>
	private Vector2? originalBounds;

	/// <summary>
	/// Static registry of every started cover; entries are added in Start and removed in OnDestroy.
	/// </summary>
	public static List<CoverObject> instances = new List<CoverObject>();
	private CharacterHealth Health;
	public float armorValue;

	public Sprite[] sprites;

	public GameObject destroyedReplacementObject;

    public AudioHelper.ObjectHitMaterial hitMaterial;

	public Action<GameObject, Vector2> OnBulletHit;

	void Start()
	{
		instances.Add(this);

		// The activation box is re-centred on the foot area at z = 0; its size is whatever was set
		// on the component.
		activationArea.center = new Vector3(footArea.bounds.center.x, footArea.bounds.center.y, 0f);

        // Cover starts idle with its solid collider off. Only RegisterCharacter switches them on.
        enabled = false;
        solidArea.enabled = false;

		RegisteredCharacters = new List<CharacterInput>();
		RegisteredCharactersAngles = new Dictionary<CharacterInput, float>();
		
		// One hit point per damage sprite, with a minimum of one when there are no sprites.
		Health = new CharacterHealth(null, CharacterHealth.HealthMode.HitPoints, Mathf.Max(sprites.Length, 1), 0f, 0f, true);
		
	}

	void Update()
	{
		// Nothing is pruned while the game is paused.
		if (Time.timeScale == 0f) return;

		// The loop iterates backwards so that RemoveAt does not skip the next entry.
		for (int i = RegisteredCharacters.Count - 1; i >= 0; i--)
        {
            // A destroyed cover, with zero hit points, releases every registered character on the
            // next unpaused frame.
            if (RegisteredCharacters[i] == null || !RegisteredCharacters[i].enabled ||
		        !activationArea.Contains(RegisteredCharacters[i].FootPosition) ||
                (!RegisteredCharacters[i].IsDucking && !RegisteredCharacters[i].IsRolling) ||
                (Health != null && Health.HitPoints <= 0))
            {
                RegisteredCharactersAngles.Remove(RegisteredCharacters[i]);
                RegisteredCharacters[i].UnregisterFromCover(this);
                RegisteredCharacters.RemoveAt(i);
            }
        }
		
        // With nobody behind the cover, the component and its solid collider go idle. The box
        // height and offset are restored from the packed values.
        if (RegisteredCharacters.Count == 0)
        {
            enabled = false;
            solidArea.enabled = false;

            //restore original bounds
            if (originalBounds.HasValue && solidArea is BoxCollider2D)
            {
                BoxCollider2D bc = (BoxCollider2D)solidArea;
                bc.size = new Vector2(bc.size.x, originalBounds.Value.y);
                bc.offset = new Vector2(bc.offset.x, originalBounds.Value.x);
            }
        }
	}

	void OnDestroy()
	{
		instances.Remove(this);
	}

	public void RegisterCharacter(CharacterInput character)
	{
		RegisteredCharacters.Add(character);
        character.RegisterToCover(this);

		// The angle runs from the foot-area centre to the character's foot, in the range -π to π.
		// Positive values mean the character is above the centre.
		Vector2 dir = (Vector2)(character.FootPosition) - (Vector2)footArea.bounds.center;
        float angle = Mathf.Atan2(dir.y, dir.x);
        RegisteredCharactersAngles[character] = angle;

        if (!enabled)
        {
            enabled = true;
            solidArea.enabled = true;
        }
     
        //cheaty bit of machyness to account covers instead of waiting for a break in the cover.
        float phi = Mathf.Atan(solidArea.bounds.size.y / solidArea.bounds.size.x);

        if (angle >= phi * .95f && angle <= Mathf.PI - phi * .95f && solidArea is BoxCollider2D)
        {
            BoxCollider2D bc = (BoxCollider2D)solidArea;
            if (!originalBounds.HasValue)
            {
                originalBounds = new Vector2(bc.offset.y, bc.size.y);
            }

            // The box height grows by a factor of 1.4 and its offset rises by a quarter of the
            // added height. For an original height of 1, the size becomes 1.4 and the offset goes
            // up by 0.1.
            bc.size = new Vector2(bc.size.x, originalBounds.Value.y * UPWARD_COVER_OFFEST);
            bc.offset = new Vector2(bc.offset.x, originalBounds.Value.x + (originalBounds.Value.y * UPWARD_COVER_OFFEST - originalBounds.Value.y) * 0.25f);
        }
	}

    /// <summary>
    /// Only registered characters can vault, and only within four foot radii of the foot-area box.
    /// On that early exit, angle is left at float.MaxValue; otherwise it receives the angle between
    /// the move direction and the direction to the cover.
    /// </summary>
    public bool CanBeVaultedBy(CharacterInput character, out float angle)
    {
        angle = float.MaxValue;

        if (!canVault ||
            !RegisteredCharacters.Contains(character) || footArea == null)
            return false;

        //distance between character's leg and cover
        float distX = Mathf.Abs(character.FootPosition.x - footArea.bounds.center.x) - footArea.bounds.extents.x;
        float distY = Mathf.Abs(character.FootPosition.y - footArea.bounds.center.y) - footArea.bounds.extents.y;
        float dist = Mathf.Sqrt(Mathf.Max(distX, 0f) * Mathf.Max(distX, 0f) + Mathf.Max(distY, 0f) * Mathf.Max(distY, 0f));

        if (dist > character.FootRadius * 4f)
        {
            return false;
        }

        Vector2 move_dir = character.currentAxis.normalized;
        Vector2 point_dir = ((Vector2)footArea.bounds.center - (Vector2)character.FootPosition).normalized;

        // A zero input axis normalizes to zero, which makes the dot product 0 and the angle π/2.
        // Such a character can never vault.
        float ang = Mathf.Acos(Vector2.Dot(move_dir, point_dir));

        angle = ang;

        //vaulting from a vertical position is strict
        if (distX < 0f && Mathf.Abs(move_dir.y) >= 0.9f && ang < Mathf.PI * 0.5f)
            return footArea.bounds.size.y <= VAULT_ALLOWANCE_DISTANCE;

        if (distY < 0f && Mathf.Abs(move_dir.x) >= 0.9f && ang < Mathf.PI * 0.5f)
            return footArea.bounds.size.x <= VAULT_ALLOWANCE_DISTANCE;

        // In every other case the character must head within 25 degrees of the cover centre.
        return Mathf.Abs(ang) <= VAULT_ALLOWANCE_ANGLE;
    }

	public bool IsPointInsideActivationArea(Vector3 point)
	{
		// The point must lie in the activation box and also within a circle whose radius is the
		// box's x half-extent.
		return activationArea.Contains(point) && ((Vector2)point - (Vector2)footArea.bounds.center).magnitude <= activationArea.extents.x;
	}

	public void ApplyDamage(float damageValue, bool ignoreInvulnerabilityWindow = false)
	{
		// Damage is ignored once the cover is broken or if it is not destroyable.
		if (Health.HitPoints <= 0 || !destroyable)
			return;

		Health.Hit(damageValue, Time.timeSinceLevelLoad, ignoreInvulnerabilityWindow);
		
		if (Health.HitPoints <= 0)
		{
			// The broken cover is sunk by twice the foot-area height through the map object's
			// height offset.
			GetComponent<MapObjectBehaviour>().heightOffset = -footArea.bounds.size.y * 2f;
			GetComponent<MapObjectBehaviour>().FixPosition();
			
			solidArea.enabled = false;
			
			gameObject.tag = "Untagged";
			
			footArea.enabled = false;

            var shadowCaster = GetComponentInChildren<ObjectShadowCaster>();

            if (shadowCasterPrefab != null)
            {
                shadowCaster.enabled = false;

                if (shadowCaster.RegisteredLightSources != null)
                {
                    shadowCaster.RegisteredLightSources.RemoveCaster(shadowCaster);
                }

                shadowCaster.RegisterLightSource(null);
            }

			if (destructionFX != SpriteFX.FXType.None)
            {
                // Six effect positions are spawned: three jittered around the centre, then three
                // offset to the sides.
                SpriteFX.SpawnEffects(destructionFX,
                                      gameObject,
                                      new Vector3[]
                                      {
                                          transform.position + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(-0.1f, 0.1f)), 
                                          transform.position + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(-0.1f, 0.1f)), 
                                          transform.position + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(-0.1f, 0.1f)), 

                                          transform.position + new Vector3(UnityEngine.Random.Range(0.1f, 0.4f), UnityEngine.Random.Range(-0.1f, 0.1f)), 
                                          transform.position + new Vector3(UnityEngine.Random.Range(-0.4f, 0.1f), UnityEngine.Random.Range(-0.1f, 0.1f)), 
                                          transform.position + new Vector3(UnityEngine.Random.Range(0.1f, -0.4f), UnityEngine.Random.Range(-0.1f, 0.1f)), 
                                      },
                                      0f);
            }

            AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTBREAK, transform.position, "Material", (int)hitMaterial);
			
			if (destroyedReplacementObject != null)
			{
				// The original object is deactivated and an instance of the replacement takes its
				// parent and position. Its animator, if any, is set to play a permanent one-shot.
				gameObject.SetActive(false);
				GameObject go = Instantiate(destroyedReplacementObject) as GameObject;
				go.transform.SetParent(transform.parent);
				go.transform.position = transform.position;
				
				var anim = go.GetComponent<Animator>();
				if (anim != null)
				{
					anim.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
					anim.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
					anim.enabled = true;
				}
            }

            if (shadowCasterPrefab != null)
            {
                ObjectShadowCaster caster = null;

                caster = transform.GetComponentInChildren<ObjectShadowCaster>();

                if (caster != null)
                {
                    caster.enabled = false;
                    caster.gameObject.SetActive(false);
                }
            }
		}
		
		if (sprites.Length > 1)
		{
			//change the sprite depending on the cover's health
			int index = (int)Health.StartingValue - (int)Health.HitPoints - 1;
			GetComponent<SpriteRenderer>().sprite = sprites[Mathf.Clamp(index, 0, sprites.Length - 1)];
		}
	}

	public void PlayHitSound()
	{
        AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, transform.position, "Material", (int)hitMaterial);
	}

    /// <summary>
    /// Returns the min and max Atan2 angles, in radians, from testingPosition to the four corners
    /// of the solid area or the foot area. The angles are compared raw in the range -π to π, so
    /// corners on both sides of the negative x axis give a range close to the full circle.
    /// </summary>
    public void CalculateProtectionAngle(Vector2 testingPosition, out float minAngle, out float maxAngle)
    {
        minAngle = float.MaxValue;
        maxAngle = float.MinValue;

        Vector2[] dirs = new Vector2[4];

        bool originalSolidAreaState = solidArea.enabled;
        // The solid collider is enabled for the test so that its overlap and bounds are used, then
        // returned to its previous state.
        solidArea.enabled = true;

        // The solid area's corners are used when the point is outside it and not above the foot
        // area's top. Otherwise the foot area's corners are used.
        if (!solidArea.OverlapPoint(testingPosition) && testingPosition.y <= footArea.bounds.max.y)
        {
            dirs[0] = new Vector2(solidArea.bounds.min.x, solidArea.bounds.min.y) - testingPosition;
            dirs[1] = new Vector2(solidArea.bounds.min.x, solidArea.bounds.max.y) - testingPosition;
            dirs[2] = new Vector2(solidArea.bounds.max.x, solidArea.bounds.min.y) - testingPosition;
            dirs[3] = new Vector2(solidArea.bounds.max.x, solidArea.bounds.max.y) - testingPosition;
        }
        else
        {
            dirs[0] = new Vector2(footArea.bounds.min.x, footArea.bounds.min.y) - testingPosition;
            dirs[1] = new Vector2(footArea.bounds.min.x, footArea.bounds.max.y) - testingPosition;
            dirs[2] = new Vector2(footArea.bounds.max.x, footArea.bounds.min.y) - testingPosition;
            dirs[3] = new Vector2(footArea.bounds.max.x, footArea.bounds.max.y) - testingPosition;
        }

        solidArea.enabled = originalSolidAreaState;

        for(int i = 0; i < dirs.Length; i++)
        {
            float angle = Mathf.Atan2(dirs[i].y, dirs[i].x);
            if (angle > maxAngle)
                maxAngle = angle;
            if (angle < minAngle)
                minAngle = angle;
            
        }
    }
	
	void OnDrawGizmosSelected()
    {
        Gizmos.color = RegisteredCharacters != null && RegisteredCharacters.Count > 0 ? Color.green : Color.yellow;
        // In the editor the gizmo sits FootOffset below the transform. While playing it uses the
        // activation centre. It is green while characters are registered.
        Gizmos.DrawWireCube(Application.isPlaying ? activationArea.center : transform.position + Vector3.down * FootOffset, activationArea.size);
		Gizmos.DrawWireSphere(Application.isPlaying ? activationArea.center : transform.position + Vector3.down * FootOffset, activationArea.size.x * 0.5f);
    }
}
