/*
 * Starts the GOG-backed stats and leaderboard services and pushes pending stat changes when scenes
 * load. Awake keeps this object only if it carries the GOGManager singleton. Start then launches
 * two coroutines that poll until the user is signed in before they initialize StatsManager and
 * LeaderboardManager, and it subscribes to scene loads. Each scene load, or the start of a map
 * load in FootScene, commits pending stats, and the committing flag keeps at most one commit in
 * flight.
 */
using Leaderboard;
using MapEngine.Serialization;
using StatsAndAchievements;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ServicesManager : MonoBehaviour {
    #region Constants
    private const int BACKOFF_RETRY_LIMIT = 16;
    private const float BACKOFF_RETRY_T = 0.1f;
    #endregion

    #region Public fields
    [Header("Logging")]
    public bool logStats;
    #endregion

    #region Private fields
    private bool committing;
    #endregion

    private void Awake() {
        // The Steam manager component is removed first, so only the GOG path runs.
        DestroyImmediate(GetComponent<SteamManager>());

        // Only the GameObject that holds the GOGManager singleton survives, and its component is
        // switched on here.
        if (SingletonMonoBehaviour<GOGManager>.instance.gameObject == gameObject) {
            GetComponent<GOGManager>().enabled = true;
        } else {
            DestroyImmediate(gameObject); // If the GOG manger is in another gameobject, we can't init it, so destroy this one.
        }
    }

    private void Start() {
        if (!SingletonMonoBehaviour<GOGManager>.instance.Inited) { // To test remove INIT manager singleton BEFORE signin singleton.
            Debug.LogError("GOG NON INITIALIZED! Is GOG client running?");
        }

        StartCoroutine(InitStats());
        StartCoroutine(InitLeaderboards());
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    #region Stats and achievements
    IEnumerator InitStats() {
        int tryCount = 0;
        int max = 2;

        
        while (SingletonMonoBehaviour<GOGManager>.instance == null || !SingletonMonoBehaviour<GOGManager>.instance.SignedIn) {
            tryCount++;
            // Random.Range with int bounds excludes the upper bound, so the waits run 0 s, then 0
            // to 0.4 s, then 0 to 1.2 s, as the cap doubles on each pass.
            yield return new WaitForSeconds(0.2f * UnityEngine.Random.Range(0, max - 1));
            max *= 2;
        }
        
        StatsManager.Initialize();
        // Initialize logs before enableLog is turned off, so its first message is still printed.
        StatsManager.enableLog = false;
    }
    #endregion

    #region Leaderboards
    IEnumerator InitLeaderboards() {
        int tryCount = 0;
        int max = 2;

        while (SingletonMonoBehaviour<GOGManager>.instance == null || !SingletonMonoBehaviour<GOGManager>.instance.SignedIn) {
            tryCount++;
            yield return new WaitForSeconds(0.2f * UnityEngine.Random.Range(0, max - 1));
            max *= 2;
        }

        LeaderboardManager.Initialize();
        LeaderboardManager.enableLog = false;
    }
    #endregion

    #region Events
    void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        if (scene.name == "FootScene") {
            MapRenderer mapRenderer = FindObjectOfType<MapRenderer>();

            if (mapRenderer != null) {
                // With FootScene, stats are pushed when the map starts loading rather than when
                // the scene loads.
                mapRenderer.OnMapLoadBegin += delegate (LevelDataClass d) {
                    // Push stats right at the beginning of the map
                    PushChanges();
                };
            }
        } else {
            PushChanges();
        }
    }

    #region Helpers
    private void PushChanges() {
        // This does nothing if a commit is already in flight or no changes are pending. The flag
        // clears in the callback whether or not the commit succeeded.
        if (!committing) {
            if (StatsManager.ChangesPending) {
                committing = true;
                StatsManager.Commit(delegate (bool success) {
                    committing = false;
                });
            }
        }
    }
    #endregion
    #endregion
}
