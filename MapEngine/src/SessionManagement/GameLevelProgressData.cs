/*
 * Serializable progress record for one story level: completion, lock state and highest difficulty.
 * GenerateStoryLevelData builds the starting table of these records for a new game.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SessionManagement
{
    [System.Serializable]
    public class GameLevelProgressData
    {
        public string levelName;
        public bool completed;
        public bool locked;
        public int maxDifficultyLevel;

        /// <summary>
        /// The names follow the order of the keys 0 to 8 in GenerateStoryLevelData, so
        /// (int)LevelIndex.Jail is 3. The level at key 2 is named atmDepot.
        /// </summary>
        public enum LevelIndex
        {
            Prelude, Brothel, Depot, Jail, Darsena, Metro, Colonne, Pirellone, Duomo
        }

        public static Dictionary<int, GameLevelProgressData> GenerateStoryLevelData()
        {
            // A new dictionary is built on every call. Only key 0, prelude, starts unlocked. Every
            // entry starts not completed with maxDifficultyLevel -1.
            Dictionary<int, GameLevelProgressData> dict = new Dictionary<int, GameLevelProgressData>(){
                { 0, new GameLevelProgressData(){ levelName = "prelude", completed= false, locked= false, maxDifficultyLevel= -1 } },
                { 1, new GameLevelProgressData(){ levelName = "brothel", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 2, new GameLevelProgressData(){ levelName = "atmDepot", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 3, new GameLevelProgressData(){ levelName = "jail", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 4, new GameLevelProgressData(){ levelName = "darsena", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 5, new GameLevelProgressData(){ levelName = "metro", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 6, new GameLevelProgressData(){ levelName = "colonne", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 7, new GameLevelProgressData(){ levelName = "pirellone", completed= false, locked= true, maxDifficultyLevel= -1 } },
                { 8, new GameLevelProgressData(){ levelName = "duomo", completed= false, locked= true, maxDifficultyLevel= -1 } },
            };

            return dict;
        }
    }
}
