/*
 * Implements the stats connector over the GOG Galaxy SDK and translates StatsDictionary and
 * AchievementDictionary IDs into the SDK's string names. Connect registers a one-shot listener and
 * requests the user's stats. The listener's callback sets loggedIn, which gates every write and
 * commit. Reads go straight to the SDK and turn exceptions into -1, and each achievement change is
 * committed as soon as it is set. Bool stats are not supported in either direction.
 */
using Galaxy.Api;
using System;
using UnityEngine;

namespace StatsAndAchievements {
	public class StatsConnector_Gog : IStatsConnector {
        const float INIT_TIMEOUT = 10f;

        /// <summary>
        /// This is set only by the retrieve callback, and it stays false when the user is not
        /// signed in or the request fails.
        /// </summary>
        bool loggedIn;

        GalaxyListener_StatsReceived connectListener;
        
        public void Connect(Action<bool> OnConnect) {
            if (SingletonMonoBehaviour<GOGManager>.instance.SignedIn) {
                // The callback runs once per request: it records the outcome, notifies the caller,
                // then unregisters and disposes the listener and clears the field.
                connectListener = new GalaxyListener_StatsReceived(delegate (bool success) {
                    loggedIn = success;

                    if (OnConnect != null) {
                        OnConnect(success);
                    }

                    if (connectListener != null) {
                        SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Unregister(GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve.GetListenerType(), connectListener);
                        connectListener.Dispose();
                        connectListener = null;
                    }
                });

                // The listener is registered before the request is sent, so it is in place when
                // the retrieve result is dispatched.
                SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Register(GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve.GetListenerType(), connectListener);

                GalaxyInstance.Stats().RequestUserStatsAndAchievements();
            } else {
                // Without sign-in no request is made, and the caller learns of the failure at
                // once.
                if (OnConnect != null) {
                    OnConnect(false);
                }
            }
        }

        /// <summary>
        /// Each stat name is the enum member's name written out; an ID without a case maps to an
        /// empty string.
        /// </summary>
        public string GetStatName(StatsDictionary.IDs statID) {
            switch (statID) {
                case StatsDictionary.IDs.KILL_COUNT: return "KILL_COUNT";
                case StatsDictionary.IDs.KILL_COUNT_KNIFE: return "KILL_COUNT_KNIFE";
                case StatsDictionary.IDs.KILL_COUNT_STRANGLE: return "KILL_COUNT_STRANGLE";
                case StatsDictionary.IDs.RICOCHET_COUNT_SINGLE: return "RICOCHET_COUNT_SINGLE";
                case StatsDictionary.IDs.RICOCHET_COUNT_DOUBLE: return "RICOCHET_COUNT_DOUBLE";
                case StatsDictionary.IDs.RICOCHET_COUNT_CONTINUOUS: return "RICOCHET_COUNT_CONTINUOUS";
                case StatsDictionary.IDs.GLASS_BREAK_COUNT: return "GLASS_BREAK_COUNT";

                default: return string.Empty;
            }
        }

        /// <summary>
        /// Achievements follow the same scheme: each of the 34 cases maps to its own member name,
        /// and any other value gives an empty string.
        /// </summary>
        public string GetAchievementName(AchievementDictionary.IDs achievementID) {
            switch (achievementID) {
                case AchievementDictionary.IDs.COMBO_X2_GENERIC: return "COMBO_X2_GENERIC";
                case AchievementDictionary.IDs.COMBO_X3_BOMB: return "COMBO_X3_BOMB";
                case AchievementDictionary.IDs.COMBO_X4_REVOLVER: return "COMBO_X4_REVOLVER";
                case AchievementDictionary.IDs.COMBO_X9_STOP_SIGNAL: return "COMBO_X9_STOP_SIGNAL";
                case AchievementDictionary.IDs.KILLCOUNT_1000: return "KILLCOUNT_1000";
                case AchievementDictionary.IDs.RICOCHET_25: return "RICOCHET_25";
                case AchievementDictionary.IDs.RICOCHET_SPLIT_25: return "RICOCHET_SPLIT_25";
                case AchievementDictionary.IDs.RICOCHET_CONTINUOUS_25: return "RICOCHET_CONTINUOUS_25";
                case AchievementDictionary.IDs.BOSS_KILL_CIRO: return "BOSS_KILL_CIRO";
                case AchievementDictionary.IDs.BOSS_KILL_AFRICANA: return "BOSS_KILL_AFRICANA";
                case AchievementDictionary.IDs.BOSS_KILL_TORINESE: return "BOSS_KILL_TORINESE";
                case AchievementDictionary.IDs.BOSS_KILL_ARENA_JAIL: return "BOSS_KILL_ARENA_JAIL";
                case AchievementDictionary.IDs.CIRO_TEABAG: return "CIRO_TEABAG";
                case AchievementDictionary.IDs.STEALTH_KILL_25: return "STEALTH_KILL_25";
                case AchievementDictionary.IDs.ARENA_SCORE_10000: return "ARENA_SCORE_10000";
                case AchievementDictionary.IDs.ARENA_SCORE_50000: return "ARENA_SCORE_50000";
                case AchievementDictionary.IDs.ARENA_SCORE_100000: return "ARENA_SCORE_100000";
                case AchievementDictionary.IDs.NO_DEATH_1: return "NO_DEATH_1";
                case AchievementDictionary.IDs.NO_DEATH_2: return "NO_DEATH_2";
                case AchievementDictionary.IDs.NO_DEATH_4: return "NO_DEATH_4";
                case AchievementDictionary.IDs.NO_DEATH_5: return "NO_DEATH_5";
                case AchievementDictionary.IDs.NO_DEATH_6: return "NO_DEATH_6";
                case AchievementDictionary.IDs.NO_DEATH_7: return "NO_DEATH_7";
                case AchievementDictionary.IDs.NO_DEATH_8: return "NO_DEATH_8";
                case AchievementDictionary.IDs.COOP_PLAY: return "COOP_PLAY";
                case AchievementDictionary.IDs.KNIFE_KILL_100: return "KNIFE_KILL_100";
                case AchievementDictionary.IDs.DESTROY_ALL_GLASSES: return "DESTROY_ALL_GLASSES";
                case AchievementDictionary.IDs.SENTENZA: return "SENTENZA";
                case AchievementDictionary.IDs.FINALE_SHOOT_TONY: return "FINALE_SHOOT_TONY";
                case AchievementDictionary.IDs.FINALE_SHOOT_LANZETTA: return "FINALE_SHOOT_LANZETTA";
                case AchievementDictionary.IDs.COMPLETED_NORMAL: return "COMPLETED_NORMAL";
                case AchievementDictionary.IDs.COMPLETED_HARD: return "COMPLETED_HARD";
                case AchievementDictionary.IDs.COMPLETED_EXTREME: return "COMPLETED_EXTREME";
                case AchievementDictionary.IDs.PRELUDE_THREE_SHOTS: return "PRELUDE_THREE_SHOTS";

                default: return string.Empty;
            }
        }

        /// <summary>
        /// This reads straight from the SDK without checking loggedIn. An exception is logged and
        /// reported as -1, which StatsManager treats as no value.
        /// </summary>
        public void GetStat(string statName, out float result) {
            try {
                result = GalaxyInstance.Stats().GetStatFloat(statName);
            } catch (Exception e) {
                Debug.Log(e.Message);
                result = -1f;
            }

            StatsManager.Log(string.Format("Requested stat {0} from GOG, result: {1}", statName, result));
        }

        /// <summary>
        /// Same contract as the float overload: -1 marks a failed read.
        /// </summary>
        public void GetStat(string statName, out int result) {
            try {
                result = GalaxyInstance.Stats().GetStatInt(statName);
            } catch (Exception e) {
                Debug.Log(e.Message);
                result = -1;
            }

            StatsManager.Log(string.Format("Requested stat {0} from GOG, result: {1}", statName, result));
        }

        /// <summary>
        /// Bool stats throw NotSupportedException here, both on read and on write.
        /// </summary>
        public void GetStat(string statName, out bool result) {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Passes out the achievement's earned flag and discards the unlock timestamp.
        /// </summary>
        public void GetAchievementStatus(string achievementID, out bool achieved) {
            bool achievementIsEarned = false;
            uint timestamp = 0;

            GalaxyInstance.Stats().GetAchievement(achievementID, ref achievementIsEarned, ref timestamp);

            achieved = achievementIsEarned;

            StatsManager.Log(string.Format("Requesting Achievement {0} status from GOG, achieved: {1}", achievementID, achieved));
        }

        public void SetStat(string statName, bool value) {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The value is logged even when it is not sent because loggedIn is false.
        /// </summary>
        public void SetStat(string statName, int value) {
            StatsManager.Log(string.Format("Setting stat {0} to GOG with value: {1}", statName, value));


            if (loggedIn) {
                GalaxyInstance.Stats().SetStatInt(statName, value);
            }
        }

        /// <summary>
        /// Unlike the int overload, this logs nothing.
        /// </summary>
        public void SetStat(string statName, float value) {
            if (loggedIn) {
                GalaxyInstance.Stats().SetStatFloat(statName, value);
            }
        }

        /// <summary>
        /// When logged in, this sets or clears the achievement and then commits at once. The log
        /// line is written whether or not anything was sent.
        /// </summary>
        public void SetAchievementStatus(string achievementID, bool achieved, Action<bool> OnFinish) {
            if (loggedIn) {
                if (achieved) {
                    GalaxyInstance.Stats().SetAchievement(achievementID);
                } else {
                    GalaxyInstance.Stats().ClearAchievement(achievementID);
                }
            }

            Commit(OnFinish);

            StatsManager.Log(string.Format("Setting Achievement {0} status to GOG", achievementID));
        }

        /// <summary>
        /// The store runs only while loggedIn is true; otherwise neither the store nor OnFinish
        /// runs. OnFinish gets true when StoreStatsAndAchievements returns and false when it
        /// throws.
        /// </summary>
        public void Commit(Action<bool> OnFinish) {
            if (loggedIn) {
                try {
                    GalaxyInstance.Stats().StoreStatsAndAchievements();

                    if (OnFinish != null) {
                        OnFinish(true);
                    }
                } catch {
					Debug.Log ("COMMIT ERROR!!");
                    if (OnFinish != null) {
                        OnFinish(false);
                    }
                }
            }
        }

        /// <summary>
        /// The service resets stats and achievements together; without achievements each stat is
        /// set back to zero instead.
        /// </summary>
        public void Reset(bool includeAchievements) {
            if (includeAchievements) {
                GalaxyInstance.Stats().ResetStatsAndAchievements();
            } else {
                // Every StatsDictionary ID is zeroed through its name, and the changes are then
                // stored. Neither branch checks loggedIn.
                foreach (StatsDictionary.IDs stat in Enum.GetValues(typeof(StatsDictionary.IDs))) {
                    GalaxyInstance.Stats().SetStatInt(GetStatName(stat), 0);
                }

                GalaxyInstance.Stats().StoreStatsAndAchievements();
            }

            StatsManager.Log(string.Format("Resetting GOG stats (include achievements {0}).", includeAchievements));
        }

        /// <summary>
        /// Returning false makes StatsManager unlock linked achievements itself when a stat reaches
        /// its target.
        /// </summary>
        public bool SupportsDirectStatToAchievementLink() {
            return false;
        }
    }
}
