using System;

namespace Leaderboard {
    /// <summary>
    /// Stands for "no leaderboard service": it never connects, drops scores and answers every
    /// query with a failure and no entries, so the viewer shows its error message.
    /// </summary>
    public class LeaderboardConnector_Dummy : ILeaderboardConnector {
        public void Connect(Action<bool> OnConnect) {
            if (OnConnect != null) {
                OnConnect(false);
            }
        }

        public void SendScore(string leaderboardName, int score) {
        }

        public void GetTopPlayers(string leaderboardName, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            NoService(OnResult);
        }

        public void GetNearPlayers(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            NoService(OnResult);
        }

        public void GetFriends(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            NoService(OnResult);
        }

        void NoService(Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            if (OnResult != null) {
                OnResult(false, new LeaderboardManager.LeaderboardEntry[0]);
            }
        }
    }
}
