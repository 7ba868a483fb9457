/*
 * Defines the tracked stats and their value types, plus per-stat tables that StatsManager reads.
 * The tables give a target for each stat, a flag recording whether that target was already
 * reached, and the achievement each stat unlocks. They are static, mutable fields, and
 * StatsManager writes SCORE_PING at run time.
 */
using System.Collections.Generic;
using System;

namespace StatsAndAchievements {
    public static class StatsDictionary {
        public enum IDs {
            KILL_COUNT,
            KILL_COUNT_KNIFE,
            KILL_COUNT_STRANGLE,
            RICOCHET_COUNT_SINGLE,
            RICOCHET_COUNT_DOUBLE,
            RICOCHET_COUNT_CONTINUOUS,
            GLASS_BREAK_COUNT
        }

        /// <summary>
        /// All seven members return int; only a value outside the enum reaches the float default.
        /// </summary>
        public static Type GetStatType(IDs stat) {
            switch (stat) {
                default: return typeof(float);

                case IDs.KILL_COUNT:
                case IDs.KILL_COUNT_KNIFE:
                case IDs.KILL_COUNT_STRANGLE:
                case IDs.RICOCHET_COUNT_SINGLE:
                case IDs.RICOCHET_COUNT_DOUBLE:
                case IDs.RICOCHET_COUNT_CONTINUOUS:
                case IDs.GLASS_BREAK_COUNT:
                    return typeof(int);
            }
        }

        /// <summary>
        /// The three arena tiers match the numbers in the ARENA_SCORE achievement names.
        /// </summary>
        public static int ARENA_SCORE_TARGET_TIER_1 = 10000;
        public static int ARENA_SCORE_TARGET_TIER_2 = 50000;
        public static int ARENA_SCORE_TARGET_TIER_3 = 100000;
        public static int GLASSBREAK_SCORE_TARGET = 400;

        /// <summary>
        /// When a stat's stored value reaches its target, StatsManager unlocks the linked
        /// achievement; for example, KILL_COUNT at 1000 or more unlocks KILLCOUNT_1000.
        /// </summary>
        public static Dictionary<IDs, int> SCORE_TARGETS = new Dictionary<IDs, int>() {
            { IDs.KILL_COUNT, 1000 },
            { IDs.KILL_COUNT_KNIFE, 100 },
            { IDs.KILL_COUNT_STRANGLE, 25 },
            { IDs.RICOCHET_COUNT_SINGLE, 25 },
            { IDs.RICOCHET_COUNT_DOUBLE, 50 },
            { IDs.RICOCHET_COUNT_CONTINUOUS, 100 },
            { IDs.GLASS_BREAK_COUNT, 4 },
        };

        /// <summary>
        /// All entries start false. StatsManager sets an entry to true the first time its target is
        /// reached, which stops later updates from repeating the unlock and commit.
        /// </summary>
        public static Dictionary<IDs, bool> SCORE_PING = new Dictionary<IDs, bool>() {
            { IDs.KILL_COUNT, false },
            { IDs.KILL_COUNT_KNIFE, false },
            { IDs.KILL_COUNT_STRANGLE, false },
            { IDs.RICOCHET_COUNT_SINGLE, false },
            { IDs.RICOCHET_COUNT_DOUBLE, false },
            { IDs.RICOCHET_COUNT_CONTINUOUS, false },
            { IDs.GLASS_BREAK_COUNT, false },
        };

        /// <summary>
        /// StatsManager uses this table only when the connector reports no direct
        /// stat-to-achievement link, as StatsConnector_Gog does.
        /// </summary>
        public static Dictionary<IDs, AchievementDictionary.IDs> STATS_TO_ACHIEVEMENT_LINKS = new Dictionary<IDs, AchievementDictionary.IDs>() {
            { IDs.KILL_COUNT, AchievementDictionary.IDs.KILLCOUNT_1000 },
            { IDs.KILL_COUNT_KNIFE, AchievementDictionary.IDs.KNIFE_KILL_100 },
            { IDs.KILL_COUNT_STRANGLE, AchievementDictionary.IDs.STEALTH_KILL_25 },
            { IDs.RICOCHET_COUNT_SINGLE, AchievementDictionary.IDs.RICOCHET_25 },
            { IDs.RICOCHET_COUNT_DOUBLE, AchievementDictionary.IDs.RICOCHET_SPLIT_25 },
            { IDs.RICOCHET_COUNT_CONTINUOUS, AchievementDictionary.IDs.RICOCHET_CONTINUOUS_25 },
            { IDs.GLASS_BREAK_COUNT, AchievementDictionary.IDs.DESTROY_ALL_GLASSES },
        };
    }
}
