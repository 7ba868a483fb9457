/*
 * Holds the achievement identifiers that the stats and achievements code passes around as typed
 * values instead of raw strings.
 */
namespace StatsAndAchievements {
    /// <summary>
    /// Achievement IDs; the connector maps each one to its remote key.
    /// </summary>
    public static class AchievementDictionary {
        /// <summary>
        /// Members take implicit values from 0 upward in declaration order, so COMBO_X2_GENERIC is
        /// 0 and PRELUDE_THREE_SHOTS is 33. Inserting or reordering entries shifts every integer
        /// that is stored or compared, so new IDs belong at the end.
        /// </summary>
        public enum IDs {
            COMBO_X2_GENERIC,
            COMBO_X3_BOMB,
            COMBO_X4_REVOLVER,
            COMBO_X9_STOP_SIGNAL,
            KILLCOUNT_1000,
            RICOCHET_25,
            RICOCHET_SPLIT_25,
            RICOCHET_CONTINUOUS_25,
            BOSS_KILL_CIRO,
            BOSS_KILL_AFRICANA,
            BOSS_KILL_TORINESE,
            BOSS_KILL_ARENA_JAIL,
            CIRO_TEABAG,
            STEALTH_KILL_25,
            ARENA_SCORE_10000,
            ARENA_SCORE_50000,
            ARENA_SCORE_100000,
            /// <summary>
            /// The NO_DEATH suffixes skip 3, so map these members by name rather than by arithmetic
            /// on the number.
            /// </summary>
            NO_DEATH_1,
            NO_DEATH_2,
            NO_DEATH_4,
            NO_DEATH_5,
            NO_DEATH_6,
            NO_DEATH_7,
            NO_DEATH_8,
            COOP_PLAY,
            KNIFE_KILL_100,
            DESTROY_ALL_GLASSES,
            SENTENZA,
            FINALE_SHOOT_TONY,
            FINALE_SHOOT_LANZETTA,
            COMPLETED_NORMAL,
            COMPLETED_HARD,
            COMPLETED_EXTREME,
            PRELUDE_THREE_SHOTS
        }
    }
}
