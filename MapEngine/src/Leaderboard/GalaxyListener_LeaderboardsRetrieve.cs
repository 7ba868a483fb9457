using Galaxy.Api;
using System;

namespace Leaderboard {
    /// <summary>
    /// Forwards the leaderboard definitions retrieve result as a bool; registration and disposal
    /// are handled by the creator.
    /// </summary>
    class GalaxyListener_LeaderboardsRetrieve : ILeaderboardsRetrieveListener {
        Action<bool> callback;

        public GalaxyListener_LeaderboardsRetrieve(Action<bool> callback) {
            this.callback = callback;
        }

        public override void OnLeaderboardsRetrieveFailure(FailureReason failureReason) {
            callback(false);
        }

        public override void OnLeaderboardsRetrieveSuccess() {
            callback(true);
        }
    }
}
