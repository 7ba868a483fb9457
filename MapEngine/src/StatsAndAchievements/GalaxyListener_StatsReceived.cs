/*
 * Adapts the Galaxy stats-and-achievements retrieve callbacks to a single Action<bool>, passing
 * true on success and false on failure; the owner handles registration and disposal.
 */
using Galaxy.Api;
using System;

namespace StatsAndAchievements {
	class GalaxyListener_StatsReceived : IUserStatsAndAchievementsRetrieveListener {
        Action<bool> callback;

        public GalaxyListener_StatsReceived(Action<bool> callback) {
            this.callback = callback;
        }

        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason) {
            callback(false);
        }

        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID) {
            callback(true);
        }
    }
}
