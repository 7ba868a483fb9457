using System;

namespace Leaderboard {
    /// <summary>
    /// A leaderboard service as LeaderboardManager hands it out. Queries answer through the
    /// callback with a success flag and the entries found, an empty array when there are none.
    /// </summary>
    public interface ILeaderboardConnector {
        /// <summary>
        /// OnConnect receives whether the boards can be read and written.
        /// </summary>
        void Connect(Action<bool> OnConnect);

        void SendScore(string leaderboardName, int score);

        /// <summary>
        /// The best count entries of the board.
        /// </summary>
        void GetTopPlayers(string leaderboardName, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult);

        /// <summary>
        /// About count entries around the user's own; userID null is the signed-in user.
        /// </summary>
        void GetNearPlayers(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult);

        /// <summary>
        /// The entries of the signed-in user's friends and of the user; userID null is the
        /// signed-in user.
        /// </summary>
        void GetFriends(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult);
    }
}
