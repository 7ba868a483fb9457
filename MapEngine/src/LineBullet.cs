/*
 * Draws a pooled bullet trail as a quad, one pixel high, stretched from the muzzle to the point
 * where the shot stops, and works out along the way what that shot hits. Fire places and orients
 * the trail. CalculateHitPoint then casts rays against the solid-objects mask again and again,
 * moving each collider the shot passes through onto layer 2 and into ignoreList, until something
 * stops it or nothing is left in range, and finally puts those colliders back. Hits on characters,
 * cover, ricochet surfaces, props and cars apply their effects there and start feedback coroutines
 * that change fadeSpeed and vertex colours. Update advances the fade through UV channel 1 and
 * returns the object to the pool when the fade ends, and Recycle clears per-shot state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LineBullet : PooledObject
{
	/// <summary>
	/// Progress runs from 0 to 1 as AnimationTimer climbs to this value; at the default fade speed
	/// of 0.75 that takes 1.2 / 0.75 = 1.6 seconds.
	/// </summary>
	public const float LIFE_TIME = 1.2f;
	private const float DEFAULT_FADE_SPEED = 0.75f;
	private const float SCALE_MULTIPLIER_PISTOL = 0.5f;
	private const float SCALE_MULTIPLIER_SHOTGUN = 2f;
	private const float SCALE_MULTIPLIER_CHASE = 1f;
	private const float SCALE_MULTIPLIER_REVOLVER = 1f;
	private const float SCALE_MULTIPLIER_RICOCHET = 0.5f;
	private const float TAILFADE_SHOTGUN = 0.2f;
	private const float TAILFADE_PISTOL = .75f;
	private const float TAILFADE_REVOLVER = 1f;
	private const float TAILFADE_RICOCHET = 1f;
	private const float TAILFADE_CHASE = 0f;

	public MeshFilter bulletRenderer;
	public Material material;
	private Vector2 startPos;
	private Vector2 hitPoint;
	public AnimationCurve scaleCurve;
	private float scaleMultiplier = SCALE_MULTIPLIER_REVOLVER;
	private float tailFadeSpeed = TAILFADE_REVOLVER;
	private BulletManager.BulletType bulletType;
	public float lineDuration;
		
	/// <summary>
	/// Colliders this shot must pass through; each is also moved to layer 2 so raycasts skip it,
	/// and CalculateHitPoint empties the list after putting them back on the solid-objects layer.
	/// </summary>
	private List<UnityEngine.Collider2D> ignoreList = new List<UnityEngine.Collider2D>();
	public Vector2 Direction  
	{
		get;
		private set;
	}
	public float AnimationTimer 
	{
		get;
		private set;
	}
	/// <summary>
	/// One entry per mesh vertex, written to UV channel 1 every frame.
	/// </summary>
	private List<Vector2> progressList = new List<Vector2>();
	private float fadeSpeed = DEFAULT_FADE_SPEED;
	/// <summary>
	/// Revolver hits counted within one shot, capped at 9 and reset in Recycle.
	/// </summary>
	private int comboCount;
	
	void Awake()
	{
		if (bulletRenderer.sharedMesh == null)
		{
			bulletRenderer.sharedMesh = new Mesh();
			
			// One unit long along x, so the x scale Fire sets equals the trail length in world
			// units; 1 / DEFAULT_PPU high, hanging below the line.
			bulletRenderer.sharedMesh.SetVertices(new List<Vector3>() 
			                                      {
				new Vector3(0, 0, 0), 
				new Vector3(1, 0, 0),
				
				new Vector3(0, -1 / Globals.Globals.DEFAULT_PPU, 0),
				new Vector3(1, -1 / Globals.Globals.DEFAULT_PPU, 0)
			});
			
			// Vertices 0 and 2 sit at the muzzle end and 1 and 3 at the far end, which is why the
			// feedback colour lists alternate.
			bulletRenderer.sharedMesh.SetIndices(new int[] { 0, 1, 2, 2, 1, 3}, MeshTopology.Triangles, 0);
			
			// UV x runs from 0 at the muzzle to 1 at the far end; y is 0 on both edges.
			bulletRenderer.sharedMesh.SetUVs(0, new List<Vector2>() 
			                                 {
				new Vector2(0, 0), 
				new Vector2(1, 0),
				new Vector2(0, 0),
				new Vector2(1, 0)
			});

            // Set once, when the mesh is first built.
            material.SetFloat("_LifeTime", LIFE_TIME);

			progressList.Add(new Vector2(0, 0));
			progressList.Add(new Vector2(0, 0));
			progressList.Add(new Vector2(0, 0));
			progressList.Add(new Vector2(0, 0));
		}
	}
	
	void Update()
	{
		// fadeSpeed sets the pace: at 0.75 progress reaches 1 after 1.6 s, at 4 after 0.3 s.
		AnimationTimer += Time.deltaTime * fadeSpeed;
		float progress = AnimationTimer / LIFE_TIME;
		
		// x carries progress and y the tail fade speed for the material to read, the same value on
		// all four vertices.
		progressList[0] = new Vector2(progress, tailFadeSpeed);
		progressList[1] = new Vector2(progress, tailFadeSpeed);
		progressList[2] = new Vector2(progress, tailFadeSpeed);
		progressList[3] = new Vector2(progress, tailFadeSpeed);
		bulletRenderer.sharedMesh.SetUVs(1, progressList);
		
		// Thickness is 1 plus the curve at this progress times scaleMultiplier; with melee's 0 it
		// stays 1, while x keeps the length Fire set.
		transform.localScale = new Vector3(transform.localScale.x, 1f + scaleCurve.Evaluate(progress) * scaleMultiplier, 1);
		// Progress can pass 1 within one frame; the object returns to the pool as soon as progress
		// reaches 1.
		if (progress >= 1f)
		{
			DestroyPooled();
		}
	}
	
	/// <summary>
	/// bulletType, Direction, startPos and the invulnerability flag are stored before hit
	/// resolution because CalculateHitPoint and CheckCoverSituation read them; the per-type switch
	/// runs after it.
	/// </summary>
	public void Fire(Vector3 startingPos, Vector3 targetPos, float maxRange, BulletManager.BulletType bulletType, Collider2D firingCollider = null, List<UnityEngine.Collider2D> ignoreList = null, bool ignoreInvulnerabilityWindow = false)
	{
		transform.position = startingPos;
		startPos = startingPos;

		// Unit vector from start to target; maxRange, not the distance to the target, bounds the
		// ray.
		Direction = (targetPos - startingPos).normalized;

		this.bulletType = bulletType;
		this.ignoreInvulnerabilityWindow = ignoreInvulnerabilityWindow;

		// The shooter's collider and any extra ones are moved to layer 2 and remembered, so the
		// first raycast passes through them and CalculateHitPoint later returns them to the
		// solid-objects layer.
		if (firingCollider != null)
		{
			firingCollider.gameObject.layer = 2;
			this.ignoreList.Add(firingCollider);
		}
		if (ignoreList != null)
		{
			for (int i = 0; i < ignoreList.Count; i++)
			{
				if (ignoreList[i] != null)
				{
					ignoreList[i].gameObject.layer = 2;
					this.ignoreList.Add(ignoreList[i]);
				}
			}
		}

		// Sets hitPoint, so length and rotation can only be computed after it.
		CalculateHitPoint(maxRange, targetPos);
		
		// The quad is one unit long, so this x scale makes it span from start to hitPoint.
		transform.localScale = new Vector3((hitPoint - startPos).magnitude, 1f, 1);
		
		// Rotates local x onto Direction; for Direction (0, 1) this is 90 degrees.
		transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg);
		
		switch(bulletType)
		{
		case BulletManager.BulletType.Pistol:
			scaleMultiplier = SCALE_MULTIPLIER_PISTOL;
			tailFadeSpeed = TAILFADE_PISTOL;
			break;
			
		case BulletManager.BulletType.Revolver:
			scaleMultiplier = SCALE_MULTIPLIER_REVOLVER;
			tailFadeSpeed = TAILFADE_REVOLVER;
			break;
			
		case BulletManager.BulletType.Shotgun:
			// Each shotgun trail gets its own thickness factor between 1.5 and 2.5.
			scaleMultiplier = UnityEngine.Random.Range(1.5f, 2.5f);
			tailFadeSpeed = TAILFADE_SHOTGUN;
			break;
			
		case BulletManager.BulletType.RicochetBullet:
			scaleMultiplier = SCALE_MULTIPLIER_RICOCHET;
			tailFadeSpeed = TAILFADE_RICOCHET;
			break;
		
		// Melee trails start at the end of their life: the next Update sees progress of at least 1
		// and returns the object to the pool.
		case BulletManager.BulletType.Melee:
		case BulletManager.BulletType.MeleeInstantKill:
			scaleMultiplier = 0f;
			tailFadeSpeed = 100;
			AnimationTimer = LIFE_TIME;
			break;

		case BulletManager.BulletType.ChaseBullet:
			scaleMultiplier = SCALE_MULTIPLIER_CHASE;
			tailFadeSpeed = TAILFADE_CHASE;
			break;
		}
	}
	/// <summary>
	/// Cached once for all bullets; -1 marks it as not yet looked up.
	/// </summary>
	private static LayerMask solidObjectsLayerMaskIndex = -1;
	/// <summary>
	/// Casts from startPos along Direction up to maxDistance. A pass that stops the shot sets hit;
	/// any other pass hides the struck collider and casts again, so a piercing shot can affect
	/// several objects in one call. hitPoint is rewritten on each pass that hits, so its final
	/// value comes from the last collider handled or from the range limit.
	/// </summary>
	private void CalculateHitPoint(float maxDistance, Vector2 targetPoint)
	{
		if (solidObjectsLayerMaskIndex == -1)
		{
			solidObjectsLayerMaskIndex = LayerMask.GetMask(Globals.LayerDictionary.SOLID_OBJECTS);
		}
		bool hit = false;
		int cnt = 0;
		// At most 1000 passes; past 500, each pass also logs an error.
		while (!hit && cnt < 1000)
		{
			cnt++;
			if (cnt > 500)
			{
				Debug.LogError("!!!");
			}
			RaycastHit2D rayHit = Physics2D.Raycast(startPos, Direction, maxDistance, solidObjectsLayerMaskIndex);
			if (rayHit.collider != null)
			{	
				bool checkSuccessful = true;
				if (ignoreList.Contains(rayHit.collider))
				{
					checkSuccessful = false;
					hit = false;
				}
				else if (rayHit.collider.gameObject.CompareTag(Globals.TagDictionary.COVER))
				{
					// Ricochet bullets pass every cover. Other types ask CheckCoverSituation, and
					// a revolver passes even when the cover stopped it, after the damage and hit
					// effects there have been applied.
					if (bulletType != BulletManager.BulletType.RicochetBullet)
					{
						checkSuccessful = CheckCoverSituation(rayHit.point, rayHit.collider.transform.parent.gameObject.GetComponent<CoverObject>());

						if (checkSuccessful && bulletType == BulletManager.BulletType.Revolver)
						{
							checkSuccessful = false;
						}
					}
					else
					{
						checkSuccessful = false;
					}
				}
				else if (rayHit.collider.transform.parent != null && rayHit.collider.transform.parent.gameObject.CompareTag(Globals.TagDictionary.ENEMY) && owner.CompareTag(Globals.TagDictionary.ENEMY))
				{
					checkSuccessful = false;
				}
				
				if (checkSuccessful)
				{
					bool isFloatingObject = false;
					bool updateSprite = false;
					// Start of the inward probe: a quarter of the collider's bounds diagonal
					// beyond the contact point.
					float distanceToCollider = rayHit.collider.bounds.size.magnitude * 0.25f;
					Vector2 possibleHitPoint =  rayHit.point + Direction * distanceToCollider;
					// Only for upward shots into objects other than edges and walls. The hit point
					// is pushed into the collider by a quarter of the diagonal, then half that,
					// and so on while the step exceeds a tenth of the diagonal. It is kept at the
					// first step whose point, raised by a quarter of the bounds height, still lies
					// inside the bounds. For a diagonal of 4 it tries 1 and 0.5, then falls back
					// to the contact point.
					if (Direction.y > 0f)
					{
						if (!(rayHit.collider is EdgeCollider2D) && !rayHit.collider.CompareTag(Globals.TagDictionary.WALL) && !rayHit.collider.CompareTag(Globals.TagDictionary.WALL_INTERIOR))
						{
							while (!isFloatingObject && distanceToCollider > rayHit.collider.bounds.size.magnitude * 0.1f)
							{
								possibleHitPoint =  rayHit.point + Direction * distanceToCollider;
								Vector3 sheckPoint = new Vector3(possibleHitPoint.x, possibleHitPoint.y + rayHit.collider.bounds.size.y * 0.25f, rayHit.collider.bounds.center.z);

								if (rayHit.collider.bounds.Contains(sheckPoint))
								{
									isFloatingObject = true;
									hitPoint = possibleHitPoint;
								}
								else
								{
									distanceToCollider *= 0.5f;
								}
							}
							if (!isFloatingObject)
							{
								hitPoint = rayHit.point;
							}
						}
						else
						{
							hitPoint = rayHit.point;
						}
						// Upward hits flag the hit effect for a height offset worked out below.
						updateSprite = true;
					}
					else
					{
						hitPoint = rayHit.point;
					}

					// Ricochets happen only for player or sidekick shots whose target point lies
					// inside the surface. The new shot gets 1.25 times the range, and if the
					// pushed-in point fails it retries from the contact point. On success the
					// trail ends at the contact and fades eight times faster.
					if (rayHit.collider.gameObject.CompareTag(Globals.TagDictionary.RICOCHETSURFACE))
					{
						RicochetSurface ricochetSurface = rayHit.collider.gameObject.GetComponent<RicochetSurface>();
						if (owner.CompareTag(Globals.TagDictionary.PLAYER) || owner.CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK))
						{
							if (ricochetSurface != null)
							{
								if (rayHit.collider.OverlapPoint(targetPoint))
								{
									hit = rayHit.collider.gameObject.GetComponent<RicochetSurface>().RicochetBullet(this, hitPoint, maxDistance * 1.25f);
									if (!hit && isFloatingObject)
									{
										hit = rayHit.collider.gameObject.GetComponent<RicochetSurface>().RicochetBullet(this, rayHit.point, maxDistance * 1.25f);
									}
									if (hit)
									{
										hitPoint = rayHit.point;
										fadeSpeed *= 8f;
										scaleMultiplier *= 2f;
										tailFadeSpeed *= 4f;
									}
								}
							}
						}
					}
					else if (rayHit.collider.transform.parent != null && rayHit.collider.transform.parent.GetComponent<GameCharacter>() != null)
					{
						GameCharacter opponent = rayHit.collider.transform.parent.GetComponent<GameCharacter>();
						CharacterInput owningCharacter = owner.GetComponent<CharacterInput>();
						// Reads as (owner has input and its mode differs from the opponent's) or
						// chase bullet; characters sharing a mode take no damage.
						if (owningCharacter != null && owningCharacter.currentMode != opponent.CharacterInput.currentMode || bulletType == BulletManager.BulletType.ChaseBullet)
						{
							int damageValue = 1;
							
							// Revolver, instant-kill melee and melee from a human deal the
							// opponent's starting value when instant kills are allowed, and 2
							// instead of 1 otherwise.
							if (bulletType == BulletManager.BulletType.Revolver ||
							    bulletType == BulletManager.BulletType.MeleeInstantKill ||
							    (bulletType == BulletManager.BulletType.Melee && owningCharacter.currentMode == CharacterInput.ControllerMode.HumanPlayer))
							{
								if (opponent.Health.AllowInstantKill)
								{
									damageValue = (int)opponent.Health.StartingValue;
								}
								else
								{
									damageValue *= 2;
								}
								
								if (bulletType == BulletManager.BulletType.Revolver)
								{
									// Each revolver hit in this shot raises the combo, up to 9.
									// From the second hit on, a multiplier shows on the opponent
									// after (combo - 2) * 0.1 s, for example 0.2 s on the fourth
									// hit.
									comboCount = Mathf.Clamp(comboCount + 1, 0, 9);
									if (comboCount >= 2)
									{
										// Started on the opponent so the delayed display does not
										// stop when this bullet is disabled.
										opponent.StartCoroutine(this.DelayedMultiplierFeedback(opponent, comboCount, (float)(comboCount - 2) * 0.1f));
										opponent.ScoreMultiplier = comboCount;
										if (comboCount >= 4)
										{
											StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.COMBO_X4_REVOLVER, true);
										}
									}

									if (owningCharacter.currentMode == CharacterInput.ControllerMode.HumanPlayer && owningCharacter.CompareTag(Globals.TagDictionary.PLAYER))
									{
										if (opponent.Health.AllowInstantKill || damageValue >= opponent.Health.HitPoints)
										{
											StatsAndAchievements.StatsHelper.RegisterSentenzaComboHit(Time.time);
										}
									}
								}
								else
								{
									SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BloodSpray, gameObject, hitPoint);
									SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BloodSpray, gameObject, hitPoint);
								}
								// Revolver shots keep going through characters; the other cases
								// here stop the shot.
								if (bulletType == BulletManager.BulletType.Revolver)
								{
									hit = false;
								}
								else
								{
									hit = true;
								}
							}
							else if (bulletType == BulletManager.BulletType.RicochetBullet)
							{
								// Ricochet bullets stop only on vulnerable opponents; for those
								// that allow instant kills, damage is the larger of starting value
								// and current hit points.
								if (!opponent.Health.Invulnerable)
								{
									if (opponent.Health.AllowInstantKill)
									{
										damageValue = (int)Mathf.Max(opponent.Health.StartingValue, opponent.Health.HitPoints);
									}
									hit = true;
								}
								else
								{
									hit = false;
								}
							}
							else
							{
								hit = true;
							}
							
							// Ricochet bullets and the flag from Fire pass true for the
							// invulnerability argument; chase bullets pass false as the last
							// argument.
							bool wasKilled = opponent.HitHealth(damageValue, rayHit.point, Direction, bulletType == BulletManager.BulletType.RicochetBullet || ignoreInvulnerabilityWindow, bulletType != BulletManager.BulletType.ChaseBullet);
							
							// Kill stats count only for a player-tagged owner under human control.
							if (wasKilled && owningCharacter != null && owningCharacter.currentMode == CharacterInput.ControllerMode.HumanPlayer && owningCharacter.CompareTag(Globals.TagDictionary.PLAYER))
							{
								StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.KILL_COUNT, 1, true, true);
								if (bulletType == BulletManager.BulletType.Melee)
								{
									StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.KILL_COUNT_KNIFE, 1, true, true);
								}
							}
						}
						// Runs for every character hit, damaged or not, and killed is read from
						// hit points after the damage above; the flag keeps one instance running
						// per shot.
						if (!coroutineRunning_CharacherHitFeedback)
						{
							StartCoroutine(CharacterHitFeedback_(opponent.Health.HitPoints <= 0));
						}
					}
					else if (rayHit.collider.gameObject.CompareTag(Globals.TagDictionary.BREAKABLEPROP))
					{
						hit = false;
						BreakableProp breakbaleProp = rayHit.collider.GetComponent<BreakableProp>();
						if (breakbaleProp == null && rayHit.collider.transform.parent != null)
						{
							breakbaleProp = rayHit.collider.transform.parent.GetComponent<BreakableProp>();
						}
						if (breakbaleProp != null)
						{
							// The shot goes on when Hit returns true and stops when it returns
							// false; a prop without the component never stops it.
							hit = !breakbaleProp.Hit(hitPoint);
						}
					}
					else if (bulletType == BulletManager.BulletType.ChaseBullet && rayHit.collider.transform.parent != null && rayHit.collider.transform.parent.GetComponent<CarInput>() != null )
					{
						hit = true;
						rayHit.collider.transform.parent.GetComponent<CarInput>().BulletHit(hitPoint);
						StartCoroutine(ObjectHitFeedback_());
					}
					else if (bulletType != BulletManager.BulletType.Revolver || owner.GetComponent<CharacterInput>() != null && owner.GetComponent<CharacterInput>().currentMode != CharacterInput.ControllerMode.HumanPlayer)
					{
						hit = true;
						StartCoroutine(ObjectHitFeedback_());
						float updateSpriteHeightOffset = 0f;
						if (updateSprite)
						{
							MapObject mapObject = rayHit.collider.GetComponentInParent<MapObject>();
							if (mapObject != null && mapObject.footArea != null)
							{
								// The offset is the collider's centre height above the bottom of
								// the foot area, passed to the hit effect.
								updateSpriteHeightOffset = rayHit.collider.bounds.center.y - mapObject.footArea.bounds.min.y;
							}
						}
						
						SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, gameObject, hitPoint, updateSpriteHeightOffset);
					}
					else if (bulletType == BulletManager.BulletType.Revolver)
					{
						if (rayHit.collider.CompareTag(Globals.TagDictionary.WALL) || rayHit.collider.CompareTag(Globals.TagDictionary.WALL_INTERIOR))
						{
							SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, gameObject, hitPoint, 10f);
						}
					}

					// Anything that did not stop the shot is hidden, so the next pass reaches what
					// lies behind it.
					if (!hit)
					{
						rayHit.collider.gameObject.layer = 2;
						ignoreList.Add(rayHit.collider);
					}
				}
				else
				{
					rayHit.collider.gameObject.layer = 2;
					ignoreList.Add(rayHit.collider);
				}
			}
			else
			{
				// Nothing in range: the trail ends at full range, and FadingMovement_ picks the
				// fade for the type.
				hitPoint = startPos + Direction * maxDistance;
				StartCoroutine(FadingMovement_());
				hit = true;
			}
		}
		// Every listed collider, including those from Fire and the cover checks, ends on the
		// solid-objects layer, whatever layer it had before.
		foreach (var item in ignoreList)
		{
			item.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
		}
		ignoreList.Clear();
	}
	private bool ignoreInvulnerabilityWindow = false;

	/// <summary>
	/// Returns true when the cover stops the shot. It looks for a registered character, other than
	/// the owner, within the diagonal of the cover's activation area behind the hit point, by
	/// moving those characters' coarse colliders to the temp-calculation layer for one raycast. The
	/// cover stops the shot only if such a character is found, the shot is a revolver or a roll
	/// comes out at or under bulletStopProbability, and the hit point is no higher than the top of
	/// the cover sprite.
	/// </summary>
	private bool CheckCoverSituation(Vector2 hitPoint, CoverObject cover)
	{
		bool returnValue = false;

		if (cover == null)
		{
			return returnValue;
		}

		if (cover.RegisteredCharacters != null)
		{
			foreach (var item in cover.RegisteredCharacters)
			{
				if (owner != item.gameObject)
				{
					PhysicsHelper.GoToTempLayer(item.coarseCollider.gameObject);
				}
			}
		}

		RaycastHit2D tempRayHit = Physics2D.Raycast(hitPoint, Direction, Mathf.Sqrt(Mathf.Pow(cover.activationArea.size.x, 2f) + Mathf.Pow(cover.activationArea.size.y, 2f)), LayerMask.GetMask(Globals.LayerDictionary.TEMP_CALCULATION));

		// Restored right after the cast, before any result is used.
		PhysicsHelper.RestoreLayers();
		if (tempRayHit.collider != null)
		{
			// With bulletStopProbability 0.3, roughly three non-revolver shots in ten are stopped
			// here.
			if ((bulletType == BulletManager.BulletType.Revolver || UnityEngine.Random.Range(0f, 1f) <= cover.bulletStopProbability) && hitPoint.y <= cover.GetComponent<SpriteRenderer>().bounds.max.y)
			{
				returnValue = true;
				if (cover.destroyable)
				{
					// 1 damage by default; 100 for revolvers, and for AI owners on the hardest
					// difficulty levels outside an arena.
					float dmg = 1f;
					if (bulletType == BulletManager.BulletType.Revolver)
					{
						dmg = 100f;
					}
					
					if (GameSettings.DIFFICULTY >= GameSettings.DifficultyLevel.HARDEST_LV1)
					{
						if (!SingletonMonoBehaviour<FootSceneInitializer>.instance || !SingletonMonoBehaviour<FootSceneInitializer>.instance.IsArena)
						{
							CharacterInput owningCharacter = owner.GetComponent<CharacterInput>();
							if (owningCharacter != null)
							{
								if (owningCharacter.currentMode == CharacterInput.ControllerMode.AI)
								{
									dmg = 100f;
								}
							}
						}
					}
					
					cover.ApplyDamage(dmg, false);
				}
				cover.OnBulletHit?.Invoke(cover.gameObject, hitPoint);
				cover.PlayHitSound();
			}
			else
			{
				// A character was behind but the cover let the shot through, so their coarse
				// colliders are hidden from later passes.
				foreach (var item in cover.RegisteredCharacters)
				{
					item.coarseCollider.gameObject.layer = 2;
					ignoreList.Add(item.coarseCollider);
				}
			}
		}

		// A cover that did not stop the shot has its solid area hidden so later passes go past it.
		if (!returnValue)
		{
			cover.solidArea.gameObject.layer = 2;
			ignoreList.Add(cover.solidArea);
		}
		
		return returnValue;
	}

	/// <summary>
	/// Only for shots that hit nothing. Pistol trails fade at 2 and drift forward 0.25 units per
	/// second while enabled, shotgun trails fade at 4, and chase trails fade at 1 and are tinted
	/// pale yellow; other types keep their fade speed.
	/// </summary>
	IEnumerator FadingMovement_()
	{
		BulletManager.BulletType type = this.bulletType;
		if (type != BulletManager.BulletType.Pistol)
		{
			if (type != BulletManager.BulletType.Shotgun)
			{
				if (type != BulletManager.BulletType.ChaseBullet)
				{
					yield break;
				}
				else
				{
					this.fadeSpeed = 1f;
					List<Color> colors = new List<Color> { new Color(1f, 1f, .55f, 1f), new Color(1f, 1f, .55f, 1f), new Color(1f, 1f, .55f, 1f), new Color(1f, 1f, .55f, 1f) };
					this.bulletRenderer.sharedMesh.SetColors(colors);
					yield break;
				}
			}
			else
			{
				fadeSpeed = 4f;
				yield break;
			}
		}
		fadeSpeed = 2f;
		while(enabled)
		{
			transform.position += Time.deltaTime * 0.25f * (Vector3)Direction;
			yield return null;
		}
		yield break;
	}
	
	private bool coroutineRunning_CharacherHitFeedback = false;
	/// <summary>
	/// Fades at 2 after a kill and 4 otherwise, so a full life lasts 0.6 s or 0.3 s. Killing
	/// revolver or instant-kill melee shots trigger the manager's slow-down, with a random one of
	/// four colours for non-AI owners and fixed colours for AI ones. The trail is then pushed
	/// forward 1.5 units per second until the component is disabled.
	/// </summary>
	private IEnumerator CharacterHitFeedback_(bool killed)
	{
		if (coroutineRunning_CharacherHitFeedback)
		{
			yield break;
		}
		coroutineRunning_CharacherHitFeedback = true;
		float fadeTime = 0f;
		
		fadeSpeed = killed ? 2 : 4;
		// Vertices at the muzzle end stay white, and those at the hit end turn red.
		List<Color> colors = new List<Color> { new Color(1f, 1f, 1f, 1f), new Color(1f, 0f, 0f, 1f), new Color(1f, 1f, 1f, 1f), new Color(1f, 0f, 0f, 1f) };
		
		if (bulletType == BulletManager.BulletType.Revolver || bulletType == BulletManager.BulletType.MeleeInstantKill)
		{
			if (killed)
			{
				Color[] arrayKnifeKillingColors = new Color[] {
					new Color(1f, 0f, 0f, 1f),//red
					new Color(0f, 0.8f, 0f, 1f),//green
					new Color(1f, 0.8f, 0f, 1f),//gold
					new Color(0.75f, 0.75f, 0.75f, 1f)//silver
				};
				CharacterInput owningCharacter = owner.GetComponent<CharacterInput>();
				
				if (owningCharacter == null || owningCharacter.currentMode != CharacterInput.ControllerMode.AI)
				{
					SingletonMonoBehaviour<BulletManager>.instance.HitSlowDown(2f, arrayKnifeKillingColors[Globals.StaticRandom.RandomNewNumber(0, arrayKnifeKillingColors.Length)]);
				}
				else
				{
					if (bulletType == BulletManager.BulletType.Revolver)
					{
						SingletonMonoBehaviour<BulletManager>.instance.HitSlowDown(2.5f, new Color(0.7f, 0f, 0.7f, 1f));
					}
					else
					{
						SingletonMonoBehaviour<BulletManager>.instance.HitSlowDown(1.4f, new Color(0.35f, 0f, 0f, 1f));
						AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_KNIFE_HIT, hitPoint);
					}
				}
			}
		}
		if (bulletType == BulletManager.BulletType.Melee)
		{
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_WEAPON_KNIFE_HIT, hitPoint);
		}
		
		while(enabled)
		{
			bulletRenderer.sharedMesh.SetColors(colors);
			transform.position += Time.deltaTime * 1.5f * (Vector3)Direction;
			
			
			fadeTime += Time.deltaTime * 4f;
			yield return null;
		}
		// Reached only once the component is disabled; Recycle also clears the flag.
		coroutineRunning_CharacherHitFeedback = false;
	}
	
	/// <summary>
	/// Sets fade speed 4, or 2 for pistols, and tints a chase trail's far end yellow; it finishes
	/// after one frame.
	/// </summary>
	private IEnumerator ObjectHitFeedback_()
	{
		fadeSpeed = 4f;
		switch(bulletType)
		{
		case BulletManager.BulletType.Pistol:
			fadeSpeed = 2f;
			break;

		case BulletManager.BulletType.ChaseBullet:
			List<Color> colors = new List<Color> { new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 0f, 1f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 0f, 1f) };
			bulletRenderer.sharedMesh.SetColors(colors);
			break;
		}
		yield return null;
	}
	
	/// <summary>
	/// owner here is the opponent passed in, shadowing the field; after delay seconds it shows
	/// comboValue as a warning at that character.
	/// </summary>
	private IEnumerator DelayedMultiplierFeedback(GameCharacter owner, int comboValue, float delay)
	{
		yield return new WaitForSeconds(delay);
		
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.Score_RevolverMultiplier, owner.gameObject, owner.transform.position, null, comboValue.ToString());
		
		if (comboValue >= 2)
		{
			StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.COMBO_X2_GENERIC, true);
		}
	}
	
	#region pooling
	/// <summary>
	/// Clears per-shot state so a reused bullet starts with a zero timer, the default fade, an
	/// empty ignore list, white vertices, a cleared feedback flag and no combo.
	/// </summary>
	public override void Recycle (GameObject owner, Vector3 position)
	{
		base.Recycle (owner, position);
		
		AnimationTimer = 0f;
		fadeSpeed = DEFAULT_FADE_SPEED;
		ignoreList.Clear();
		Mesh mesh = this.bulletRenderer.sharedMesh;
		List<Color> colors = new List<Color> { new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f) };
		mesh.SetColors(colors);
		coroutineRunning_CharacherHitFeedback = false;
		comboCount = 0;
	}
	#endregion
}
