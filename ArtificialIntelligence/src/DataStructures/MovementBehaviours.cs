/*
 * Lists the movement behaviours as an int-backed enum.
 */
namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// No member sets a value, so members count up from 0 in declared order: StandStill is 0 and
    /// BossCancerTruckPath_Complex is 15.
    /// </summary>
    public enum MovementBehaviours : int
    {
        StandStill,
        DefendPosition,
        Roam,
        Patrol,
        LookForCover,
        KeepCover,
        CombatStance,
        AttackStance,
        VehicleMountedIdle,
        VehicleMountedCombat,
        IdleRotation,
        SeekEnemy,
        ReturnFromSeek,
        Wait,
        BossCancerTruckPath,
        BossCancerTruckPath_Complex
    }
}
