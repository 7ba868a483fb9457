/*
 * Turns one leaderboard-entries request from the Galaxy SDK into an array of
 * LeaderboardManager.LeaderboardEntry values for a caller's callback. The constructor registers
 * the instance with GOGManager's listener registrar. Whichever of the success or failure handlers
 * runs then calls the callback, unregisters the instance and disposes it, so each object serves a
 * single request.
 */
using Galaxy.Api;
using System;
using UnityEngine;

namespace Leaderboard {
    class GalaxyListener_LeaderboardEntriesRetrieve : ILeaderboardEntriesRetrieveListener {
        LeaderboardManager.LeaderboardEntry[] results;
        Action<bool, LeaderboardManager.LeaderboardEntry[]> callback;

        public GalaxyListener_LeaderboardEntriesRetrieve(Action<bool, LeaderboardManager.LeaderboardEntry[]> callback) {
            this.callback = callback;
            SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Register(GalaxyTypeAwareListenerLeaderboardEntriesRetrieve.GetListenerType(), this);
        }

        public override void OnLeaderboardEntriesRetrieveFailure(string name, FailureReason failureReason) {
            // On failure the callback still receives a non-null, empty array along with false.
            results = new LeaderboardManager.LeaderboardEntry[0];
            
            if (callback != null) {
                callback(false, results);
            }

            SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Unregister(GalaxyTypeAwareListenerLeaderboardEntriesRetrieve.GetListenerType(), this);

            this.Dispose();
        }

        public override void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount) {
            // At most 20 entries are read: 35 available entries give an array of 20, 7 give 7, and
            // 0 gives an empty array passed with true.
            results = new LeaderboardManager.LeaderboardEntry[(int)Mathf.Min(entryCount, 20f)];

            GalaxyID galaxyID = new GalaxyID();
            uint rank = 0;
            int score = 0;

            for (uint i = 0; i < results.Length; ++i) {
                // Index i reads the i-th entry of the most recently requested leaderboard into the
                // rank, score and galaxyID variables, which every pass reuses.
                GalaxyInstance.Stats().GetRequestedLeaderboardEntry(i, ref rank, ref score, ref galaxyID);

                try {
                    results[i].name = GalaxyInstance.Friends().GetFriendPersonaName(galaxyID);
                } catch {
                    System.Random rnd = new System.Random();

                    results[i].name = "Player_" + rnd.Next(1111111,9999999);
                }

                results[i].position = Convert.ToInt32(rank);
                results[i].score = score;
            }

            if (callback != null) {
                callback(true, results);
            }

            SingletonMonoBehaviour<GOGManager>.instance.listenerRegistrar.Unregister(GalaxyTypeAwareListenerLeaderboardEntriesRetrieve.GetListenerType(), this);

            this.Dispose();
        }
    }
}
