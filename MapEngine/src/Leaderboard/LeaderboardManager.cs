/*
 * Holds the leaderboard connector and its connection state, along with the fixed leaderboard names
 * and the entry struct that listeners fill. Initialize installs the GOG connector and asks it to
 * connect, and OnConnect stores the outcome in Connected.
 */
using Galaxy.Api;
using UnityEngine;

namespace Leaderboard {
    public static class LeaderboardManager {
        public static bool enableLog = true;

        private static ILeaderboardConnector _connector = null;

        /// <summary>
        /// Until Initialize runs, each read returns a new dummy connector rather than null.
        /// </summary>
        public static ILeaderboardConnector Connector {
            get { return _connector ?? new LeaderboardConnector_Dummy(); }
        }

        public static bool Connected { get; private set; }

        /// <summary>
        /// Ten names: arenas 0 to 4, each with a _1p board and a _2p board.
        /// </summary>
        public static readonly string[] LEADERBOARD_NAMES = new string[]{
            "arena_0_1p",
            "arena_0_2p",
            "arena_1_1p",
            "arena_1_2p",
            "arena_2_1p",
            "arena_2_2p",
            "arena_3_1p",
            "arena_3_2p",
            "arena_4_1p",
            "arena_4_2p"
        };

        public static void Initialize() {
            Log("Initializing LeaderboardManager");

            _connector = new LeaderboardConnector_Gog();
            _connector?.Connect(OnConnect);
        }

        static void OnConnect(bool success) {
            Connected = success;

            if (success) {
                
            }
        }

        public struct LeaderboardEntry {
            public int position;
            public string name;
            public long score;
        }

        public static void Log(string message) {
            if (enableLog) {
                Debug.LogFormat("[LEADERBOARD] {0}", message);
            }
        }
    }
}
