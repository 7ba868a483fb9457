using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Pools of animated sprite effects looked up by FXType and placed on the map. Each effect
/// returns itself to its pool from its animator when it ends; persistent ones stay until
/// ClearAll.
/// </summary>
public class SpriteFX : SingletonMonoBehaviour<SpriteFX>
{
    /// <summary>
    /// The pool of a type is the child named after it, the part before the first underscore made
    /// plural: HitEffect_BloodSpray is "HitEffects/BloodSpray", FloorEffect_SmallFire_persistent
    /// is "FloorEffects/SmallFire_persistent".
    /// </summary>
    public enum FXType
    {
        None,
        HitEffect_BulletHit,
        HitEffect_BloodSpray,
        HitEffect_WhiteFlash,
        HitEffect_WoodenPlank,
        HitEffect_GlassParticles,
        HitEffect_MetalPlates,
        HitEffect_MetalPlates2,
        HitEffect_TramDebries,
        HitEffect_WaterSplashSmall,
        HitEffect_WaterSplashBig,
        HitEffect_TinyExplosion,
        HitEffect_MediumExplosion,
        HitEffect_MolotovExplosion,
        FloorEffect_BloodPuddle,
        FloorEffect_SmallFire,
        FloorEffect_SmallFire_persistent,
        BulletShell_Pistol,
        BulletShell_Shotgun,
        WeaponDrop_Uzi
    }

    /// <summary>
    /// Rich text tag that gives the text after it the colour of fire.
    /// </summary>
    public const string COLOR_FIRE_FORMAT = "<color=#ff8c1a>";

    private Dictionary<FXType, GameobjectPool> fxpools = new Dictionary<FXType, GameobjectPool>();
    public MapRenderer mapRenderer;
    public CarSceneRenderer carSceneRenderer;

    /// <summary>
    /// None, a missing instance or a missing pool return null, so callers must check for null.
    /// </summary>
    public static PooledObject SpawnEffect(FXType fx, GameObject owner, Vector3 position, float heightOffset = 0f)
    {
        GameobjectPool pool = GetPool(fx);
        if (pool == null) return null;

        PooledObject o = pool.GetItem(owner, position);
        if (o != null) instance.PlaceOnMap(o.transform, position, heightOffset);
        return o;
    }

    /// <summary>
    /// One effect per position; the array has an entry (maybe null) for each position.
    /// </summary>
    public static PooledObject[] SpawnEffects(FXType fx, GameObject owner, Vector3[] positions, float heightOffset = 0f)
    {
        PooledObject[] result = new PooledObject[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            result[i] = SpawnEffect(fx, owner, positions[i], heightOffset);
        }
        return result;
    }

    /// <summary>
    /// An effect that falls dropHeight below its spawn point (see DroppedSpriteFX). A dropSpeed of
    /// zero keeps the effect's own fall speed.
    /// </summary>
    public static PooledObject SpawnDroppedEffect(FXType fx, GameObject owner, Vector3 position, float dropHeight, float dropSpeed, float heightOffset = 0f)
    {
        PooledObject o = SpawnEffect(fx, owner, position, heightOffset);
        DroppedSpriteFX drop = o != null ? o.GetComponent<DroppedSpriteFX>() : null;
        if (drop != null)
        {
            if (dropSpeed > 0f) drop.fallSpeed = dropSpeed;
            drop.SetDropHeight(dropHeight);
        }
        return o;
    }

    /// <summary>
    /// The sound plays at the position even when no effect could be spawned; an empty name plays
    /// nothing.
    /// </summary>
    public static PooledObject SpawnEffectWithSound(FXType fx, GameObject owner, Vector3 position, float heightOffset, string soundName)
    {
        if (!string.IsNullOrEmpty(soundName)) AudioHelper.PlaySound(soundName, position);
        return SpawnEffect(fx, owner, position, heightOffset);
    }

    public static GameobjectPool GetPool(FXType fx)
    {
        if (fx == FXType.None || instance == null) return null;

        GameobjectPool pool;
        if (!instance.fxpools.TryGetValue(fx, out pool) || pool == null)
        {
            string typeName = fx.ToString();
            int split = typeName.IndexOf('_');
            Transform t = instance.transform.Find(typeName.Substring(0, split) + "s/" + typeName.Substring(split + 1));
            pool = t != null ? t.GetComponent<GameobjectPool>() : null;
            instance.fxpools[fx] = pool;
        }
        return pool;
    }

    /// <summary>
    /// Returns every effect in use, persistent ones included, to its pool.
    /// </summary>
    public static void ClearAll()
    {
        if (instance == null) return;

        foreach (GameobjectPool pool in instance.GetComponentsInChildren<GameobjectPool>())
        {
            pool.ClearAll();
        }
    }

    /// <summary>
    /// Sets the depth from the map (or car scene) the effect is on; the renderer of the current
    /// scene is looked up again after a scene change. With neither, the position is kept as
    /// given.
    /// </summary>
    private void PlaceOnMap(Transform fx, Vector3 position, float heightOffset)
    {
        if (mapRenderer == null) mapRenderer = FindObjectOfType<MapRenderer>();
        if (mapRenderer != null)
        {
            fx.SetMapPosition(mapRenderer, position, heightOffset);
            return;
        }

        if (carSceneRenderer == null) carSceneRenderer = FindObjectOfType<CarSceneRenderer>();
        if (carSceneRenderer != null)
        {
            fx.SetMapPosition(carSceneRenderer, position, heightOffset);
        }
    }
}
