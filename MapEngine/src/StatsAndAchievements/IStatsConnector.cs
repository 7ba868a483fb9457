using System;

namespace StatsAndAchievements {
    /// <summary>
    /// A stats and achievements service as StatsManager uses it: stats and achievements are
    /// addressed by their remote names, which GetStatName and GetAchievementName give for the IDs.
    /// </summary>
    public interface IStatsConnector {
        /// <summary>
        /// OnConnect receives whether the remote stats can be read and written.
        /// </summary>
        void Connect(Action<bool> OnConnect);

        string GetStatName(StatsDictionary.IDs statID);
        string GetAchievementName(AchievementDictionary.IDs achievementID);

        void GetStat(string statName, out float result);
        void GetStat(string statName, out int result);
        void GetStat(string statName, out bool result);
        void GetAchievementStatus(string achievementID, out bool achieved);

        void SetStat(string statName, bool value);
        void SetStat(string statName, int value);
        void SetStat(string statName, float value);
        void SetAchievementStatus(string achievementID, bool achieved, Action<bool> OnFinish);

        /// <summary>
        /// Stores the pending changes on the service; OnFinish receives whether the store worked.
        /// </summary>
        void Commit(Action<bool> OnFinish);

        void Reset(bool includeAchievements);

        /// <summary>
        /// True when the service unlocks an achievement by itself once its linked stat reaches the
        /// target.
        /// </summary>
        bool SupportsDirectStatToAchievementLink();
    }
}
