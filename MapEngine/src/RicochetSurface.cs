/*
 * Turns a bullet that hits this surface into a new ricochet bullet aimed at the nearest suitable
 * enemy. It counts down hit points until the surface breaks and disables itself. Setup has to run
 * before the other methods, because RicochetBullet, HitAnimation and Reactivate all read the
 * linked map object's Animator, and HitAnimation also reads Area. Each successful RicochetBullet
 * call fires through the BulletManager, spends a hit point and plays the hit animation. In Split
 * mode the method calls itself once more with the first target ignored, and in Continuous mode the
 * surface keeps ricocheting for up to nine hits while reporting a growing combo.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using StatsAndAchievements;

public class RicochetSurface : MonoBehaviour
{
    /// <summary>
    /// Limit in degrees on the angle between the bullet's direction and the direction to a
    /// candidate target. AllAround surfaces skip this check.
    /// </summary>
    public const float MAX_RICOCHET_ANGLE = 100;
    public const int DEFAULT_HIT_POINTS = 1;
    /// <summary>
    /// Here this only scales ThrowableWeapon's reach against breakable props, to 1.25 times the
    /// splash range.
    /// </summary>
    public const float RICOCHET_RANGE_BONUS = 1.25f;

    /// <summary>
    /// This value is used in two ways: as the margin added to the camera bounds when judging
    /// whether an off-screen enemy can be targeted, and as the factor that stretches the ricochet
    /// bullet's range beyond the distance to its target.
    /// </summary>
    public const float OUT_OF_SCREEN_RICOCOCHET = 1.5f;

    public RicochetSurfaceType SurfaceType { get; private set; }
    public Collider2D Area { get; private set; }
    public int HitPoints { get; private set; }          //For split and continuous ricochets keep track of what hit it before removing it
    /// <summary>
    /// Characters listed here are never chosen as targets. When the list is non-empty, the
    /// colliders of those still alive are also passed to Fire so the new bullet can ignore them.
    /// </summary>
    public List<GameCharacter> IgnoreList { get; set; }

    public enum RicochetSurfaceType { None, Billboard, Box, AllAround }
    public enum RicochetMode { Normal, Split, Continuous }

    /// <summary>
    /// Normal breaks after one successful ricochet. Split fires twice from one hit. Continuous
    /// takes up to nine hits and counts a combo.
    /// </summary>
    public RicochetMode ricochetMode;

    //For accepting sprite swapping
    MapObject linkedObject;

    /// <summary>
    /// Example: a Split surface starts with 1 * 2 = 2 hit points, and a Continuous surface always
    /// starts with 9, whatever the default is.
    /// </summary>
    void Start()
    {
        HitPoints = DEFAULT_HIT_POINTS;

        if (ricochetMode == RicochetMode.Split)
        {
            HitPoints *= 2;
        }
        if (ricochetMode == RicochetMode.Continuous)
        {
            HitPoints = 9;
        }
    }

    /// <summary>
    /// Returns true when a ricochet bullet was fired. maxDistance is the farthest a target may be
    /// from hitPosition, and it is passed unchanged to the Split recursion.
    /// </summary>
    public bool RicochetBullet(LineBullet bullet, Vector3 hitPosition, float maxDistance)
    {
        // The hit is refused when the object is inactive or the animator already shows the
        // permanent broken sprite. Normal and Split surfaces also refuse while their OneShot1 hit
        // animation plays, but Continuous surfaces keep accepting hits during it.
        if (gameObject.activeSelf == false || (ricochetMode != RicochetMode.Continuous && linkedObject.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.OneShot1)
            || linkedObject.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash == Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            return false;
            //If the sign is already broken or it's been hit more times than it should
        }

        bool ricochetSuccess = false;

        GameCharacter targetCharacter = null;
        float finalDistance = maxDistance;
        //We'll find the closest character inside a reasonable angle
        GameObject[] enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);

        // Keeps the closest enemy that passes every check. finalDistance shrinks to each accepted
        // distance, so any later candidate must be strictly closer to replace it.
        foreach (GameObject target in enemies)
        {
            GameCharacter targetCharacterInstance = target.GetComponent<GameCharacter>();
            if(targetCharacterInstance != null && targetCharacterInstance.Health.HitPoints > 0 && targetCharacterInstance.Health.Invulnerable == false)
            {
                if(targetCharacterInstance.CharacterInput != null && targetCharacterInstance.CharacterInput.IsOnFire)   //So we don't ricochet bullet between people already on fire
                {
                    continue;
                }
                if (IgnoreList != null && IgnoreList.Contains(targetCharacterInstance)) //If there are ignored characters, continue the search
                {
                    continue;
                }

                Vector2 relativePosition = target.transform.position - hitPosition;
                float distance = relativePosition.magnitude;
                // Vector2.Angle returns an unsigned angle from 0 to 180, so the 100-degree limit
                // accepts targets up to 100 degrees either side of the bullet's path.
                float angle = Vector2.Angle(bullet.Direction, relativePosition);
                bool validAngle = true;

                if (SurfaceType != RicochetSurfaceType.AllAround)
                {
                    if (angle > MAX_RICOCHET_ANGLE)
                    {
                        validAngle = false;
                    }
                    else
                    {
                        if (SurfaceType == RicochetSurfaceType.Billboard)
                        {
                            // On a Billboard, targets on the side the bullet is heading toward in
                            // y are rejected. For example, a bullet moving upward cannot ricochet
                            // to an enemy above the hit point.
                            if (Mathf.Sign(bullet.Direction.y) == Mathf.Sign(relativePosition.y))
                            {
                                validAngle = false;
                            }
                        }
                        if (SurfaceType == RicochetSurfaceType.Box)
                        {
                            //If the characters is higher than the impact point and we're still going in that direction, or if it's lower and the same, it's behind
                            if ((bullet.Direction.y * relativePosition.y > 0 && bullet.Direction.x * -relativePosition.x < 0))
                            {
                                validAngle = false;
                            }
                            //We differenciate between up and down hits
                            else
                            {
                                if (linkedObject != null)
                                {
                                    Bounds bounds = linkedObject.GetBounds();

                                    // Only hits inside the box's horizontal span get this extra
                                    // test. An upward bullet then rejects targets whose feet are
                                    // above the box's bottom edge, and a downward bullet rejects
                                    // targets whose feet are below its top edge.
                                    if (hitPosition.x > bounds.min.x && hitPosition.x < bounds.max.x)
                                    {
                                        if (bullet.Direction.y > 0 && target.GetComponent<CharacterInput>().FootPosition.y > bounds.min.y
                                            || (bullet.Direction.y < 0 && target.GetComponent<CharacterInput>().FootPosition.y < bounds.max.y))
                                        {
                                            validAngle = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Enemies that have entered the screen before always qualify. Others qualify only
                // if they stand inside the camera's orthographic bounds after they are expanded by
                // OUT_OF_SCREEN_RICOCOCHET.
                bool characterOnScreen = targetCharacterInstance.CharacterInput.EverEnteredScreen;
                //Check how close the character is to the camera area, in relative terms
                if (characterOnScreen == false)
                {
                    Bounds cameraBounds = GraphicsHelper.OrthographicBounds(Camera.main);
                    cameraBounds.Expand(OUT_OF_SCREEN_RICOCOCHET);
                    if(cameraBounds.Contains((Vector2)target.transform.position))
                    {
                        //We consider them as being on screen if they're close enough
                        characterOnScreen = true;
                    }
                }

                if (distance < finalDistance && characterOnScreen && validAngle)
                {
                    //To check obstacles, we default on characters and cover objects. We don't want stuff between characters to stop the ricochet
                    RaycastHit2D[] raycast = Physics2D.LinecastAll(hitPosition, target.transform.position, LayerMask.GetMask(new string[] { Globals.LayerDictionary.SOLID_OBJECTS }));
                    bool checkSuccess = true;
                    for (int i = 0; i < raycast.Length; i++)
                    {
                        if (raycast[i].collider.CompareTag(Globals.TagDictionary.RICOCHETSURFACE) == false
                            && raycast[i].collider.transform.parent != null && raycast[i].collider.transform.parent.GetComponent<GameCharacter>() == null && raycast[i].collider.transform.parent.CompareTag(Globals.TagDictionary.COVER) == false)
                        {
                            checkSuccess = false;
                        }
                    }

                    if (checkSuccess == true)
                    {
                        finalDistance = distance;
                        targetCharacter = targetCharacterInstance;
                    }
                }
            }   
        }
        if (targetCharacter != null)
        {
            if (IgnoreList == null || IgnoreList.Count == 0)
            {
                // The bullet aims at the centre of the target's coarse collider, with a range of
                // 1.5 times the target's distance: a target 4 units away gives a range of 6. This
                // surface's own collider is passed to Fire as well.
                SingletonMonoBehaviour<BulletManager>.instance.Fire(bullet.owner, hitPosition, (Vector2)targetCharacter.CharacterInput.coarseCollider.bounds.center, finalDistance * OUT_OF_SCREEN_RICOCOCHET, BulletManager.BulletType.RicochetBullet, GetComponent<Collider2D>(), null);
            }
            else
            {
                // Only ignored characters that are still alive and have a coarse collider add
                // their collider to this list.
                List<Collider2D> ignoreColliders = new List<Collider2D>();
                //Ignore the characters that have been hit already
                for (int i = 0; i < IgnoreList.Count; i++)
                {
                    if (IgnoreList[i].Health.HitPoints > 0 && IgnoreList[i].CharacterInput.coarseCollider != null)
                    {
                        ignoreColliders.Add(IgnoreList[i].CharacterInput.coarseCollider);
                    }
                }

                SingletonMonoBehaviour<BulletManager>.instance.Fire(bullet.owner, hitPosition, (Vector2)targetCharacter.CharacterInput.coarseCollider.bounds.center, finalDistance * OUT_OF_SCREEN_RICOCOCHET, BulletManager.BulletType.RicochetBullet, GetComponent<Collider2D>(), ignoreColliders);
            }
            ricochetSuccess = true;
            //References to the hit obstacle destruction
            if(ricochetMode == RicochetMode.Normal && targetCharacter.Health != null && targetCharacter.Health.AllowInstantKill)
            {
                // The single-ricochet stat counts only Normal-mode ricochets whose target allows
                // instant kills.
                StatsManager.SetStat(StatsDictionary.IDs.RICOCHET_COUNT_SINGLE, 1, true, true);
            }

            HitPoints--;

            // In Split mode the animation waits until the last hit point is spent or the second
            // shot fails, so one hit plays it only once.
            if (ricochetMode != RicochetMode.Split || HitPoints <= 0)
            {
                HitAnimation(hitPosition, HitPoints <= 0);
            }

            // Split trace: HitPoints goes from 2 to 1, the first target is ignored, and the method
            // calls itself. That call fires a second bullet, brings HitPoints to 0 and disables
            // the object, then returns true, which shows the x2 warning. If no second target
            // exists, that call returns false before spending anything, so the point is spent here
            // and the object is disabled.
            if (ricochetMode == RicochetMode.Split && HitPoints > 0) 
            {
                if (IgnoreList == null)
                {
                    IgnoreList = new List<GameCharacter>();
                }
                IgnoreList.Add(targetCharacter);

                if (!RicochetBullet(bullet, hitPosition, maxDistance)) //If this bullet fails (no enemies left), try to shoot down it while ignoring the characters already hit
                {
                    HitPoints--;
                    HitAnimation(hitPosition, true);
                }
                else
                {
                    SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.Score_RevolverMultiplier, gameObject, hitPosition, null, "2");
                    StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMBO_X2_GENERIC, true);
                    StatsManager.SetStat(StatsDictionary.IDs.RICOCHET_COUNT_DOUBLE, 2, true, true);
                }
            }
            else if (ricochetMode == RicochetMode.Continuous) //For this one, the amount of hits denotes the combo counter after the successfull hit
            {
                // Continuous trace: the first hit leaves 8 hit points, which is a combo of 1 and
                // shows nothing. The second hit gives a combo of 2, and the ninth gives 9 and also
                // disables the object through HitAnimation.
                int comboCount = 9 - HitPoints;
                if (comboCount >= 2 && comboCount <= 9)
                {
                    SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.Score_RevolverMultiplier, gameObject, hitPosition, null, comboCount.ToString());
                    if (comboCount == 2)
                    {
                        StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMBO_X2_GENERIC, true);
                    }
                    else if (comboCount == 9)
                    {
                        StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMBO_X9_STOP_SIGNAL, true);
                    }

                    StatsManager.SetStat(StatsDictionary.IDs.RICOCHET_COUNT_CONTINUOUS, 1, true, true);
                }
            }
        }

        return ricochetSuccess;
    }

    public void Setup(MapObject linkedObject, Sprite sprite, Collider2D area, RicochetSurfaceType type)
    {
        // Does nothing outside play mode. It stores the surface type and the linked object, which
        // later calls rely on.
        if (Application.isPlaying)
        {
            SurfaceType = type;
            this.linkedObject = linkedObject;

            SpriteRenderer spriteRenderer = GetComponent<SpriteRenderer>();

            spriteRenderer.sprite = sprite;

            // Without a given area, any existing PolygonCollider2D is destroyed and a new one is
            // added, and that new collider becomes Area.
            if (area == null)
            {
                if (GetComponent<PolygonCollider2D>() != null)
                {
                    Destroy(GetComponent<PolygonCollider2D>());
                }
                area = gameObject.AddComponent<PolygonCollider2D>();
            }

            Area = area;

            //Make the shader think the whole sprite is it's area
            Vector4 newBounds = new Vector4(
                (spriteRenderer.sprite.textureRect.xMin + (area.bounds.min.x - spriteRenderer.bounds.min.x) * GraphicsHelper.CalculatePixelsPerUnit(spriteRenderer)) / spriteRenderer.sprite.texture.width,
                (spriteRenderer.sprite.textureRect.yMin + (area.bounds.min.y - spriteRenderer.bounds.min.y) * GraphicsHelper.CalculatePixelsPerUnit(spriteRenderer)) / spriteRenderer.sprite.texture.height,
                (spriteRenderer.sprite.textureRect.xMax - (spriteRenderer.bounds.max.x - area.bounds.max.x) * GraphicsHelper.CalculatePixelsPerUnit(spriteRenderer)) / spriteRenderer.sprite.texture.width,
                (spriteRenderer.sprite.textureRect.yMax - (spriteRenderer.bounds.max.y - area.bounds.max.y) * GraphicsHelper.CalculatePixelsPerUnit(spriteRenderer)) / spriteRenderer.sprite.texture.height
            );

            spriteRenderer.material.SetVector("_Bounds", newBounds);
        }
    }

    /// <summary>
    /// Split doubles the given hit points, and Continuous ignores them and uses 9. Clearing
    /// PermanentOneShot lets the linked animator leave the broken state, which the check at the top
    /// of RicochetBullet looks for.
    /// </summary>
    public void Reactivate(int hitPoints)
    {
        HitPoints = hitPoints;
        if (ricochetMode == RicochetMode.Split)
        {
            HitPoints *= 2;
        }
        if (ricochetMode == RicochetMode.Continuous)
        {
            HitPoints = 9;
        }

        gameObject.SetActive(true);
        linkedObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
    }

    /// <summary>
    /// Sets the value as given, with none of the per-mode doubling or fixed value of 9 that Start
    /// and Reactivate apply.
    /// </summary>
    public void ChangeHitPoints(int hits)
    {
        HitPoints = hits;
    }

    /// <summary>
    /// Creates the list the first time a character is added. Adding the same character twice stores
    /// it twice.
    /// </summary>
    public void AddIgnoredCharacter(GameCharacter character)
    {
        if (IgnoreList == null)
        {
            IgnoreList = new List<GameCharacter>();
        }
        IgnoreList.Add(character);
    }

    public void RemoveIgnoredCharacter(GameCharacter character)
    {
        if (IgnoreList != null && IgnoreList.Contains(character))
        {
            // List.Remove drops only the first occurrence, so a character added twice stays
            // ignored until it is removed again.
            IgnoreList.Remove(character);
        }
    }

    /// <summary>
    /// Spawns the bullet-hit effect and sound and drives the linked animator. When disableObject is
    /// true, it then deactivates this surface straight away.
    /// </summary>
    private void HitAnimation(Vector2 hitPosition, bool disableObject)
    {
        // A hit below the area's centre puts the effect 0.01 lower in z than the surface, and any
        // other hit puts it 0.01 higher, which decides whether the effect draws in front of or
        // behind the sign.
        SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, gameObject, new Vector3(hitPosition.x, hitPosition.y, hitPosition.y < Area.bounds.center.y ? transform.position.z - 0.01f : transform.position.z + 0.01f));
        AudioHelper.PlaySound("event:/sign_hit", transform.position);

        if (linkedObject.GetComponent<Animator>() != null)
        {
            linkedObject.GetComponent<Animator>().enabled = true;   //Might not be enabled because of visibility tweaking
             
            if (ricochetMode != RicochetMode.Continuous)
            {
                // The broken state stays on only when no hit points are left. The trigger replays
                // the hit animation on every call.
                linkedObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, HitPoints <= 0);
                linkedObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            }
            else
            {
                // Continuous surfaces switch to the broken animation once, on their first hit.
                // Later hits skip this block, so the coroutine is started only once.
                if (linkedObject.GetComponent<Animator>().GetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot) == false)    //Beware not to overwrite
                {
                    linkedObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
                    linkedObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
                    StartCoroutine(DisableAfterAnimationFinishes_());
                }
            }
        }

        if(disableObject)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Waits one frame at a time until the linked animator reaches the PermanentSprite state, then
    /// deactivates this surface. While it waits, the check at the top of RicochetBullet still lets
    /// Continuous hits through.
    /// </summary>
    private IEnumerator DisableAfterAnimationFinishes_()
    {
        while(linkedObject.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
        {
            yield return null;
        }

        gameObject.SetActive(false);
    }
}
