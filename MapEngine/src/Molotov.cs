/*
 * Spins a thrown firebomb while it flies and decides, for each character caught in the blast,
 * whether that character is set on fire or only loses health. Covers that can be destroyed take
 * heavy damage. ThrowableWeapon's Explode calls HitCharacter for each character in range and
 * HitCover for each cover in range, and counts a kill whenever HitCharacter returns true.
 */
using UnityEngine;

/// <summary>
/// Throwable weapon that explodes on contact, burning things down
/// </summary>
public class Molotov : ThrowableWeapon
{
    /// <summary>
    /// Degrees per second about the z axis, so 720 is two full turns a second. rotationMultiplier
    /// sets the sign: Throw makes it -1 for throws to the right, so the spin follows the throw
    /// direction.
    /// </summary>
    private const float ROTATION_SPEED = 720;   //We want a quick rotation during the whole flight

    void Update()
    {
        transform.Rotate(0, 0, Time.deltaTime * ROTATION_SPEED * rotationMultiplier);
    }

    /// <summary>
    /// Returns true only when the character was set on fire. Characters with no Health, or already
    /// at zero hit points, are skipped entirely: they take no damage and OnCharacterHit is not
    /// raised for them.
    /// </summary>
    protected override bool HitCharacter(GameCharacter character)
    {
        bool kill = false;
        if(character.Health != null && character.Health.HitPoints > 0)
        {
            //Vulnerable characters that allow instant kills burn, unless it's a script controlled player
            if (character.Health.Invulnerable == false && character.Health.AllowInstantKill
                && (character.CompareTag(Globals.TagDictionary.PLAYER) == false || character.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled))
            {
                //Non player controlled characters burn straight away, players only on their last hit point
                if (character.CharacterInput.currentMode != CharacterInput.ControllerMode.HumanPlayer
                    || (character.Health.HitPoints == 1 && (SingletonMonoBehaviour<GameCheats>.instance == null || SingletonMonoBehaviour<GameCheats>.instance.godMode == false)))
                {
                    kill = true;
                    character.SetOnFire();
                }
                else
                {
                    // Damage depends on the distance from the impact to the character's feet,
                    // measured in foot radii: within 1.8 radii it is 3, within 2.5 radii it is 2,
                    // and otherwise 1. For example, with FootRadius 0.5 a distance of 0.8 is under
                    // 0.9, so the damage is 3.
                    int damage = 1;
                    //Else, check if has enough health to survive it
                    float distance = ((Vector2)transform.position - (Vector2)character.CharacterInput.FootPosition).magnitude;

                    if (character.CharacterInput.IsRolling)
                    {
                        // A rolling player counts as 5% farther away. With FootRadius 1, a
                        // distance of 1.75 becomes 1.8375, which passes the 1.8 limit, so the
                        // damage drops from 3 to 2.
                        distance *= 1.05f;
                    }

                    if (distance <= character.CharacterInput.FootRadius * 1.8f)
                    {
                        damage = 3;
                    }
                    else if (distance <= character.CharacterInput.FootRadius * 2.5f)
                    {
                        damage = 2;
                    }

                    // Only human players reach this branch, so the inner test comes down to god
                    // mode being off. With god mode on, the lethal damage is still sent through
                    // HitHealth below instead of setting the player on fire.
                    if (damage >= character.Health.HitPoints)
                    {
                        if (character.CharacterInput.currentMode != CharacterInput.ControllerMode.HumanPlayer || SingletonMonoBehaviour<GameCheats>.instance == null || SingletonMonoBehaviour<GameCheats>.instance.godMode == false)
                        {
                            character.SetOnFire();
                            kill = true;
                        }
                    }

                    if (kill == false)
                    {
                        character.HitHealth(damage, character.transform.position, Vector2.zero, true, false);
                    }
                }
            }
            else
            {
                // Invulnerable characters, characters that don't allow instant kills, and
                // script-controlled players all take a single point of damage.
                character.HitHealth(1, character.transform.position, Vector2.zero, true, false);
            }

            if (OnCharacterHit != null)
            {
                OnCharacterHit(character);
            }
        }

        return kill;
    }

    protected override void HitCover(CoverObject cover)
    {
        // Covers that are not destroyable are left untouched. Destroyable covers take 100 damage
        // at once.
        if (cover.destroyable)
        {
            cover.ApplyDamage(100, true);
        }
    }
}
