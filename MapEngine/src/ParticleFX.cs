/*
 * Keeps one object pool per particle effect type under a singleton and hands out effects from
 * them. Start maps each non-None FXType to a pool found by child path. SpawnEffect takes an item
 * and rewinds its particle system; for non-looping systems it runs WaitFinish_ on the singleton,
 * which returns the item to the pool once playback time reaches the duration.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ParticleFX : SingletonMonoBehaviour<ParticleFX>
{
    public enum FXType
    {
        None,
        HitEffect_Ricochet,
        Loop_Sparkles1
    }

    private Dictionary<FXType, GameobjectPool> fxpools;
    public MapRenderer mapRenderer;

    private void Start()
    {
        fxpools = new Dictionary<FXType, GameobjectPool>();
        fxpools[FXType.HitEffect_Ricochet] = transform.Find("HitEffects/Ricochet").GetComponent<GameobjectPool>();
        fxpools[FXType.Loop_Sparkles1] = transform.Find("Loops/Sparkles1").GetComponent<GameobjectPool>();
    }

    public static PooledObject SpawnEffect(FXType fx, GameObject owner, Vector3 position, float heighOffset = 0f)
    {
        // Returns null for None or when no instance exists. Looping effects are not returned to
        // the pool automatically, so the caller keeps the returned object to release it.
        if (fx == FXType.None || instance == null) return null;

        PooledObject o = instance.fxpools[fx].GetItem(owner, position);
        o.GetComponent<ParticleSystem>().time = 0f;
        if (!o.GetComponent<ParticleSystem>().main.loop) instance.StartCoroutine(WaitFinish_(o.GetComponent<ParticleSystem>()));

        if (instance.mapRenderer != null) o.transform.SetMapPosition(instance.mapRenderer, o.transform.position, heighOffset);
        
        return o;
    }

    private static IEnumerator WaitFinish_(ParticleSystem fx)
    {
        while (fx != null && fx.time / fx.main.duration < 1f) yield return null;
        if (fx != null) fx.GetComponent<PooledObject>().DestroyPooled();
    }

}
