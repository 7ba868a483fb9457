using Galaxy.Api;
using System;

namespace Leaderboard {
    /// <summary>
    /// GOG implementation of the leaderboard connector. The board definitions are retrieved on
    /// connect; until that succeeds scores are dropped and queries fail with no entries.
    /// </summary>
    public class LeaderboardConnector_Gog : ILeaderboardConnector {
        bool connected;

        GalaxyListener_LeaderboardsRetrieve connectListener;

        /// <summary>
        /// Without sign-in OnConnect is called with false at once and no request is made. The
        /// friend list is requested too, so GetFriends can read it later.
        /// </summary>
        public void Connect(Action<bool> OnConnect) {
            if (SingletonMonoBehaviour<GOGManager>.instance.SignedIn) {
                // The listener handles exactly one retrieve result, as in StatsConnector_Gog.
                connectListener = new GalaxyListener_LeaderboardsRetrieve(delegate (bool success) {
                    connected = success;

                    if (OnConnect != null) {
                        OnConnect(success);
                    }

                    if (connectListener != null) {
                        SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Unregister(GalaxyTypeAwareListenerLeaderboardsRetrieve.GetListenerType(), connectListener);
                        connectListener.Dispose();
                        connectListener = null;
                    }
                });

                SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Register(GalaxyTypeAwareListenerLeaderboardsRetrieve.GetListenerType(), connectListener);

                GalaxyInstance.Stats().RequestLeaderboards();
                GalaxyInstance.Friends().RequestFriendList();
            } else {
                if (OnConnect != null) {
                    OnConnect(false);
                }
            }
        }

        /// <summary>
        /// The service keeps the better of the stored and the sent score.
        /// </summary>
        public void SendScore(string leaderboardName, int score) {
            LeaderboardManager.Log(string.Format("Sending score {0} to {1}", score, leaderboardName));

            if (connected) {
                GalaxyInstance.Stats().SetLeaderboardScore(leaderboardName, score);
            }
        }

        /// <summary>
        /// Ranks 0 to count - 1 of the board.
        /// </summary>
        public void GetTopPlayers(string leaderboardName, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            if (connected) {
                // The listener registers itself and delivers the result to OnResult.
                new GalaxyListener_LeaderboardEntriesRetrieve(OnResult);
                GalaxyInstance.Stats().RequestLeaderboardEntriesGlobal(leaderboardName, 0, (uint)(count - 1));
            } else {
                Fail(OnResult);
            }
        }

        /// <summary>
        /// The user's entry in the middle, e.g. count 20 asks 10 entries before it and 9 after.
        /// </summary>
        public void GetNearPlayers(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            if (connected) {
                new GalaxyListener_LeaderboardEntriesRetrieve(OnResult);
                GalaxyInstance.Stats().RequestLeaderboardEntriesAroundUser(leaderboardName, (uint)(count / 2), (uint)(count - count / 2 - 1), GetUser(userID));
            } else {
                Fail(OnResult);
            }
        }

        /// <summary>
        /// Reads the friend list the SDK holds since Connect; while it has not arrived only the
        /// user's own entry is asked for. The listener caps the answer at 20 entries, so count is
        /// not sent.
        /// </summary>
        public void GetFriends(string leaderboardName, string userID, int count, Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            if (connected) {
                uint friendCount = GalaxyInstance.Friends().GetFriendCount();
                GalaxyID[] users = new GalaxyID[friendCount + 1];

                for (uint i = 0; i < friendCount; ++i) {
                    users[i] = GalaxyInstance.Friends().GetFriendByIndex(i);
                }
                users[friendCount] = GetUser(userID);

                new GalaxyListener_LeaderboardEntriesRetrieve(OnResult);
                GalaxyInstance.Stats().RequestLeaderboardEntriesForUsers(leaderboardName, users);
            } else {
                Fail(OnResult);
            }
        }

        GalaxyID GetUser(string userID) {
            return (userID == null) ? GalaxyInstance.User().GetGalaxyID() : new GalaxyID(ulong.Parse(userID));
        }

        void Fail(Action<bool, LeaderboardManager.LeaderboardEntry[]> OnResult) {
            if (OnResult != null) {
                OnResult(false, new LeaderboardManager.LeaderboardEntry[0]);
            }
        }
    }
}
