/*
 * Explodes a thrown weapon in the car scene. It deals no contact damage and does nothing to cover,
 * so its whole effect happens in Explode. Landing in the scene's water area only makes a splash.
 * On dry ground it plays effects, scatters leftover effects outside the water and damages cars in
 * splash range. Afterwards the object returns to its pool and its OnCharacterHit handlers are
 * cleared.
 */
using UnityEngine;

public class Grenade_Chase : ThrowableWeapon
{
    private const float ROTATION_SPEED = 720f;

    private void Update()
    {
        this.transform.Rotate(0f, 0f, Time.deltaTime * ROTATION_SPEED * rotationMultiplier);
    }

    protected override void Explode()
    {
        // Without a CarSceneRenderer in the scene there is no water check, so the grenade always
        // explodes as if on dry ground.
        bool explodeOnDry = true;
        CarSceneRenderer carScene = FindObjectOfType<CarSceneRenderer>();
        if (carScene != null)
        {
            // A water area of zero width counts as none, so Contains is not consulted.
            if (carScene.waterArea.size.x > 0f)
                if (carScene.waterArea.Contains(this.transform.position))
                    explodeOnDry = false;
        }
        if (explodeOnDry)
        {
            SpriteFX.SpawnEffectWithSound(impactEffect_floor, this.gameObject, this.transform.position, 0f, sound_impact);
            if (impactEffect_Leftovers != SpriteFX.FXType.None)
            {
                // Leftovers land in a square around the grenade, for example offsets from −1.5 to
                // 1.5 on each axis for range 3, at z −1. Any that fall in water are skipped.
                var radiusDivided = splashDamageRange * 0.5f;
                for (int i = 0; i < leftOversCount; i++)
                {
                    var spawnOnDry = true;
                    var pos = this.transform.position + new Vector3(UnityEngine.Random.Range(-radiusDivided, radiusDivided), UnityEngine.Random.Range(-radiusDivided, radiusDivided), -1f);
                    if (carScene != null)
                    {
                        if (carScene.waterArea.size.x > 0f)
                            if (carScene.waterArea.Contains(pos))
                                spawnOnDry = false;
                    }
                    if (spawnOnDry)
                    {
                        SpriteFX.SpawnEffect(impactEffect_Leftovers, this.gameObject, pos, 0f);
                    }
                }
            }
            if (splashDamageRange > 0)
            {
                var owner_carInput = owner.GetComponent<CarInput>();
                // Damage needs the car scene; anywhere else the explosion is only visual.
                if (carScene != null)
                {
                    // Distances are compared squared. Range 3 gives 9, so a car 2.9 away (8.41) is
                    // hit and one exactly 3 away is not.
                    var sqrRange = Mathf.Pow(splashDamageRange, 2f);
                    foreach (var item in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
                    {
                        if ((item.transform.position - this.transform.position).sqrMagnitude < sqrRange)
                        {
                            var carInput = item.GetComponent<CarInput>();
                            // Enemy cars in the same control mode as the thrower's car are spared;
                            // the others take a hit of strength 1.
                            if (carInput.gameObject != null && carInput != owner.gameObject && carInput.currentMode != owner_carInput.currentMode)
                            {
                                carInput.ExplosionHit(1f, this.transform.position);
                            }
                        }
                    }

                    // Only a grenade from an armed pursuer also reaches players, at a third of the
                    // strength (0.33).
                    if (owner_carInput.currentMode == CarInput.ControllerMode.AIPursuer_Armed)
                    {
                        foreach (var item in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.PLAYER))
                        {
                            if ((item.transform.position - this.transform.position).sqrMagnitude < sqrRange)
                            {
                                var carInput = item.GetComponent<CarInput>();
                                if (carInput.gameObject != null && carInput != owner.gameObject)
                                {
                                    carInput.ExplosionHit(0.33f, this.transform.position);
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_WaterSplashSmall, this.gameObject, this.transform.position, 0f);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_WATER_SPLASH, this.transform.position);
        }

        // Runs on both the dry and the water path. The object goes back to its pool, and its
        // handlers are cleared so that a reused grenade starts with none.
        DestroyPooled();
        OnCharacterHit = null;
    }

    /// <summary>
    /// A direct hit does nothing and never reports a kill.
    /// </summary>
    protected override bool HitCharacter(GameCharacter character)
    {
        return false;
    }
    protected override void HitCover(CoverObject cover)
    {}
}
