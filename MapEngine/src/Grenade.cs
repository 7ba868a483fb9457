/*
 * Decides how much a thrown, spinning grenade hurts a character. HitCharacter chooses between an
 * instant kill and 1 to 3 points of damage. The choice depends on the target's state, its control
 * mode, the god-mode cheat and how close the grenade is to the target's feet. It then raises
 * OnCharacterHit. Destroyable cover takes 100 damage.
 */
using UnityEngine;

public class Grenade : ThrowableWeapon
{
    private const float ROTATION_SPEED = 720f;

    private void Update()
    {
        // Spins at 720 degrees per second times rotationMultiplier.
        this.transform.Rotate(0f, 0f, Time.deltaTime * ROTATION_SPEED * rotationMultiplier);
    }

    /// <summary>
    /// Returns true only when this call dealt the target's full HitPoints. A character without
    /// Health or already at 0 HP is skipped without raising OnCharacterHit. An invulnerable one
    /// takes no damage but still raises it.
    /// </summary>
    protected override bool HitCharacter(GameCharacter character)
    {
        bool killed = false;

        if (character.Health == null || character.Health.HitPoints <= 0)
        {
            return false;
        }

        if (!character.Health.Invulnerable)
        {
            if (character.Health.AllowInstantKill)
            {
                // A player under script control takes only 1 point. Everyone else with
                // AllowInstantKill goes on to the kill checks.
                if (
                    !character.CompareTag(Globals.TagDictionary.PLAYER) ||
                    (
                        character.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled
                    )
                )
                {
                    // A character that is not human-controlled dies outright. A human player dies
                    // here only at exactly 1 HP with god mode off or no GameCheats instance.
                    if (
                        character.CharacterInput.currentMode != CharacterInput.ControllerMode.HumanPlayer || (
                            character.Health.HitPoints == 1 &&
                            (
                                SingletonMonoBehaviour<GameCheats>.instance == null ||
                                (
                                    !SingletonMonoBehaviour<GameCheats>.instance.godMode
                                )
                            )
                        )
                    )
                    {
                        killed = true;
                        character.HitHealth(character.Health.HitPoints, Vector2.zero, Vector2.zero, true, true);
                    }
                    else
                    {
                        // For a human player, damage depends on the distance from the grenade to
                        // FootPosition, measured in FootRadius units. With radius 1, distance 1.7
                        // gives 3, 2.2 gives 2 and 3 gives 1. Rolling stretches the distance by
                        // 5%, so 1.75 becomes about 1.84 and the damage drops to 2.
                        int startingHitType = 1;

                        var distance = ((Vector2)this.transform.position - (Vector2)character.CharacterInput.FootPosition).magnitude;
                        if(character.CharacterInput.IsRolling)
                        {
                            distance = distance * 1.05f;
                        }

                        if (distance <= (character.CharacterInput.FootRadius * 1.8f))
                        {
                            startingHitType = 3;
                        }
                        else if (distance <= (character.CharacterInput.FootRadius * 2.5f))
                        {
                            startingHitType = 2;
                        }

                        // In this branch the controller is always a human player, so the test
                        // reduces to this: damage at least equal to current HP with god mode off
                        // kills outright. With god mode on, the damage is applied as a normal hit.
                        if (startingHitType >= character.Health.HitPoints &&
                            (
                                character.CharacterInput.currentMode != CharacterInput.ControllerMode.HumanPlayer ||
                                (
                                    SingletonMonoBehaviour<GameCheats>.instance == null ||
                                    (
                                        !SingletonMonoBehaviour<GameCheats>.instance.godMode
                                    )
                                )
                            )
                        )
                        {
                            character.HitHealth(character.Health.HitPoints, Vector2.zero, Vector2.zero, true, true);
                            killed = true;
                        }
                        else
                        {
                            character.HitHealth(startingHitType, character.transform.position, Vector2.zero, true, false);
                        }

                    }
                }
                else
                {
                    character.HitHealth(1, character.transform.position, Vector2.zero, true, false);
                }
            }
            else
            {
                character.HitHealth(1, character.transform.position, Vector2.zero, true, false);
            }
        }

        if (OnCharacterHit != null)
        {
            OnCharacterHit(character);
        }

        return killed;
    }
    /// <summary>
    /// Cover that is not destroyable is left untouched.
    /// </summary>
    protected override void HitCover(CoverObject cover)
    {
        if (cover.destroyable)
        {
            cover.ApplyDamage(100f, true);
        }
    }
}
