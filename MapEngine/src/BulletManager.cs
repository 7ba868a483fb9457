/*
 * Spawns shots and thrown weapons. Fire takes line bullets from bulletPool and launches one, or
 * five for a shotgun, then raises OnShoot. Throw moves the target back to any interior wall in the
 * way and launches a pooled molotov, grenade or chase grenade at a speed based on distance.
 * HitSlowDown runs a coroutine that lowers Time.timeScale and can tint the main camera through its
 * first post-process filter. Start fills the static solidLayerMask, so a throw made before Start
 * linecasts against every layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BulletManager : SingletonMonoBehaviour<BulletManager>
{
    /// <summary>
    /// Stays -1, which as a layer mask selects every layer, until Start replaces it with the
    /// solid-objects layer.
    /// </summary>
    public static int solidLayerMask = -1;
    public enum BulletType
    {
        Pistol = 0,
        Shotgun = 1,
        Revolver = 2,
        RicochetBullet = 3,
        Melee = 4,
        ChaseBullet = 5,
        MeleeInstantKill = 6,
    }
    public enum ThrowableType
    {
        Molotov = 0,
        Grenade = 1,
        Grenade_Chase = 2,
    }

    public GameobjectPool bulletPool;
    public GameobjectPool molotovPool;
    public GameobjectPool grenadePool;
    /// <summary>
    /// Holds the Grenade_Chase objects that Throw draws from. SetupExtraPool rebuilds it from a
    /// prefab.
    /// </summary>
    public GameobjectPool extraPool;

    /// <summary>
    /// Raised once per Fire call with the owner, so a shotgun blast of five pellets still counts as
    /// one shot.
    /// </summary>
    public System.Action<GameObject> OnShoot;

    /// <summary>
    /// In degrees. The shotgun pellets fan out at a quarter and at a half of this, scaled by
    /// spreadMultiplier.
    /// </summary>
    private const float SHOTGUN_SPREAD_ANGLE = 5f;
    /// <summary>
    /// Lower limit for the throw speed passed to every throwable, whatever the distance.
    /// </summary>
    private const float MOLOTOV_MIN_THROWING_SPEED = 3.5f;
    private const float MOLOTOV_THROWING_SPEED_MULTIPLIER = 0.85f;

    public bool drawBulletGizmos = true;

    private void Start()
    {
        solidLayerMask = LayerMask.GetMask(Globals.LayerDictionary.SOLID_OBJECTS);
    }

    /// <summary>
    /// Every bullet comes from bulletPool at shootingPos. firingCollider, ignoreList and
    /// ignoreInvulnerabilityWindow are passed unchanged to each LineBullet.Fire.
    /// </summary>
    public void Fire(GameObject owner, Vector3 shootingPos, Vector3 targetPos, float maxRange, BulletType bulletType, Collider2D firingCollider = null, List<Collider2D> ignoreList = null, bool ignoreInvulnerabilityWindow = false, float spreadMultiplier = 1f)
    {
        LineBullet bullet = (LineBullet)bulletPool.GetItem(owner, shootingPos);
        // A shotgun fires five pellets: one straight at targetPos and four whose aim is the shot
        // direction rotated about Z. With spreadMultiplier 1 the angles are ±1.25° and ±2.5°; with
        // 2 they become ±2.5° and ±5°.
        if (bulletType == BulletType.Shotgun)
        {
            bullet.Fire(shootingPos, targetPos, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);

            Vector3 shootingDirection = (targetPos - shootingPos).normalized;
            bullet = (LineBullet)bulletPool.GetItem(owner, shootingPos);
            // Each side pellet starts 0 to 0.15 units ahead along the shot line, so the pellets do
            // not all leave from one point. It aims at a point one unit out along the rotated
            // direction rather than at targetPos.
            bullet.Fire(shootingPos + shootingDirection * UnityEngine.Random.Range(0f, 0.15f), shootingPos + Quaternion.Euler(0f, 0f, -SHOTGUN_SPREAD_ANGLE * spreadMultiplier * .25f) * shootingDirection, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);

            bullet = (LineBullet)bulletPool.GetItem(owner, shootingPos);
            bullet.Fire(shootingPos + shootingDirection * UnityEngine.Random.Range(0f, 0.15f), shootingPos + Quaternion.Euler(0f, 0f, SHOTGUN_SPREAD_ANGLE * spreadMultiplier * .25f) * shootingDirection, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);

            bullet = (LineBullet)bulletPool.GetItem(owner, shootingPos);
            bullet.Fire(shootingPos + shootingDirection * UnityEngine.Random.Range(0f, 0.15f), shootingPos + Quaternion.Euler(0f, 0f, -SHOTGUN_SPREAD_ANGLE * spreadMultiplier * .5f) * shootingDirection, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);

            bullet = (LineBullet)bulletPool.GetItem(owner, shootingPos);
            bullet.Fire(shootingPos + shootingDirection * UnityEngine.Random.Range(0f, 0.15f), shootingPos + Quaternion.Euler(0f, 0f, SHOTGUN_SPREAD_ANGLE * spreadMultiplier * .5f) * shootingDirection, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);

        }
        else
        {
            bullet.Fire(shootingPos, targetPos, maxRange, bulletType, firingCollider, ignoreList, ignoreInvulnerabilityWindow);
        }
        if(OnShoot != null)
        {
            OnShoot(owner);
        }
    }

    public ThrowableWeapon Throw(GameObject owner, Vector3 shootingPos, Vector3 targetPos, float maxRange, ThrowableType bulletType, Collider2D firingCollider = null)
    {

        // Only hits tagged as interior walls stop the throw. The first such hit in the array
        // becomes the new landing point, and all other solid hits are ignored.
        RaycastHit2D[] allHits = Physics2D.LinecastAll(shootingPos, targetPos, solidLayerMask);
        bool blocked = false;
        for (int i = 0; i < allHits.Length && !blocked; ++i)
        {
            if (allHits[i].collider.gameObject.CompareTag(Globals.TagDictionary.WALL_INTERIOR))
            {
                targetPos = allHits[i].point;
                blocked = true;
            }
        }

        switch (bulletType)
        {
            case ThrowableType.Molotov:
                Molotov molotovThrown = molotovPool.GetItem(owner, shootingPos).GetComponent<Molotov>();
                if (molotovThrown != null)
                {
                    // Speed grows with 2D distance but never drops below the minimum. At distance
                    // 2, 0.85 × 2 = 1.7 is raised to 3.5; at distance 10 the speed is 8.5. Both
                    // grenade cases below use the same rule.
                    float distance = ((Vector2)targetPos - (Vector2)shootingPos).magnitude;
                    molotovThrown.Throw(shootingPos, targetPos, Mathf.Max(MOLOTOV_MIN_THROWING_SPEED, MOLOTOV_THROWING_SPEED_MULTIPLIER * distance));
                }
                return molotovThrown;

            case ThrowableType.Grenade:
                Grenade grenadeThrown = grenadePool.GetItem(owner, shootingPos).GetComponent<Grenade>();
                if (grenadeThrown != null)
                {
                    float distance = ((Vector2)targetPos - (Vector2)shootingPos).magnitude;
                    grenadeThrown.Throw(shootingPos, targetPos, Mathf.Max(MOLOTOV_MIN_THROWING_SPEED, MOLOTOV_THROWING_SPEED_MULTIPLIER * distance));
                }
                return grenadeThrown;

            case ThrowableType.Grenade_Chase:
                Grenade_Chase grenadeChaseThrown = extraPool.GetItem(owner, shootingPos).GetComponent<Grenade_Chase>();
                if (grenadeChaseThrown != null)
                {
                    float distance = ((Vector2)targetPos - (Vector2)shootingPos).magnitude;
                    grenadeChaseThrown.Throw(shootingPos, targetPos, Mathf.Max(MOLOTOV_MIN_THROWING_SPEED, MOLOTOV_THROWING_SPEED_MULTIPLIER * distance));
                }
                return grenadeChaseThrown;

            default:
                return null;
        }
    }

    public void HitSlowDown(float speed, Color color)
    {
        StartCoroutine(HitSlowDown_(speed, color));
    }
    
    /// <summary>
    /// Only bulletPool is cleared here; the throwable pools are not touched.
    /// </summary>
    public void Clear()
    {
        bulletPool.ClearAll();
    }
    
    /// <summary>
    /// Waits 0.1 seconds, then moves a timer from 0 to 1 and sets timeScale to 1 −
    /// 0.75·sin(π·timer). Time therefore slows to 0.25 at the midpoint and returns to 1 at the end.
    /// </summary>
    private IEnumerator<WaitForSeconds> HitSlowDown_(float speed, Color color)
    {
        float impactSlowDownTimer = 0f;

        // Color.clear means no tint. Any other color turns on filter 0 of the main camera's
        // ImagePostProcess and sets its _Color, and the same check turns the filter off at the
        // end.
        if (color != Color.clear)
        {
            Camera.main.GetComponent<ImagePostProcess>().filters[0].active = true;
            Camera.main.GetComponent<ImagePostProcess>().filters[0].material.SetColor("_Color", color);
        }

        yield return new WaitForSeconds(0.1f);

        while (impactSlowDownTimer < 1f)
        {
            while (impactSlowDownTimer < 1f)
            {
                // The first half runs at double rate. Time.deltaTime is scaled, so the timer
                // itself slows as timeScale falls. With speed 1 and no slowdown, the first half
                // would take 0.25 s and the second half 0.5 s.
                if (impactSlowDownTimer < .5f)
                {
                    impactSlowDownTimer += Time.deltaTime * speed * 2;
                }
                else
                {
                    impactSlowDownTimer += Time.deltaTime * speed;
                }
                Time.timeScale = 1f - Mathf.Sin(impactSlowDownTimer * Mathf.PI) * .75f;
                yield return null;
            }
        }
        // The timer can overshoot 1 on the last step, for example to 1.02, which leaves timeScale
        // slightly above 1; this sets it back to exactly 1.
        Time.timeScale = 1f;

        if (color != Color.clear)
        {
            Camera.main.GetComponent<ImagePostProcess>().filters[0].active = false;
        }
    }

    public void SetupExtraPool(PooledObject prefab, int initialObjectsCount)
    {
        extraPool.RecreatePool(prefab, initialObjectsCount);
    }

    [Obsolete("Implementato per prova, ma mai perfezionato")]
    public void RicochetSlowDown(LineBullet bullet, Vector2 ricochetPoint, Vector2 hitPoint)
    {
        StartCoroutine(RicochetSlowDown_(bullet, ricochetPoint, hitPoint));
    }

    [Obsolete("Implementato per prova, ma mai perfezionato")]
    private IEnumerator<WaitForSeconds> RicochetSlowDown_(LineBullet bullet, Vector2 ricochetPoint, Vector2 hitPoint)
    {
        bullet.owner.GetComponent<CameraTarget>().enabled = false;
        if (FindObjectOfType<MapRenderer>() != null)
        {
            while (bullet.AnimationTimer / 1.2f < 0.15f)
            {
                Time.timeScale = 0.05f;
                FindObjectOfType<MapRenderer>().SetTarget(Vector2.Lerp(ricochetPoint, hitPoint, bullet.AnimationTimer / 0.18f));
                yield return null;
            }
            Time.timeScale = 1f;
            bullet.owner.GetComponent<CameraTarget>().enabled = true;
        }
        else
        {
            yield break;
        }
    }
}
