/*
 * Keeps a local cache of stat values and forwards reads, writes, achievements and commits to a
 * stats connector, which Initialize always sets to the GOG one. OnConnect fills the int and float
 * caches from remote values, and after that SetStat changes only stats that are present in a
 * cache. A write that reaches a stat's target unlocks the linked achievement once and commits.
 * Each accepted write sets ChangesPending, which stays set until a successful Commit clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StatsAndAchievements {
    public static class StatsManager {
        public static bool enableLog = true;

        private static IStatsConnector _connector = null;

        private static Dictionary<StatsDictionary.IDs, float> floatStats = null; //List of float stats
        private static Dictionary<StatsDictionary.IDs, int> intStats = null; //List of int stats
        private static Dictionary<StatsDictionary.IDs, bool> boolStats = null; //List of bool stats. Currently not used

        public static bool Connected { get; private set; }
        public static bool ChangesPending { get; private set; }

        public static void Initialize() {
            Log(string.Format("Initializing StatsManager"));

            _connector = new StatsConnector_Gog();
            // Connected and the caches are set only when OnConnect runs. The GOG connector calls
            // it at once when the user is not signed in, and otherwise when the stats request
            // answers.
            _connector?.Connect(OnConnect);
        }

        //Initialize the dictionaries and take the available remote stats
        static void OnConnect(bool success) {
            Connected = success;

            if (success) {
                foreach (StatsDictionary.IDs statEnum in Enum.GetValues(typeof(StatsDictionary.IDs))) {
                    if (StatsDictionary.GetStatType(statEnum) == typeof(int)) {
                        if (intStats == null) {
                            intStats = new Dictionary<StatsDictionary.IDs, int>();
                        }

                        // -1 marks a missing value: the connector returns it when a read throws.
                        // Such stats are left out of the cache, so later SetStat calls on them do
                        // nothing.
                        int newStat = -1;

                        GetStat(statEnum, out newStat);

                        if (newStat != -1) {
                            // Add needs the key to be absent, so the cache must be null or empty
                            // when OnConnect fills it.
                            intStats.Add(statEnum, newStat);

                            // With GOG, SupportsDirectStatToAchievementLink is false, so this
                            // preset never happens; the first accepted SetStat at or above the
                            // target performs the unlock instead.
                            if (StatsDictionary.SCORE_TARGETS.ContainsKey(statEnum) && newStat >= StatsDictionary.SCORE_TARGETS[statEnum] && StatsDictionary.SCORE_PING.ContainsKey(statEnum) && _connector.SupportsDirectStatToAchievementLink()) {
                                StatsDictionary.SCORE_PING[statEnum] = true;
                            }
                        }
                    } else if (StatsDictionary.GetStatType(statEnum) == typeof(float)) {
                        if (floatStats == null) {
                            floatStats = new Dictionary<StatsDictionary.IDs, float>();
                        }

                        float newStat = -1f;

                        GetStat(statEnum, out newStat);

                        if (newStat != -1f) {
                            floatStats.Add(statEnum, newStat);

                            if (StatsDictionary.SCORE_TARGETS.ContainsKey(statEnum) && newStat >= StatsDictionary.SCORE_TARGETS[statEnum] && StatsDictionary.SCORE_PING.ContainsKey(statEnum) && _connector.SupportsDirectStatToAchievementLink()) {
                                StatsDictionary.SCORE_PING[statEnum] = true;
                            }
                        }
                    } else if (StatsDictionary.GetStatType(statEnum) == typeof(bool)) {
                        if (boolStats == null) {
                            boolStats = new Dictionary<StatsDictionary.IDs, bool>();
                        }

                        bool newStat = false;

                        GetStat(statEnum, out newStat);

                        boolStats.Add(statEnum, newStat);
                    }
                }
            }
        }

        // Get stat methods. Take the local value first, then overwrite it with the remote one.

        public static void GetStat(StatsDictionary.IDs stat, out int value) {
            // The local fallback is kept only when there is no connector. Otherwise the
            // connector's out value replaces it, -1 included.
            value = (intStats != null && intStats.ContainsKey(stat)) ? intStats[stat] : -1;

            if (_connector != null) {
                _connector.GetStat(_connector.GetStatName(stat), out value);
            }
        }

        public static void GetStat(StatsDictionary.IDs stat, out float value) {
            value = (floatStats != null && floatStats.ContainsKey(stat)) ? floatStats[stat] : -1f;

            if (_connector != null) {
                _connector.GetStat(_connector.GetStatName(stat), out value);
            }
        }

        public static void GetStat(StatsDictionary.IDs stat, out bool value) {
            value = (boolStats != null && boolStats.ContainsKey(stat)) ? boolStats[stat] : false;

            if (_connector != null) {
                // With the GOG connector, this call throws NotSupportedException.
                _connector.GetStat(_connector.GetStatName(stat), out value);
            }
        }

        /// <summary>
        /// Returns false when no connector has been created.
        /// </summary>
        public static bool GetAchievementStatus(AchievementDictionary.IDs achievementID) {
            bool achieved = false;

            if (_connector != null) {
                _connector.GetAchievementStatus(_connector.GetAchievementName(achievementID), out achieved);
            }

            return achieved;
        }

        public static void SetStat(StatsDictionary.IDs stat, float value, bool valueIsIncrement, bool canOnlyIncrement = true) {
            if (floatStats != null && floatStats.ContainsKey(stat)) {
                // Uses the same acceptance rule as the int overload below.
                if (!canOnlyIncrement || (valueIsIncrement && floatStats[stat] + value > floatStats[stat]) || value > floatStats[stat]) {
                    if (valueIsIncrement) {
                        floatStats[stat] += value;
                    } else {
                        floatStats[stat] = value;
                    }

                    if (_connector != null) {
                        _connector.SetStat(_connector.GetStatName(stat), floatStats[stat]);
                    }

                    if (StatsDictionary.SCORE_TARGETS.ContainsKey(stat)) {
                        if (floatStats[stat] >= StatsDictionary.SCORE_TARGETS[stat] && StatsDictionary.SCORE_PING.ContainsKey(stat) && !StatsDictionary.SCORE_PING[stat]) {
                            if (!_connector.SupportsDirectStatToAchievementLink() && StatsDictionary.STATS_TO_ACHIEVEMENT_LINKS.ContainsKey(stat)) {
                                SetAchievementStatus(StatsDictionary.STATS_TO_ACHIEVEMENT_LINKS[stat], true, null);
                            }

                            Commit(null);

                            StatsDictionary.SCORE_PING[stat] = true;
                        }
                    }

                    ChangesPending = true;
                }
            }
        }

        public static void SetStat(StatsDictionary.IDs stat, int value, bool valueIsIncrement = true, bool canOnlyIncrement = true) {
            if (intStats != null && intStats.ContainsKey(stat)) {
                // Example with a stored value of 10 and canOnlyIncrement true: an increment of 3
                // gives 13 and is applied. An increment of -2 is dropped, since 8 is not above 10
                // and -2 is not above 10. An absolute 5 is dropped and an absolute 12 is applied.
                // With canOnlyIncrement false, every write is applied.
                if (!canOnlyIncrement || (valueIsIncrement && intStats[stat] + value > intStats[stat]) || value > intStats[stat]) {
                    if (valueIsIncrement) {
                        intStats[stat] += value;
                    } else {
                        intStats[stat] = value;
                    }

                    if (_connector != null) {
                        // The connector receives the new total, not the increment.
                        _connector.SetStat(_connector.GetStatName(stat), intStats[stat]);
                    }

                    if (StatsDictionary.SCORE_TARGETS.ContainsKey(stat)) {
                        // Example: KILL_COUNT at 998 plus 5 becomes 1003 and reaches the 1000
                        // target. If the stat has not been pinged yet, KILLCOUNT_1000 is set (the
                        // GOG connector commits that itself), a further Commit runs, and the ping
                        // flag prevents a repeat.
                        if (intStats[stat] >= StatsDictionary.SCORE_TARGETS[stat] && StatsDictionary.SCORE_PING.ContainsKey(stat) && !StatsDictionary.SCORE_PING[stat]) {
                            if (!_connector.SupportsDirectStatToAchievementLink() && StatsDictionary.STATS_TO_ACHIEVEMENT_LINKS.ContainsKey(stat)) {
                                SetAchievementStatus(StatsDictionary.STATS_TO_ACHIEVEMENT_LINKS[stat], true, null);
                            }

                            Commit(null);

                            StatsDictionary.SCORE_PING[stat] = true;
                        }
                    }

                    // This is set after any commit above, so an accepted write always leaves
                    // changes pending.
                    ChangesPending = true;
                }
            }
        }

        // Set achievement status
        public static void SetAchievementStatus(AchievementDictionary.IDs achievementID, bool achieved = true, Action<bool> OnFinish = null) {
            if (_connector != null) {
                _connector.SetAchievementStatus(_connector.GetAchievementName(achievementID), achieved, OnFinish);
            }
        }

        public static void Commit(Action<bool> OnFinish) {
            if (_connector != null) {
                // Pending changes are cleared only on success; a failed commit leaves
                // ChangesPending true.
                _connector.Commit(delegate (bool success) {
                    if (success) {
                        ChangesPending = false;
                    }

                    if (OnFinish != null) {
                        OnFinish(success);
                    }
                });
            }
        }

        // Delete all stats and achievements
        public static void ResetStats(bool includeAchievements) {
            Log("Resetting stats...");

            // Nulling the caches makes SetStat ignore every stat until OnConnect fills them again;
            // the SCORE_PING flags keep their values.
            floatStats = null;
            intStats = null;
            boolStats = null;

            if (_connector != null) {
                _connector.Reset(includeAchievements);
            }
        }

        public static void Log(string message) {
            if (enableLog) {
                Debug.LogFormat("[STATS] {0}", message);
            }
        }
    }
}
