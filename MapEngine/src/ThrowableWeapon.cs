/*
 * Moves a pooled throwable along an arched path from a start point to a target point, then
 * resolves the blast where it lands. Landing in water only splashes. Elsewhere it plays floor or
 * wall impact effects and scatters leftover effects, damages characters, vehicle passengers,
 * covers and breakable props within range, and alerts AI on camera. Throw starts the flight
 * coroutine, which calls Explode when progress reaches 1. Explode hands per-target damage to the
 * subclass's HitCharacter and HitCover, counts the kills HitCharacter reports for combo scoring,
 * and returns the object to its pool. Recycle resets the spin direction that Throw may have
 * flipped.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Abstract class for weapons that are thrown in an arc and explode where they land
/// </summary>
public abstract class ThrowableWeapon : PooledObject
{
    /// <summary>
    /// Controls damage to both standalone characters and characters riding vehicles. It does not
    /// stop the AI alert in Explode.
    /// </summary>
    public bool damagesCharacters = true;
    public bool damagesCovers = true;

    /// <summary>
    /// A value of zero or less skips all damage, prop breaking and AI alerting. The leftovers then
    /// all land exactly at the impact point.
    /// </summary>
    public float splashDamageRange;                         //Determines the maximum distance of damage from impact and the radius of the explosion

    public SpriteFX.FXType impactEffect_floor;
    public SpriteFX.FXType impactEffect_wall;
    /// <summary>
    /// The enum's zero value turns off the scattering of leftover effects.
    /// </summary>
    public SpriteFX.FXType impactEffect_Leftovers;
    public string sound_impact;
    public int leftOversCount;

    /// <summary>
    /// Sign of the spin that subclasses apply in flight. Throw sets it only to -1, so Recycle
    /// restores 1.
    /// </summary>
    protected float rotationMultiplier = 1;

    /// <summary>
    /// Explode clears this after returning the object to its pool, so a reused instance starts its
    /// next throw with no handlers.
    /// </summary>
    public System.Action<GameCharacter> OnCharacterHit;

    /// <summary>
    /// Throws to the right flip the spin. Throws to the left or straight up or down keep the
    /// default sign.
    /// </summary>
    public void Throw(Vector2 from, Vector2 to, float speed)
    {
        StartCoroutine(Lerp_(from, to, speed));

        if (to.x > from.x)
        {
            rotationMultiplier = -1;
        }
    }

    private IEnumerator Lerp_(Vector2 from, Vector2 to, float speed)
    {
        float linearProgress = 0;

        Vector2 launchDirection = to - from;
        float distance = launchDirection.magnitude;
        launchDirection.Normalize();
        float elapsed = 0;
        float throwingAngle = Mathf.Atan2(launchDirection.y, launchDirection.x);
        // The arc height is scaled by |cos| of the throw angle. A horizontal throw from (0,0) to
        // (10,0) gets the full height of 10 / 5 = 2, peaking 2 units up at the midpoint. A
        // straight vertical throw gets no arc at all.
        float perpendicularFactor = Mathf.Abs(Mathf.Cos(throwingAngle));
        float oppositeFactor = 0;

        // oppositeFactor is 0, so the launch-direction term adds nothing and the offset is purely
        // upward.
        Vector3 verticalDirection = Vector2.up * perpendicularFactor - launchDirection * oppositeFactor;
        float maxHeight = distance / 5;

        while (linearProgress < 1)
        {
            // The position is set from the progress of the previous frame, and progress is updated
            // afterwards. The first frame therefore places the object exactly at from.
            transform.position = Vector2.Lerp(from, to, linearProgress);
            transform.position += verticalDirection * maxHeight * Mathf.Sin(linearProgress * Mathf.PI);

            // Progress is the distance covered at speed, divided by the total distance. If from
            // equals to, this gives 0/0 = NaN on the first frame, which fails the loop test, so
            // the object explodes after one frame.
            linearProgress = elapsed * speed / distance;
            elapsed += Time.deltaTime;

            yield return null;
        }

        Explode();
    }


    protected virtual void Explode()
    {
        bool touchedWater = false;
        bool touchedVerticalSurface = false;

        MapRenderer mapRenderer = FindObjectOfType<MapRenderer>();

        // A point inside a water rectangle still counts as dry if it lies within any vehicle
        // body's render bounds. The check uses the body's own z so that only x and y decide.
        if (mapRenderer != null && mapRenderer.TaggedAreas.ContainsKey(Globals.AreaTag.WATER) && mapRenderer.TaggedAreas[Globals.AreaTag.WATER] != null)
        {
            foreach(Rect rect in mapRenderer.TaggedAreas[Globals.AreaTag.WATER])
            {
                if(rect.Contains(transform.position))
                {
                    bool topOfBridge = false;
                    foreach (Transform obj in mapRenderer.objectsRoot.transform)
                    {
                        if (obj.GetComponent<VehicleInput>() != null && obj.GetComponent<VehicleInput>().renderer_body != null)
                        {
                            Bounds renderBounds = obj.GetComponent<VehicleInput>().renderer_body.bounds;

                            if (renderBounds.Contains(new Vector3(transform.position.x, transform.position.y, obj.GetComponent<VehicleInput>().renderer_body.bounds.center.z)))
                            {
                                topOfBridge = true;
                                break;
                            }
                        }
                    }

                    if (topOfBridge == false)
                    {
                        touchedWater = true;
                        break;
                    }
                }
            }
        }
        if (mapRenderer != null && mapRenderer.TaggedAreas.ContainsKey(Globals.AreaTag.VERTICAL_SURFACE) && mapRenderer.TaggedAreas[Globals.AreaTag.VERTICAL_SURFACE] != null)
        {
            foreach (Rect rect in mapRenderer.TaggedAreas[Globals.AreaTag.VERTICAL_SURFACE])
            {
                if (rect.Contains(transform.position))
                {
                    touchedVerticalSurface = true;
                    break;
                }
            }
        }

        // Water landings skip every effect, damage and alert below and only play the splash.
        if (!touchedWater)
        {
            //Impact effects
            if (touchedVerticalSurface == false)
            {
                SpriteFX.SpawnEffectWithSound(impactEffect_floor, gameObject, transform.position, 0f, sound_impact);
            }
            else
            {
                SpriteFX.SpawnEffectWithSound(impactEffect_wall, gameObject, transform.position, 0f, sound_impact);
            }

            if (impactEffect_Leftovers != 0)
            {
                // Leftovers scatter within a square reaching half the splash range on each side: a
                // range of 2 gives offsets from -1 to 1. Spots on vertical surfaces or in water
                // are dropped, so fewer than leftOversCount may appear.
                float randomRange = splashDamageRange * 0.5f;
                for (int i = 0; i < leftOversCount; i++)
                {
                    bool canSpawn = true;
                    Vector3 randomOffset = transform.position + new Vector3(Random.Range(-randomRange, randomRange), Random.Range(-randomRange, randomRange), 0);

                    if (mapRenderer != null && mapRenderer.TaggedAreas.ContainsKey(Globals.AreaTag.VERTICAL_SURFACE) && mapRenderer.TaggedAreas[Globals.AreaTag.VERTICAL_SURFACE] != null)
                    {
                        foreach (Rect rect in mapRenderer.TaggedAreas[Globals.AreaTag.VERTICAL_SURFACE])
                        {
                            if (rect.Contains(randomOffset))
                            {
                                canSpawn = false;
                                break;
                            }
                        }
                    }

                    if (mapRenderer != null && mapRenderer.TaggedAreas.ContainsKey(Globals.AreaTag.WATER) && mapRenderer.TaggedAreas[Globals.AreaTag.WATER] != null)
                    {
                        foreach (Rect rect in mapRenderer.TaggedAreas[Globals.AreaTag.WATER])
                        {
                            if (rect.Contains(randomOffset))
                            {
                                canSpawn = false;
                                break;
                            }
                        }
                    }

                    if (canSpawn == true)
                        SpriteFX.SpawnEffect(impactEffect_Leftovers, gameObject, randomOffset);
                }

            }

            //Damage everything inside
            if (splashDamageRange > 0)
            {
                // Shared by standalone characters and vehicle passengers, so kills of both kinds
                // add up to one combo for this blast.
                int hitCounter = 0;
                // Without a MapRenderer, no characters, vehicles or covers are checked, but
                // breakable props below still are.
                if (mapRenderer != null)
                {
                    Bounds cameraBounds = GraphicsHelper.OrthographicBounds(Camera.main);
                    GameObject player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
                    GameCharacter playerGC = null;
                    if (player != null)
                    {
                        playerGC = player.GetComponent<GameCharacter>();
                    }

                    foreach (Transform obj in mapRenderer.objectsRoot.transform)
                    {
                        GameCharacter gCharacter = obj.GetComponent<GameCharacter>();
                        CoverObject coverObj = obj.GetComponent<CoverObject>();
                        VehicleInput vehicle = obj.GetComponent<VehicleInput>();
                        if (gCharacter != null)
                        {
                            Vector2 relativePosition = (Vector2)gCharacter.CharacterInput.FootPosition - (Vector2)transform.position;

                            if (damagesCharacters && relativePosition.magnitude <= splashDamageRange)
                            {
                                // Only colliders tagged as interior walls shield a character.
                                // Other solid colliders on the line do not.
                                RaycastHit2D[] linecast = Physics2D.LinecastAll(transform.position, gCharacter.CharacterInput.FootPosition, BulletManager.solidLayerMask);
                                bool solidHit = false;
                                for (int i = 0; i < linecast.Length && solidHit == false; i++)
                                {
                                    if (linecast[i].collider.gameObject.CompareTag(Globals.TagDictionary.WALL_INTERIOR))
                                    {
                                        solidHit = true;
                                    }
                                }

                                if (solidHit == false)
                                {
                                    if (HitCharacter(gCharacter))
                                    {
                                        hitCounter++;
                                        //Score for player kills
                                        if (owner.GetComponent<CharacterInput>() != null && owner.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.HumanPlayer)
                                        {
                                            // From the second kill on, each killed character shows
                                            // the running count and gets it as its score
                                            // multiplier. The second kill sets the x2 achievement,
                                            // and the third kill also sets the x3 one.
                                            if (hitCounter >= 2)
                                            {
                                                SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.Score_RevolverMultiplier, gCharacter.gameObject, gCharacter.transform.position + Vector3.up, null, hitCounter.ToString());
                                                gCharacter.ScoreMultiplier = hitCounter;

                                                if (owner.CompareTag(Globals.TagDictionary.PLAYER))
                                                {
                                                    if (hitCounter >= 2)
                                                    {
                                                        StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.COMBO_X2_GENERIC, true);
                                                    }
                                                    if (hitCounter >= 3)
                                                    {
                                                        StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.COMBO_X3_BOMB, true);
                                                    }
                                                }
                                            }
                                            // Every kill by a player-tagged owner adds one to the
                                            // kill stat, whether or not it is part of a combo.
                                            if (owner.CompareTag(Globals.TagDictionary.PLAYER))
                                            {
                                                StatsAndAchievements.StatsManager.SetStat(StatsAndAchievements.StatsDictionary.IDs.KILL_COUNT, 1, true, true);
                                            }
                                        }
                                    }
                                }
                            }

                            // AI characters on camera are alerted whether or not they were in
                            // range or hurt. Their awareness of the player is raised to at least
                            // 0.75, and they turn to face the impact and aim at it. Negating
                            // relativePosition gives the direction from the character to the
                            // impact.
                            if (gCharacter.CharacterInput.currentMode == CharacterInput.ControllerMode.AI && gCharacter.CharacterInput.AIBrain != null && playerGC != null)
                            {
                                if (cameraBounds.Contains(gCharacter.CharacterInput.FootPosition))
                                {
                                    if (!gCharacter.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerGC.GetInstanceID()) || gCharacter.CharacterInput.AIBrain.AwarnessMap[playerGC.GetInstanceID()] < 0.75f)
                                    {
                                        gCharacter.CharacterInput.AIBrain.AwarnessMap[playerGC.GetInstanceID()] = 0.75f;
                                        gCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(-relativePosition.y, -relativePosition.x), false);
                                        gCharacter.CharacterInput.SetAimTarget(transform.position);
                                    }
                                }
                            }
                        }
                        else if (vehicle != null && damagesCharacters)
                        {
                            // Passengers are found as children of the vehicle that have a
                            // GameCharacter. Their range is measured from their feet, and no wall
                            // check is made for them.
                            foreach (Transform subObj in vehicle.transform)
                            {
                                GameCharacter subGC = subObj.GetComponent<GameCharacter>();
                                if (subGC != null)
                                {
                                    if (((Vector2)subGC.CharacterInput.FootPosition - (Vector2)transform.position).magnitude <= splashDamageRange)
                                    {
                                        if (HitCharacter(subGC))
                                        {
                                            // Passenger kills show a combo warning and set the
                                            // multiplier only, without the achievements or kill
                                            // stat used above.
                                            hitCounter++;
                                            //Score for player kills
                                            if (hitCounter >= 2 && owner.GetComponent<CharacterInput>() != null && owner.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.HumanPlayer)
                                            {
                                                SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.Score_RevolverMultiplier, subGC.gameObject, subGC.transform.position + Vector3.up, null, hitCounter.ToString());
                                                subGC.ScoreMultiplier = hitCounter;
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        // A cover is hit when either the centre of its foot area or its transform
                        // position is within the splash range.
                        if (damagesCovers && coverObj != null && ((coverObj.footArea != null && ((Vector2)coverObj.footArea.bounds.center - (Vector2)transform.position).magnitude <= splashDamageRange) || ((Vector2)coverObj.transform.position - (Vector2)transform.position).magnitude <= splashDamageRange))
                        {
                            HitCover(coverObj);
                        }
                    }
                }

                //And BreakableProps if they exist
                GameObject[] breakableObjects = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.BREAKABLEPROP);
                foreach (GameObject g in breakableObjects)
                {
                    // Props get 1.25 times the splash range: a range of 2 reaches props up to 2.5
                    // units away. The BreakableProp is looked for on the tagged object first, then
                    // on its parent.
                    if (((Vector2)g.transform.position - (Vector2)transform.position).magnitude <= splashDamageRange * RicochetSurface.RICOCHET_RANGE_BONUS)
                    {
                        BreakableProp prop = g.GetComponent<BreakableProp>();
                        if (prop == null && g.transform.parent != null)
                        {
                            prop = g.transform.parent.GetComponent<BreakableProp>();
                        }

                        if (prop != null)
                        {
                            prop.Hit(Vector2.zero);
                        }
                    }
                }
            }
        }
        else
        {
            SpriteFX.SpawnEffectWithSound(SpriteFX.FXType.HitEffect_WaterSplashSmall, gameObject, transform.position, 0f, AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_WATER_SPLASH);
        }

        DestroyPooled();

        OnCharacterHit = null;
    }

    public override void Recycle(GameObject owner, Vector3 position)
    {
        base.Recycle(owner, position);

        // Throw only ever flips this to -1, so it is reset here for the next throw from the pool.
        rotationMultiplier = 1;
    }

    /// <summary>
    /// Subclasses return true when the character was killed. Explode uses that result to count
    /// combo kills and scoring.
    /// </summary>
    protected abstract bool HitCharacter(GameCharacter character);

    protected abstract void HitCover(CoverObject cover);
}
