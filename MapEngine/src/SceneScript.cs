/*
 * Base behaviour for per-level scripts that drive either a foot map or a car chase scene.
 * Initialize waits frame by frame until the scene renderer and the player-tagged object exist. It
 * registers the player under the key "player", subscribes to warp and return-to-menu events, and
 * then runs the subclass's InitialSetup. The lookup helpers record what they find in three
 * string-keyed registries (objects, characters and vehicles), and the spawning, conversation and
 * motion-comic helpers read those registries back. Timed actions run as coroutines on this
 * component, and OnMapLeave and OnDestroy undo the camera, player and event state that the scripts
 * change.
 */
using I2.Loc;
using MotionComic;
using System.Collections;
using System.Collections.Generic;
using static UI_LevelSelector;
using UnityEngine;
using UnityEngine.UI;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Core;
using Rewired;
using SessionManagement;

public abstract class SceneScript : MonoBehaviour
{
    /// <summary>
    /// Selects which renderer the lookup, warp-zone and instantiate helpers search; assigned in
    /// Initialize.
    /// </summary>
    protected Globals.SceneType sceneType;
    protected GameObject playerObject;
    /// <summary>
    /// Assigned only in the foot-scene branch of Initialize, so the helpers that read it
    /// (OnMapLeave, FreezePlayerMovement, ForcePlayerGunLock, ConversationQueue) depend on a foot
    /// scene.
    /// </summary>
    protected GameCharacter playerCharacter;
    protected PlayerSidekickSpawner sidekickSpawner;
    /// <summary>
    /// Instance ID of the player's GameCharacter, used as the key into AI awareness maps by
    /// CanSayConversationQuote.
    /// </summary>
    protected int playerInstanceID;
    protected MapRenderer mapEngine;
    protected CarSceneRenderer carEngine;
    protected MotionComic.MotionComicController motionComic;
    /// <summary>
    /// When set, OnDrawGizmos outlines this rectangle in the editor.
    /// </summary>
    protected Rect? debugArea;
    /// <summary>
    /// Both flags record which handlers Initialize actually subscribed, so OnDestroy removes only
    /// those.
    /// </summary>
    private bool eventRegistered_OnWarp;
    private bool eventRegistered_OnBackToMenu;
    /// <summary>
    /// Set by AbortPlayerGunLock and polled each frame by ForcePlayerGunLock_; reset at the start
    /// of each lock.
    /// </summary>
    private bool abortGunLock;
    private ImagePostProcess rainFilter;

    /// <summary>
    /// Registry of scene objects keyed by script IDs; lookup helpers fill it and most keep the
    /// first object registered under an ID.
    /// </summary>
    protected Dictionary<string, GameObject> scriptedObjects = new Dictionary<string, GameObject>();
    /// <summary>
    /// Same IDs as scriptedObjects, holding only the entries that carry a GameCharacter.
    /// </summary>
    protected Dictionary<string, GameCharacter> scriptedCharacters = new Dictionary<string, GameCharacter>();
    /// <summary>
    /// Same IDs as scriptedObjects, holding only the entries that carry a CarInput.
    /// </summary>
    protected Dictionary<string, CarInput> scriptedVehicles = new Dictionary<string, CarInput>();

    /// <summary>
    /// Subclass level logic; Initialize runs it only after the renderer and player have been found
    /// and registered.
    /// </summary>
    protected abstract IEnumerator InitialSetup();

    /// <summary>
    /// Subclasses start this as a coroutine. The scene type passed in decides which renderer and
    /// player components are awaited and registered.
    /// </summary>
    protected virtual IEnumerator Initialize(Globals.SceneType sceneType)
    {
        // Find scene engines
        carEngine = FindObjectOfType<CarSceneRenderer>();
        mapEngine = FindObjectOfType<MapRenderer>();

        // Foot scenes take the comic engine from the FootSceneInitializer singleton; any other
        // scene type searches the scene for a controller.
        if (sceneType == Globals.SceneType.FootScene)
            motionComic = SingletonMonoBehaviour<FootSceneInitializer>.instance.comicEngine;
        else motionComic = FindObjectOfType<MotionComic.MotionComicController>();


        // Find scene type and wait
        this.sceneType = sceneType;

        if (this.sceneType == Globals.SceneType.FootScene)
        {
            // The renderer and the player may appear after this script starts, so each is polled
            // once per frame until found.
            while (mapEngine == null)
            {
                mapEngine = FindObjectOfType<MapRenderer>();
                yield return null;
            }

            while (playerObject == null)
            {
                playerObject = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) as GameObject;
                yield return null;
            }

            this.playerCharacter = playerObject.GetComponent<GameCharacter>();

            // Later helpers such as ShowMotionComic_InGame_ read scriptedCharacters["player"], and
            // this is the only place that key is added.
            scriptedCharacters.Add("player", playerObject.GetComponent<GameCharacter>());
            this.playerInstanceID = playerObject.GetComponent<GameCharacter>().GetInstanceID();

            // Subscribes only when the singleton exists, and records this so OnDestroy
            // unsubscribes symmetrically.
            if (SingletonMonoBehaviour<FootSceneInitializer>.instance != null)
            {
                SingletonMonoBehaviour<FootSceneInitializer>.instance.OnReturnToMenu += OnMapLeave;
                this.eventRegistered_OnBackToMenu = true;
            }

            sidekickSpawner = FindObjectOfType<PlayerSidekickSpawner>();
        }
        else if (sceneType == Globals.SceneType.CarScene)
        {
            while (carEngine == null)
            {
                carEngine = FindObjectOfType<CarSceneRenderer>();
                yield return null;
            }

            while (playerObject == null)
            {
                playerObject = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) as GameObject;
                yield return null;
            }

            // In car scenes the player is registered as a vehicle, and playerCharacter and
            // playerInstanceID stay unset.
            this.scriptedVehicles.Add("player", playerObject.GetComponent<CarInput>());
        }

        // Runs for both scene types. Dictionary.Add throws if "player" is already present, so
        // Initialize must run once per instance.
        scriptedObjects.Add("player", playerObject);
        // Static event; OnDestroy removes this handler so a destroyed script is not called on
        // later warps.
        WarpZone.OnPlayerWarpBegin += OnWarp;
        this.eventRegistered_OnWarp = true;

        // Yielding an IEnumerator makes Unity run InitialSetup as a nested coroutine and finish it
        // before Initialize completes.
        yield return InitialSetup();
    }

    /// <summary>
    /// Uses each name as its own registry ID. A call with exactly two strings binds to the (name,
    /// prefix) overload, because C# prefers a normal-form match over a params expansion.
    /// </summary>
    protected GameObject[] FindObjectsByName(params string[] names)
    {
        return FindObjectsByName(names, names);
    }

    /// <summary>
    /// objectIDs and names are paired by index, and objectIDs needs at least names.Length entries.
    /// Objects that are not found are dropped, so indexes in the result can shift: for names
    /// {"A","B","C"} with "B" missing, the result holds A and C at indexes 0 and 1.
    /// </summary>
    protected GameObject[] FindObjectsByName(string[] objectIDs, string[] names)
    {
        List<GameObject> result = new List<GameObject>();

        for (int i = 0; i < names.Length; ++i)
        {
            var found = FindObjectByName(objectIDs[i], names[i]);

            if (found != null)
                result.Add(found);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Looks for a direct child of the scene's object root (Transform.Find without a slash searches
    /// only direct children, including inactive ones). It registers the match under objectID in
    /// each registry whose component it carries. If an ID already exists, the earlier object keeps
    /// it. A missing object, or any scene type other than foot or car, logs an error and returns
    /// null.
    /// </summary>
    protected GameObject FindObjectByName(string objectID, string name)
    {
        GameObject result = null;

        switch (sceneType)
        {
            case Globals.SceneType.FootScene:
                // Foot scenes search the map's objects root.
                result = mapEngine.objectsRoot.transform.Find(name) != null ? mapEngine.objectsRoot.transform.Find(name).gameObject : null;
                break;

            case Globals.SceneType.CarScene:
                // Car scenes search the cars layer.
                result = carEngine.carsLayer.transform.Find(name) != null ? carEngine.carsLayer.transform.Find(name).gameObject : null;
                break;

            default:
                break;
        }

        if (result != null)
        {
            if (!scriptedObjects.ContainsKey(objectID))
                scriptedObjects.Add(objectID, result);

            if (result.GetComponent<GameCharacter>() != null)
            {
                if (!scriptedCharacters.ContainsKey(objectID))
                    scriptedCharacters.Add(objectID, result.GetComponent<GameCharacter>());
            }

            if (result.GetComponent<CarInput>() != null)
            {
                if (!scriptedVehicles.ContainsKey(objectID))
                    scriptedVehicles.Add(objectID, result.GetComponent<CarInput>());
            }
        }
        else
        {
            Debug.LogError(string.Format("Scene script: object {0} not found!", name));
        }

        return result;
    }

    /// <summary>
    /// Registers every direct child whose name equals name exactly, numbering matches in child
    /// order. For example, three "Guard" children with prefix "guard" become guard_0, guard_1 and
    /// guard_2. Apart from the foot-scene object entry, these entries use Dictionary.Add, which
    /// throws ArgumentException when a generated key already exists.
    /// </summary>
    protected GameObject[] FindObjectsByName(string name, string objectsIDPrefix)
    {
        var list = new List<GameObject>();
        // Counts only matches, so the generated IDs have no gaps.
        int count = 0;

        switch (sceneType)
        {
            case Globals.SceneType.FootScene:

                foreach (Transform t in mapEngine.objectsRoot.transform)
                {
                    if (t.name.Equals(name))
                    {
                        list.Add(t.gameObject);

                        // An existing object entry is left as it is, but the character entry below
                        // is still added with Add.
                        if (!scriptedObjects.ContainsKey(objectsIDPrefix + "_" + count.ToString()))
                            scriptedObjects.Add(objectsIDPrefix + "_" + count.ToString(), t.gameObject);

                        if (t.gameObject.GetComponent<GameCharacter>() != null)
                            scriptedCharacters.Add(objectsIDPrefix + "_" + count.ToString(), t.gameObject.GetComponent<GameCharacter>());

                        count++;
                    }
                }

                break;
            case Globals.SceneType.CarScene:

                foreach (Transform t in carEngine.carsLayer.transform)
                {
                    if (t.name.Equals(name))
                    {
                        list.Add(t.gameObject);

                        // In car scenes both entries use Add, so a repeated prefix throws here.
                        scriptedObjects.Add(objectsIDPrefix + "_" + count.ToString(), t.gameObject);

                        if (t.gameObject.GetComponent<CarInput>() != null)
                            scriptedVehicles.Add(objectsIDPrefix + "_" + count.ToString(), t.gameObject.GetComponent<CarInput>());

                        count++;
                    }
                }

                break;

        }

        return list.ToArray();
    }

    /// <summary>
    /// GetComponentsInChildren searches recursively, includes parent itself, and by default skips
    /// inactive objects. Each result is registered as prefix_n in hierarchy order. Add throws if a
    /// generated ID already exists. The full component array is returned.
    /// </summary>
    protected T[] FindChildObjectsByType<T>(Transform parent, string objectsIDPrefix) where T : MonoBehaviour
    {
        var ar = parent.GetComponentsInChildren<T>();

        int count = 0;

        for (int i = 0; i < ar.Length; ++i)
        {
            // count advances only for non-null entries, which keeps the generated IDs contiguous.
            if (ar[i] != null)
            {
                scriptedObjects.Add(objectsIDPrefix + "_" + count.ToString(), ar[i].gameObject);

                if (ar[i].gameObject.GetComponent<GameCharacter>() != null)
                    scriptedCharacters.Add(objectsIDPrefix + "_" + count.ToString(), ar[i].gameObject.GetComponent<GameCharacter>());

                if (ar[i].gameObject.GetComponent<CarInput>() != null)
                    scriptedVehicles.Add(objectsIDPrefix + "_" + count.ToString(), ar[i].gameObject.GetComponent<CarInput>());

                count++;
            }
        }

        return ar;
    }

    /// <summary>
    /// objectID is indexed in parallel with the components found in hierarchy order. It must have
    /// at least as many entries as components, and the order of the IDs must match that traversal.
    /// </summary>
    protected T[] FindChildObjectsByType<T>(Transform parent, string[] objectID) where T : MonoBehaviour
    {
        var ar = parent.GetComponentsInChildren<T>();

        for (int i = 0; i < ar.Length; ++i)
        {
            if (ar[i] != null)
            {
                scriptedObjects.Add(objectID[i], ar[i].gameObject);

                if (ar[i].gameObject.GetComponent<GameCharacter>() != null)
                    scriptedCharacters.Add(objectID[i], ar[i].gameObject.GetComponent<GameCharacter>());

                if (ar[i].gameObject.GetComponent<CarInput>() != null)
                    scriptedVehicles.Add(objectID[i], ar[i].gameObject.GetComponent<CarInput>());
            }
        }

        return ar;
    }

    /// <summary>
    /// Searches direct children of the map's areas root, inactive ones included, so a disabled zone
    /// can still be found. Car scenes always return null. An object that exists but has no WarpZone
    /// logs the same error and returns null.
    /// </summary>
    protected WarpZone FindWarpZone(string name)
    {
        GameObject result = null;

        switch (sceneType)
        {
            case Globals.SceneType.FootScene:
                result = mapEngine.areasRoot.transform.Find(name) != null ? mapEngine.areasRoot.transform.Find(name).gameObject : null;
                break;
            case Globals.SceneType.CarScene:
                Debug.LogError("Warp zone search not supported in chase scenes");
                break;
            default:
                break;
        }

        if (result == null || result.GetComponent<WarpZone>() == null)
            Debug.LogError(string.Format("Scene script: warpzone {0} not found!", name));

        return result != null ? result.GetComponent<WarpZone>() : null;
    }

    /// <summary>
    /// Returns the live registry itself, so callers see later registrations and their edits change
    /// it.
    /// </summary>
    public Dictionary<string, GameObject> GetScriptedObjects()
    {
        return scriptedObjects;
    }

    /// <summary>
    /// In foot scenes the copy is parented under the objects root, where FindObjectByName can later
    /// find it. Car-scene copies stay at the hierarchy root. The world position is set after
    /// parenting.
    /// </summary>
    protected GameObject InstantiateObject(GameObject original, Vector3 position)
    {
        var result = Instantiate(original) as GameObject;

        if (result != null)
        {
            switch (sceneType)
            {
                case Globals.SceneType.CarScene:
                    break;
                case Globals.SceneType.FootScene:
                    result.transform.SetParent(mapEngine.objectsRoot.transform);
                    break;
                default:
                    break;
            }

            result.transform.position = position;
        }

        return result;
    }

    /// <summary>
    /// Returns null when instantiation fails or the copy has no component of type T.
    /// </summary>
    protected T InstantiateComponent<T>(GameObject original, Vector3 position = default(Vector3)) where T : Component
    {
        var res = InstantiateObject(original, position);

        if (res != null)
            return res.GetComponent<T>();

        return null;
    }

    /// <summary>
    /// Moves t every frame until it is translationAmount away from where it started.
    /// </summary>
    protected void TranslateObject(Transform t, Vector2 direction, float speed, float translationAmount)
    {
        StartCoroutine(TranslateObject_(t, direction, speed, translationAmount));
    }

    /// <summary>
    /// Transform.Translate defaults to local space, and direction is not normalized, so the speed
    /// per second is direction's length times speed. With a zero speed or direction the coroutine
    /// never ends.
    /// </summary>
    IEnumerator TranslateObject_(Transform t, Vector2 direction, float speed, float translationAmount)
    {
        // Comparing squared distances avoids a square root; an amount of 2 stops once the squared
        // offset reaches 4.
        float sqrAmount = translationAmount * translationAmount;
        Vector3 startingPos = t.position;

        while ((t.position - startingPos).sqrMagnitude < sqrAmount)
        {
            t.Translate(direction * Time.deltaTime * speed);
            yield return null;
        }
    }

    /// <summary>
    /// Decides which map edge the spawner lies beyond, testing bottom, top, left and right in that
    /// order (first match wins). Each character it spawns then ignores that edge's collider and
    /// walks inward under script control. A spawner inside the bounds matches no branch, so the
    /// direction stays zero and no collider is chosen.
    /// </summary>
    protected void HandleOutOfBoundsCharacterSpawner(CharacterSpawner spawner, float borderOffset = 1f)
    {
        Vector2 inboundDirection = Vector2.zero;
        Collider2D ignoredCollider = null;
        float offset_top = 0f, offset_bottom = 0f, offset_left = 0f, offset_right = 0f;

        // The 0.4 margin also counts spawners slightly above the bottom edge as outside it.
        if (spawner.transform.position.y - 0.4f < mapEngine.backgroundBounds.bounds.min.y)
        {
            inboundDirection = Vector2.up;
            // backgroundBounds must have children named Bound_B, Bound_T, Bound_L and Bound_R for
            // these lookups to succeed.
            ignoredCollider = mapEngine.backgroundBounds.transform.Find("Bound_B").GetComponent<Collider2D>();
            offset_bottom = borderOffset;
        }
        else if (spawner.transform.position.y > mapEngine.backgroundBounds.bounds.max.y)
        {
            inboundDirection = Vector2.down;
            ignoredCollider = mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>();
            offset_top = borderOffset;
        }
        else if (spawner.transform.position.x < mapEngine.backgroundBounds.bounds.min.x)
        {
            inboundDirection = Vector2.right;
            ignoredCollider = mapEngine.backgroundBounds.transform.Find("Bound_L").GetComponent<Collider2D>();
            offset_left = borderOffset;
        }
        else if (spawner.transform.position.x > mapEngine.backgroundBounds.bounds.max.x)
        {
            inboundDirection = Vector2.left;
            ignoredCollider = mapEngine.backgroundBounds.transform.Find("Bound_R").GetComponent<Collider2D>();
            offset_right = borderOffset;
        }

        // Each call adds another handler, so calling this twice for one spawner runs the setup
        // twice per spawn.
        spawner.OnSpawn += (spawnedChar) =>
        {
            Physics2D.IgnoreCollision(ignoredCollider, spawnedChar.CharacterInput.GetComponent<Collider2D>());
            Physics2D.IgnoreCollision(ignoredCollider, spawnedChar.CharacterInput.movementBumper);

            spawnedChar.CharacterInput.SwitchToScriptedMode();
            // Atan2 turns the inbound direction into an angle: up gives π/2 and left gives π.
            spawnedChar.CharacterInput.SetLookingDirection(Mathf.Atan2(inboundDirection.y, inboundDirection.x), false);
            spawnedChar.CharacterInput.currentAxis = inboundDirection;

            // The spawner can fire after this script is destroyed or its object deactivated;
            // Unity's overloaded == makes a destroyed script compare equal to null.
            if (this != null && gameObject.activeSelf)
                StartCoroutine(HandleOutOfBoundsCharacterSpawner_(spawnedChar, offset_bottom, offset_top, offset_left, offset_right));
        };
    }

    /// <summary>
    /// Builds the playable rectangle shrunk by the offset on the side of entry. The height is also
    /// reduced by FootRadius. Example: bounds min (0,0) and size (20,10), entry from the bottom
    /// with offset 1 and FootRadius 0.25 gives x 0, y 1, width 20, height 8.75. Control returns
    /// once the foot is inside, or after 0.5 s without movement.
    /// </summary>
    IEnumerator HandleOutOfBoundsCharacterSpawner_(GameCharacter spawnedCharacter, float borderOffset_Bottom,
        float borderOffset_Top, float borderOffset_Left, float borderOffset_Right)
    {
        Rect mapBounds = new Rect(mapEngine.backgroundBounds.bounds.min.x + borderOffset_Left, mapEngine.backgroundBounds.bounds.min.y + borderOffset_Bottom,
            mapEngine.backgroundBounds.bounds.size.x - (borderOffset_Left + borderOffset_Right),
            mapEngine.backgroundBounds.bounds.size.y - (borderOffset_Top + borderOffset_Bottom + spawnedCharacter.CharacterInput.FootRadius));

        float stuckTime = 0f;
        Vector3 lastPos = spawnedCharacter.CharacterInput.FootPosition;

        while (mapBounds.Contains(spawnedCharacter.CharacterInput.FootPosition) == false && stuckTime < 0.5f)
        {
            yield return null;

            // Unity's Vector3 equality tolerates tiny differences. Any movement resets the stuck
            // timer, so only 0.5 s of continuous standing still ends the wait.
            if (spawnedCharacter.CharacterInput.FootPosition == lastPos)
            {
                stuckTime += Time.deltaTime;
            }
            else
            {
                stuckTime = 0f;
            }

            lastPos = spawnedCharacter.CharacterInput.FootPosition;
        }

        // Hands the character back and clears the scripted axis so it stops walking inward.
        spawnedCharacter.CharacterInput.RestoreFromScriptedMode();
        spawnedCharacter.CharacterInput.currentAxis = Vector2.zero;
    }

    /// <summary>
    /// Because FindWarpZone also finds inactive children, a zone disabled here can be enabled again
    /// by name.
    /// </summary>
    protected void EnableWarpZone(string warpZoneName, bool enabled)
    {
        WarpZone warpZone = FindWarpZone(warpZoneName);

        if (warpZone != null)
        {
            warpZone.gameObject.SetActive(enabled);
        }
    }

    /// <summary>
    /// Takes the spawner from the registry or looks it up by name. It then sets the character name
    /// and tag override, spawns one character, and registers the spawned character under
    /// spawnedCharacterName. Returns null when no CharacterSpawner is found.
    /// </summary>
    public GameCharacter SpawnSingleCharacter(string spawnerName, string spawnedCharacterName, string tagOverride = null)
    {
        CharacterSpawner spawner = null;

        if (scriptedObjects.ContainsKey(spawnerName))
            spawner = scriptedObjects[spawnerName].GetComponent<CharacterSpawner>();
        else
        {
            var t = FindObjectByName(spawnerName, spawnerName);

            if (t != null)
                spawner = t.GetComponent<CharacterSpawner>();
        }

        if (spawner != null)
        {
            spawner.characterName = spawnedCharacterName;
            spawner.tagOverride = tagOverride;
            var spawned = spawner.SpawnSingle();
            // Registration succeeds only if a direct child of the search root carries that name.
            // An ID that is already registered keeps its earlier object.
            FindObjectByName(spawnedCharacterName, spawnedCharacterName);
            return spawned;
        }

        return null;
    }

    /// <summary>
    /// Does nothing when an object is already registered under spawnedVehicleName. Otherwise it
    /// hooks the spawner's OnSpawn event and clears its triggered flag. The handler stays
    /// subscribed, so every later vehicle from this spawner is renamed and passed to OnSpawned as
    /// well.
    /// </summary>
    protected void SpawnVehicle(string spawnerName, string spawnedVehicleName, System.Action<VehicleInput> OnSpawned, bool turnOffTriggered = true)
    {
        if (!scriptedObjects.ContainsKey(spawnedVehicleName))
        {
            VehicleSpawner spawner = null;

            if (scriptedObjects.ContainsKey(spawnerName) == false)
            {
                var t = FindObjectByName(spawnerName, spawnerName);

                if (t != null)
                    spawner = t.GetComponent<VehicleSpawner>();
            }

            else
                spawner = scriptedObjects[spawnerName].GetComponent<VehicleSpawner>();

            if (spawner != null)
            {
                spawner.OnSpawn += (v) =>
                {
                    // Renaming first lets the lookup below find the vehicle under the requested
                    // name.
                    v.name = spawnedVehicleName;

                    FindObjectByName(spawnedVehicleName, spawnedVehicleName);

                    // With turnOffTriggered false, the flag is set back to true once a vehicle has
                    // spawned.
                    if (!turnOffTriggered) { spawner.triggered = true; }

                    if (OnSpawned != null) { OnSpawned(v); }
                };

                spawner.triggered = false;
            }
        }
    }

    /// <summary>
    /// Only LoadMap warps count as leaving the map; every other mode is ignored.
    /// </summary>
    private void OnWarp(string fromID, string toID, WarpZone.WarpMode mode, Vector3 target)
    {
        if (mode == WarpZone.WarpMode.LoadMap)
        {
            OnMapLeave();
        }
    }

    /// <summary>
    /// Undoes camera locks, forced walking, the disabled cursor target and player invulnerability
    /// that level scripts may have set. Called on LoadMap warps and on return to menu. Subclasses
    /// that override it should call the base version to keep these resets.
    /// </summary>
    protected virtual void OnMapLeave()
    {
        mapEngine.DisableCameraBoundCheck = false;

        mapEngine.lockX = false;
        mapEngine.lockY = false;

        playerCharacter.CharacterInput.ForceWalk = false;

        EnableCameraCursorTarget(true);

        playerCharacter.Health.Invulnerable = false;
    }

    /// <summary>
    /// With disableCollisionCompletely false, the character ignores only the map-bounds collider
    /// and every edge collider under it (GetComponentsInChildren includes the root), so other
    /// collisions still apply. With true, its own colliders are switched off. Run speed is axis
    /// length 1 and walking is 0.5.
    /// </summary>
    protected void GoOutOfScreen(CharacterInput character, Vector2 direction, bool run, bool disableCollisionCompletely)
    {
        if (disableCollisionCompletely == false)
        {
            Physics2D.IgnoreCollision(character.GetComponent<CircleCollider2D>(), mapEngine.backgroundBounds);
            Physics2D.IgnoreCollision(character.movementBumper, mapEngine.backgroundBounds);

            var allColliders = mapEngine.backgroundBounds.GetComponentsInChildren<EdgeCollider2D>();

            foreach (var col in allColliders)
            {
                Physics2D.IgnoreCollision(character.GetComponent<CircleCollider2D>(), col);
                Physics2D.IgnoreCollision(character.movementBumper, col);
            }
        }
        else
        {
            character.GetComponent<CircleCollider2D>().enabled = false;
            character.movementBumper.enabled = false;
        }

        character.SwitchToScriptedMode();
        character.currentAxis = direction.normalized * (run ? 1f : 0.5f);

        StartCoroutine(GoOutOFScreen_(character, character.currentAxis));
    }

    IEnumerator GoOutOFScreen_(CharacterInput character, Vector2 direction)
    {
        // Grows the bounds by 1.5 times the legs' width in total on each axis, then re-centres so
        // the margin is split evenly. Example: bounds size (20,10) and legs width 0.5 give
        // (20.75,10.75), a 0.375 margin on each side.
        Rect inflatedMapBounds = new Rect(mapEngine.backgroundBounds.bounds.min, (Vector2)mapEngine.backgroundBounds.bounds.size + Vector2.one * character.renderer_Legs.bounds.size.x * 1.5f);
        inflatedMapBounds.center = mapEngine.backgroundBounds.bounds.center;

        while (inflatedMapBounds.Contains(character.FootPosition))
        {
            // The axis is written again every frame so the character keeps heading out even if
            // other code changes it.
            character.currentAxis = direction;
            yield return null;
        }

        // The character is killed only after its foot leaves the inflated rectangle; until then
        // the coroutine keeps running.
        character.KillCharacter();
    }

    protected void FreezePlayerMovement(float time)
    {
        StartCoroutine(FreezePlayerMovement_(time));
    }

    /// <summary>
    /// When movement is already locked this does nothing, so it never releases a lock it did not
    /// set. Otherwise it unlocks after the given scaled time.
    /// </summary>
    IEnumerator FreezePlayerMovement_(float time)
    {
        if (!playerCharacter.CharacterInput.LockMovement)
        {
            playerCharacter.CharacterInput.LockMovement = true;

            yield return new WaitForSeconds(time);

            playerCharacter.CharacterInput.LockMovement = false;
        }
    }

    protected void GoTo(GameCharacter character, Vector2 position, bool walk = true, float timeout = 5f, System.Action OnFinish = null)
    {
        StartCoroutine(GoTo_(character, position, walk, timeout, OnFinish));
    }

    /// <summary>
    /// Sets a fixed heading toward position once and stops each axis when the foot passes the
    /// target on that axis. It ends when both axes are zero, the timeout passes, or the character
    /// dies. OnFinish runs in every one of these cases.
    /// </summary>
    IEnumerator GoTo_(GameCharacter character, Vector2 position, bool walk, float timeout, System.Action OnFinish)
    {
        float elapsed = 0f;
        // Remembers whether the caller already had the character under script control, so control
        // is handed back only if this coroutine took it.
        bool scripted = character.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled;

        if (!scripted)
        {
            character.CharacterInput.SwitchToScriptedMode();
        }

        // The heading is not re-aimed later. Example: from (0,0) to (3,4) walking gives
        // (0.6,0.8)·0.5 = (0.3,0.4).
        character.CharacterInput.currentAxis = (position - (Vector2)character.CharacterInput.FootPosition).normalized * (walk ? 0.5f : 1f);

        while (character != null && character.Health.HitPoints > 0 && elapsed < timeout && character.CharacterInput.currentAxis != Vector2.zero)
        {
            elapsed += Time.deltaTime;

            // Overshoot on x means moving left and now left of the target, or moving right and now
            // right of it. If y is already within two foot radii of the target, y stops as well,
            // so near-aligned moves end together.
            if ((character.CharacterInput.currentAxis.x < 0f && character.CharacterInput.FootPosition.x < position.x) ||
                (character.CharacterInput.currentAxis.x > 0f && character.CharacterInput.FootPosition.x > position.x))
            {
                character.CharacterInput.currentAxis.x = 0f;

                if (Mathf.Abs(character.CharacterInput.FootPosition.y - position.y) < character.CharacterInput.FootRadius * 2)
                    character.CharacterInput.currentAxis.y = 0f;
            }

            // Same rule for y, which may also stop x once x is within two foot radii.
            if ((character.CharacterInput.currentAxis.y < 0f && character.CharacterInput.FootPosition.y < position.y) ||
                (character.CharacterInput.currentAxis.y > 0f && character.CharacterInput.FootPosition.y > position.y))
            {
                character.CharacterInput.currentAxis.y = 0f;

                if (Mathf.Abs(character.CharacterInput.FootPosition.x - position.x) < character.CharacterInput.FootRadius * 2)
                    character.CharacterInput.currentAxis.x = 0f;
            }

            yield return null;
        }

        character.CharacterInput.currentAxis = Vector2.zero;

        if (!scripted)
        {
            character.CharacterInput.RestoreFromScriptedMode();
        }

        if (OnFinish != null)
            OnFinish();
    }

    protected void ForcePlayerGunLock()
    {
        StartCoroutine(ForcePlayerGunLock_());
    }

    protected void AbortPlayerGunLock()
    {
        abortGunLock = true;
    }

    /// <summary>
    /// Blocks gun drawing and holsters a drawn gun. It stops once the lock is cleared elsewhere,
    /// the holster callback fires, 100 frames without a drawn gun have been counted (not
    /// necessarily consecutive), or AbortPlayerGunLock is called. LockGunDraw stays set after the
    /// loop ends.
    /// </summary>
    IEnumerator ForcePlayerGunLock_()
    {
        playerCharacter.CharacterInput.LockGunDraw = true;

        bool forced = false;
        int holsteredFrames = 0;
        // Clearing the flag here means an abort requested before the lock starts has no effect.
        abortGunLock = false;

        while (playerCharacter.CharacterInput.LockGunDraw && !forced && holsteredFrames < 100 && !abortGunLock)
        {
            if (playerCharacter.CharacterInput.GunDrawn)
                playerCharacter.CharacterInput.HolsterGun(() => { forced = true; }, true);
            else holsteredFrames++;

            yield return null;
        }
    }

    /// <summary>
    /// Prefers the spawner's static current sidekick, then the first object with the sidekick tag.
    /// Returns null if neither exists or the tagged object has no GameCharacter.
    /// </summary>
    protected GameCharacter FindSidekick()
    {
        if (PlayerSidekickSpawner.CurrentSidekick != null)
            return PlayerSidekickSpawner.CurrentSidekick;

        var obj = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK);

        if (obj != null)
        {
            return obj.GetComponent<GameCharacter>();
        }

        return null;
    }

    /// <summary>
    /// Has no effect in scenes where Initialize found no sidekick spawner, which includes every car
    /// scene.
    /// </summary>
    protected void ForbidSidekick(bool forbid)
    {
        if (sidekickSpawner != null)
            sidekickSpawner.ForbiddenZone = forbid;
    }

    protected void ChangeAIBehaviour(AIBrain brain, MovementBehaviours newBehaviour, float timeout, params MovementBehaviours[] onlyIfCurrentIs)
    {
        StartCoroutine(ChangeAIBehaviour_(brain, newBehaviour, timeout, onlyIfCurrentIs));
    }

    /// <summary>
    /// Waits the timeout in scaled time, then changes the behaviour only if the brain is still
    /// alive and its current behaviour is one of onlyIfCurrentIs. An empty list allows the change
    /// unconditionally. Example: a list of {Patrol} changes a patrolling brain and leaves any other
    /// one alone.
    /// </summary>
    IEnumerator ChangeAIBehaviour_(AIBrain brain, MovementBehaviours newBehaviour, float timeout, params MovementBehaviours[] onlyIfCurrentIs)
    {
        yield return new WaitForSeconds(timeout);

        if (brain != null && brain.Alive)
        {
            bool changeAllowed = onlyIfCurrentIs.Length == 0;

            for (int i = 0; i < onlyIfCurrentIs.Length; ++i)
            {
                if (brain.MovementBehaviour == onlyIfCurrentIs[i])
                    changeAllowed = true;
            }

            if (changeAllowed)
                brain.MovementBehaviour = newBehaviour;
        }
    }

    /// <summary>
    /// Replaces the AI path with points. Missing timeouts are padded with 0 and extra ones are
    /// ignored. Example: three points with timeouts {2} give {2,0,0}.
    /// </summary>
    protected void SetPatrol(CharacterInput character, List<Vector2> points, List<float> timeouts = null)
    {
        character.AIBrain.MovementBehaviour = MovementBehaviours.Patrol;
        character.AIBrain.CurrentMovementPath = new List<MovementVertex>();
        character.AIBrain.currentMovementPath_timeouts = new float[points.Count];

        for (int i = 0; i < points.Count; ++i)
        {
            character.AIBrain.CurrentMovementPath.Add(new MovementVertex(points[i].x, points[i].y));
            character.AIBrain.currentMovementPath_timeouts[i] = (timeouts != null && i < timeouts.Count) ? timeouts[i] : 0f;
        }
    }

    /// <summary>
    /// Takes a snapshot of enemy-tagged objects at call time, so enemies spawned later are not
    /// waited for. Destroyed entries compare equal to null and count as cleared, as do objects
    /// without a GameCharacter. It always yields at least one frame, even when there are no
    /// enemies.
    /// </summary>
    public IEnumerator WaitEnemyClear()
    {
        var enemies = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY);

        bool cleared = false;

        do
        {
            cleared = true;

            // The scan stops at the first enemy that is still alive.
            for (int i = 0; cleared && i < enemies.Length; ++i)
            {
                if (enemies[i] != null &&
                    enemies[i].GetComponent<GameCharacter>() != null && enemies[i].GetComponent<GameCharacter>().Health.HitPoints > 0)
                {
                    cleared = false;
                }
            }

            yield return null;

        } while (enemies.Length > 0 && cleared == false);
    }

    protected void ShowMotionComic_InGame(MotionComic.MotionComicData data, Vector2 cameraPosition, Color overlayColor, System.Action<int> OnFinish)
    {
        StartCoroutine(ShowMotionComic_InGame_(data, cameraPosition, overlayColor, OnFinish));
    }

    /// <summary>
    /// Freezes the camera on cameraPosition by zeroing both lerp multipliers and switching the map
    /// to scripted mode. It runs the comic as an in-game overlay and waits until the comic
    /// deactivates its root. Requires the "player" character entry, which only foot scenes
    /// register.
    /// </summary>
    IEnumerator ShowMotionComic_InGame_(MotionComicData data, Vector2 cameraPosition, Color overlayColor, System.Action<int> OnFinish)
    {
        scriptedCharacters["player"].GetComponent<CameraTarget>().enabled = false;


        mapEngine.DisableCameraBoundCheck = true;
        mapEngine.LerpSpeed_Multiplier_Normal = 0f;
        mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 0f;
        mapEngine.SetTarget(cameraPosition);
        mapEngine.CurrentMode = MapRenderer.PlayMode.Scripted;

        motionComic.rootObject.SetActive(true);
        motionComic.Initialize(data, MotionComic.MotionComicController.MotionComicOnScreenMode.InGameOverlay, overlayColor, true);

        yield return null;

        while (motionComic.rootObject.activeSelf)
        {
            yield return null;
        }

        scriptedCharacters["player"].GetComponent<CameraTarget>().enabled = true;

        // Restores the fixed values 1 and 6 rather than whatever the multipliers held before the
        // comic.
        mapEngine.LerpSpeed_Multiplier_Normal = 1f;
        mapEngine.LerpSpeed_Multiplier_OutOfBoundsReturn = 6f;
        mapEngine.DisableCameraBoundCheck = false;
        mapEngine.CurrentMode = MapRenderer.PlayMode.Live;
        scriptedCharacters["player"].CharacterInput.RestoreFromScriptedMode();

        if (OnFinish != null)
        {
            // Reports the comic's last choice index to the caller.
            OnFinish.Invoke(motionComic.LastChoiceIndex);
        }
    }

    /// <summary>
    /// A character may speak only while alive and while its AI has no positive awareness of the
    /// player. A missing awareness entry counts as unaware.
    /// </summary>
    protected bool CanSayConversationQuote(GameCharacter gameCharacter)
    {
        if ((gameCharacter.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerInstanceID) &&
            gameCharacter.CharacterInput.AIBrain.AwarnessMap[playerInstanceID] > 0f) ||
            gameCharacter.Health.HitPoints <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// Waits until the player is within playerDistanceActivation of the first speaker, then shows
    /// each quote in turn. The pause after each quote is its delay plus 0.15 s: delays {2,3} take
    /// 5.3 s in total. textIDs and quotesDelays are indexed in parallel with talkingObjectsIDs and
    /// must be at least as long.
    /// </summary>
    protected IEnumerator ConversationQueue(string[] talkingObjectsIDs, string[] textIDs, float playerDistanceActivation, float[] quotesDelays)
    {
        float sqrDist = playerDistanceActivation * playerDistanceActivation;
        GameObject currentObject = null;

        if (!scriptedObjects.ContainsKey(talkingObjectsIDs[0]))
            currentObject = FindObjectByName(talkingObjectsIDs[0], talkingObjectsIDs[0]);

        currentObject = scriptedObjects[talkingObjectsIDs[0]];

        if (currentObject != null)
        {
            // Distances are compared squared in 2D, from the player's foot to the speaker's
            // transform position.
            while (((Vector2)playerCharacter.CharacterInput.FootPosition - (Vector2)currentObject.transform.position).sqrMagnitude > sqrDist)
            {
                yield return null;
            }

            int currentIndex = 0;

            while (currentIndex < talkingObjectsIDs.Length)
            {
                if (!scriptedObjects.ContainsKey(talkingObjectsIDs[currentIndex]))
                    currentObject = FindObjectByName(talkingObjectsIDs[currentIndex], talkingObjectsIDs[currentIndex]);

                currentObject = scriptedObjects[talkingObjectsIDs[currentIndex]];

                if (currentObject != null)
                {
                    // The text key is the dialogues category prefix followed by the text ID. The
                    // balloon is offset 0.7 units above the speaker.
                    SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(currentObject, new Vector2(0f, 0.7f), new Vector2(0f, 0f),
                    ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + textIDs[currentIndex]), quotesDelays[currentIndex], null);

                    yield return new WaitForSeconds(quotesDelays[currentIndex] + 0.15f);
                    currentIndex++;
                }
                else
                {
                    // A speaker that cannot be found is skipped after one frame.
                    currentIndex++;

                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Toggles the player's CameraTarget. With smoothMovement set, the camera lerp speed also ramps
    /// up from zero.
    /// </summary>
    protected void EnableCameraCursorTarget(bool enable = true, bool smoothMovement = false)
    {
        if (smoothMovement)
        {
            StartCoroutine(SmoothCameraMovement());
        }

        if (playerObject != null && playerObject.GetComponent<CameraTarget>() != null)
        {
            playerObject.GetComponent<CameraTarget>().enabled = enable;
        }
    }

    /// <summary>
    /// Increases the speed by twice the original per second, so the ramp lasts about 0.5 s.
    /// Example: an original speed of 4 rises by 8 per second. An original speed of 0 or less skips
    /// the loop.
    /// </summary>
    IEnumerator SmoothCameraMovement()
    {
        float originalCameraSpeed = mapEngine.LerpSpeed;
        mapEngine.LerpSpeed = 0f;

        while (mapEngine.LerpSpeed < originalCameraSpeed)
        {
            mapEngine.LerpSpeed += (originalCameraSpeed * 2f) * Time.deltaTime;
            yield return null;
        }

        mapEngine.LerpSpeed = originalCameraSpeed;
    }

    protected void MoveCamera(Vector2 target, float speedMultiplier, System.Action OnFinish = null, float maxTimeout = float.MaxValue, bool disableMapBoundsCheck = false)
    {
        StartCoroutine(MoveCamera_(target, speedMultiplier, OnFinish, maxTimeout, disableMapBoundsCheck));
    }

    /// <summary>
    /// Detaches the camera from the player, aims it at target, and scales its lerp speed. It ends
    /// within 0.25 units of the target, at the timeout, or once the camera has sat still on five
    /// counted frames. Afterwards it pins the target to where the camera stopped and restores the
    /// speed. The player's CameraTarget stays disabled and the bound check stays as set until
    /// EnableCameraCursorTarget or OnMapLeave restores them.
    /// </summary>
    IEnumerator MoveCamera_(Vector2 target, float speedMultiplier, System.Action OnFinish, float maxTimeout, bool disableMapBoundsCheck)
    {
        EnableCameraCursorTarget(false);
        mapEngine.SetTarget(target);

        float elapsed = 0f;

        float cameraOriginalSpeed = mapEngine.LerpSpeed;
        mapEngine.LerpSpeed *= speedMultiplier;

        mapEngine.DisableCameraBoundCheck = disableMapBoundsCheck;
        Vector2 lastPosition = mapEngine.MapCamera.transform.position;

        // Starts at -1 because the first check always matches the position just captured.
        // Stationary frames are never reset by movement, so they add up across the whole move.
        int stuckFrames = -1;

        // 0.25 squared is 0.0625, the squared arrival radius.
        while (((Vector2)mapEngine.MapCamera.transform.position - target).sqrMagnitude > 0.25f * 0.25f && elapsed < maxTimeout && stuckFrames < 5)
        {
            elapsed += Time.deltaTime;

            if ((Vector2)mapEngine.MapCamera.transform.position == lastPosition)
            {
                stuckFrames++;
            }

            lastPosition = mapEngine.MapCamera.transform.position;
            yield return null;
        }

        mapEngine.SetTarget((Vector2)mapEngine.MapCamera.transform.position);
        mapEngine.LerpSpeed = cameraOriginalSpeed;

        if (OnFinish != null)
        {
            OnFinish.Invoke();
        }
    }

    protected void ShootToCharacter(GameCharacter shootingCharacter, GameCharacter targetCharacter, BulletManager.BulletType bulletType, bool killImmediately = false)
    {
        ShootToCharacter(shootingCharacter.CharacterInput, targetCharacter, bulletType, killImmediately);
    }

    /// <summary>
    /// Aims, plays the shooting state on animator layer 2, and deals 1 point through HitHealth
    /// before firing, so the hit does not depend on the bullet. Sound plays only when the shooter
    /// has weapon data.
    /// </summary>
    protected void ShootToCharacter(CharacterInput shootingCharacter, GameCharacter targetCharacter, BulletManager.BulletType bulletType, bool killImmediately = false)
    {
        shootingCharacter.SetAimTarget((Vector2)targetCharacter.transform.position);
        shootingCharacter.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Shooting, 2);

        // Allows an instant kill, removes invulnerability and sets hit points to 1 just before the
        // 1-point hit.
        if (killImmediately)
        {
            targetCharacter.Health.AllowInstantKill = true;
            targetCharacter.Health.Invulnerable = false;
            targetCharacter.Health.HitPoints = 1;
        }

        targetCharacter.GetComponent<GameCharacter>().HitHealth(1, (Vector2)targetCharacter.transform.position,
            ((Vector2)targetCharacter.transform.position - (Vector2)shootingCharacter.transform.position).normalized, true, true);

        int fx_fp_index;

        // The shooter-to-target distance becomes the bullet range. This script's object is passed
        // as owner, and the shooter's coarse collider is passed too.
        SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject, (Vector2)shootingCharacter.CalculateFirePoint(out fx_fp_index), (Vector2)targetCharacter.transform.position,
            ((Vector2)targetCharacter.transform.position - (Vector2)shootingCharacter.transform.position).magnitude, bulletType, shootingCharacter.coarseCollider, null, false, 1f);

        if (shootingCharacter.WeaponData != null)
            AudioHelper.PlaySound(shootingCharacter.WeaponData.sound_shoot, shootingCharacter.transform.position);
    }

    /// <summary>
    /// Fires from the shooter's computed fire point. bulletOwner defaults to this script's object.
    /// The fire point index returned by CalculateFirePoint selects which shell expulsion point the
    /// casing effect uses.
    /// </summary>
    protected void ShootToPoint(CharacterInput shootingCharacter, GameObject bulletOwner, Vector3 targetPoint, BulletManager.BulletType bulletType, bool moveCrosshair = true)
    {
        if (moveCrosshair)
        {
            shootingCharacter.SetAimTarget((Vector2)targetPoint);
        }

        if (shootingCharacter.Animator.runtimeAnimatorController != null)
        {
            shootingCharacter.Animator.Play(Globals.AnimatorHashes.CharacterAnimator.States.Shooting, 2);
        }

        int fx_fp_index;

        SingletonMonoBehaviour<BulletManager>.instance.Fire(bulletOwner == null ? gameObject : bulletOwner, (Vector2)shootingCharacter.CalculateFirePoint(out fx_fp_index), targetPoint,
            ((Vector2)targetPoint - (Vector2)shootingCharacter.transform.position).magnitude, bulletType, shootingCharacter.coarseCollider, shootingCharacter.IgnoredCollidersWhenFiring,
            false, 1f);

        if (shootingCharacter.WeaponData != null)
        {
            AudioHelper.PlaySound(shootingCharacter.WeaponData.sound_shoot, shootingCharacter.transform.position);

            if (shootingCharacter.WeaponData.shellFX != SpriteFX.FXType.None)
            {
                // Casing position is the shooter position plus the fire point's expulsion offset,
                // lowered by 0.0625·2.5 = 0.15625 units.
                Vector3 fx_position = shootingCharacter.transform.position + new Vector3(shootingCharacter.WeaponData.firePoints[fx_fp_index].shellExpulsionPoint.x,
                    shootingCharacter.WeaponData.firePoints[fx_fp_index].shellExpulsionPoint.y, 0f) + Vector3.down * 0.0625f * 2.5f;

                float fx_footDifference = fx_position.y - shootingCharacter.FootPosition.y;
                // Scales the height above the foot by (1 − z): a 0.8 difference with z 0.25
                // becomes 0.6.
                fx_footDifference *= (1f - shootingCharacter.WeaponData.firePoints[fx_fp_index].shellExpulsionPoint.z);

                SpriteFX.SpawnEffect(shootingCharacter.WeaponData.shellFX, bulletOwner == null ? gameObject : bulletOwner, fx_position, fx_footDifference);
            }
        }
    }

    /// <summary>
    /// Fires from a bare point, with no shooter collider, and plays the named sound there.
    /// </summary>
    protected void ShootToPoint(Vector3 shootingPoint, Vector3 targetPoint, BulletManager.BulletType bulletType, string soundName)
    {
        SingletonMonoBehaviour<BulletManager>.instance.Fire(gameObject, shootingPoint, targetPoint, ((Vector2)targetPoint - (Vector2)shootingPoint).magnitude, bulletType, null, null, false, 1f);
        AudioHelper.PlaySound(soundName, shootingPoint);
    }

    /// <summary>
    /// Runs only when the session marks this story level complete; currentLevelIndex must be a
    /// valid index into storyProgress. Holding Pause for 0.3 s starts filling the prompt, and a
    /// full fill takes 1.25 s more. Releasing resets the progress and the blinking. Example: after
    /// 0.925 s of holding, progress is 0.5.
    /// </summary>
    protected IEnumerator ListenForLevelSkip(UI_LevelSelector.LevelLoaderDescription levelDescriptor, int currentLevelIndex)
    {
        bool canSkip = (GameFlow.CurrentSession != null && GameFlow.CurrentSession.storyProgress[currentLevelIndex].completed);

        if (canSkip)
        {
            string keyName = "Esc";

            float holdTime = 0f;

            var rewiredPlayer = ReInput.players.GetPlayer(Globals.TagDictionary.PLAYER);

            // Either joypad suffix changes the shown key name from Esc to Start.
            if (CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1 ||
                CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2)
                keyName = "Start";

            var label = SingletonMonoBehaviour<GameUI>.instance.ShowInfoText(string.Format(ScriptLocalization.Get(Globals.Localization.LocCategories.
                GUI + "generic_levelIntroSkip"), keyName).ToUpperInvariant(), GameUI.InfoTextIndex.LevelIntroSkip);

            // The label starts fully transparent and is made opaque once the fill begins.
            label.color = new Color(label.color.r, label.color.g, label.color.b, 0f);

            var labelFill = label.GetComponent<LabelFilledProgress>();
            var labelBlinker = label.GetComponent<LabelBlinker>();

            labelFill.SetText(label.text);

            if (FindObjectOfType<PauseManager>() != null)
            {
                // Switches pause activation to timed clicks, apparently so holding the same button
                // does not open the pause menu while skipping is possible; the skip path sets it
                // back to GetButtonDown.
                FindObjectOfType<PauseManager>().activationMode = PauseManager.ActivationMode.TimedClick;
            }

            // Listens for as long as this object stays active.
            while (gameObject.activeSelf)
            {
                if (rewiredPlayer != null && rewiredPlayer.GetButton("Pause"))
                {
                    holdTime += Time.deltaTime;

                    if (holdTime > 0.3f)
                    {
                        labelFill.SetProgress((holdTime - 0.3f) / 1.25f);

                        if (labelBlinker != null && labelBlinker.enabled)
                        {
                            labelBlinker.enabled = false;
                            label.color = new Color(label.color.r, label.color.g, label.color.b, 1f);
                        }

                        // At 0.3 + 1.25 = 1.55 s of holding, the stored level description is
                        // loaded.
                        if (holdTime - 0.3f >= 1.25f)
                        {
                            GameFlow.LoadLevel(levelDescriptor, true, true);
                            if (FindObjectOfType<PauseManager>() != null)
                            {
                                FindObjectOfType<PauseManager>().activationMode = PauseManager.ActivationMode.GetButtonDown;
                            }
                        }
                    }
                }
                else
                {
                    if (holdTime > 0f)
                    {
                        labelFill.SetProgress(0f);
                        if (labelBlinker != null && labelBlinker.enabled == false)
                        {
                            labelBlinker.enabled = true;
                        }
                    }
                    holdTime = 0f;
                }

                yield return null;
            }
        }
    }

    /// <summary>
    /// Clears balloons and fades to black over 2 s. Then it zeroes the camera culling masks so
    /// nothing renders and records completion in the session. Finally it loads the next level, or
    /// returns to the level-select menu when there is no descriptor or it has neither a level nor a
    /// scene override.
    /// </summary>
    protected IEnumerator LevelCompletion(int levelIndex, LevelLoaderDescription? nextLevelDescriptor)
    {
        SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 2f);

        yield return new WaitForSeconds(2f);

        Camera.main.cullingMask = 0;

        if (mapEngine != null)
        {
            mapEngine.DynamicLightCamera.cullingMask = 0;
            mapEngine.MaskCamera.cullingMask = 0;
        }

        if (GameFlow.CurrentSession != null)
        {
            GameFlow.CurrentSession.SetStoryLevelCompletion(levelIndex, true);
        }
        else
        {
            Debug.LogWarning("Tried to set level completion but game session in null!");
        }

        if (nextLevelDescriptor == null || (nextLevelDescriptor.Value.levelToLoad == null && string.IsNullOrEmpty(nextLevelDescriptor.Value.sceneOverride)))
        {
            GameFlow.ReturnToMenu("levelSelect");
        }
        else
        {
            GameFlow.LoadLevel(nextLevelDescriptor.Value, true, true);
        }
    }

    /// <summary>
    /// Removes only the handlers Initialize recorded, and skips the menu event when the singleton
    /// is gone. Subclasses that override this should call the base version.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (this.eventRegistered_OnWarp)
        {
            WarpZone.OnPlayerWarpBegin -= OnWarp;
        }

        if (this.eventRegistered_OnBackToMenu && SingletonMonoBehaviour<FootSceneInitializer>.instance != null)
        {
            SingletonMonoBehaviour<FootSceneInitializer>.instance.OnReturnToMenu -= OnMapLeave;
        }
    }

    /// <summary>
    /// The object sits at the origin, and SetParent keeps world position, rotation and scale by
    /// default, so from and to act as world coordinates. It goes on the foot-colliders layer under
    /// the static colliders root.
    /// </summary>
    protected EdgeCollider2D CreateCollider(Vector2 from, Vector2 to)
    {
        var colObj = new GameObject("ScriptCollider");
        colObj.transform.position = Vector3.zero;

        colObj.transform.SetParent(mapEngine.staticCollidersRoot.transform);

        colObj.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);

        EdgeCollider2D col = colObj.AddComponent<EdgeCollider2D>();
        col.points = new Vector2[] { from, to };

        return col;
    }

    /// <summary>
    /// Editor-only outline of debugArea, centred on the rectangle at z 0.
    /// </summary>
    void OnDrawGizmos()
    {
        if (debugArea != null)
        {
            Gizmos.DrawWireCube(debugArea.Value.center, debugArea.Value.size);
        }
    }
}
