using Galaxy.Api;
using System;
using UnityEngine;

/// <summary>
/// Starts the Galaxy SDK when ServicesManager enables this component and signs the local user in.
/// Stats, leaderboards and cloud saves wait for SignedIn; the SDK's listeners are called back from
/// ProcessData, once per frame.
/// </summary>
public class GOGManager : SingletonMonoBehaviour<GOGManager> {
    /// <summary>
    /// The game's client credentials on the Galaxy service, set on the scene object.
    /// </summary>
    public string clientID;
    public string clientSecret;

    /// <summary>
    /// False when the SDK could not start, e.g. with no Galaxy client running.
    /// </summary>
    public bool Inited { get; private set; }

    public bool SignedIn { get; private set; }

    public IListenerRegistrar listenerRegistrar { get; private set; }

    /// <summary>
    /// Starts the SDK once; the sign-in result is read in Update.
    /// </summary>
    private void OnEnable() {
        if (Inited) {
            return;
        }

        try {
            GalaxyInstance.Init(new InitParams(clientID, clientSecret));
            Inited = true;
            listenerRegistrar = GalaxyInstance.ListenerRegistrar();
            GalaxyInstance.User().SignInGalaxy();
        } catch (Exception e) {
            Debug.LogError(string.Format("[GOG] {0}", e.Message));
        }
    }

    private void Update() {
        if (Inited) {
            GalaxyInstance.ProcessData();

            if (!SignedIn) {
                SignedIn = GalaxyInstance.User().SignedIn();
            }
        }
    }

    /// <summary>
    /// Only the instance that started the SDK shuts it down, so destroying a duplicate leaves the
    /// services running.
    /// </summary>
    private void OnDestroy() {
        if (Inited) {
            GalaxyInstance.Shutdown();
        }
    }
}
