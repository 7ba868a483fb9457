/*
 * Spawns and removes the second, cooperative player character beside the main player. Update
 * decides when to start SpawnRoutine: at once if the sidekick tag already has a control suffix, or
 * on a join button press from an unreserved device when waitPlayerInput is set; otherwise it shows
 * wait or join prompts. SpawnRoutine waits for a visible, player-controlled main player, then
 * spawns the sidekick on it and moves it clear. It then mirrors the player's setup, switches the
 * UI to two players and disables the spawner. KillSidekick and the ForbiddenZone setter tear the
 * sidekick down and re-enable the spawner, so it can be spawned again.
 */
using UnityEngine;
using System.Collections;
using Rewired;
using UnityEngine.UI;
using StatsAndAchievements;

public class PlayerSidekickSpawner : CharacterSpawner 
{
    /// <summary>
    /// Set once a spawn completes and cleared by the kill coroutine; the static KillSidekick falls
    /// back to a tag lookup when it is null.
    /// </summary>
    public static GameCharacter CurrentSidekick { get; private set; }
    /// <summary>
    /// Every assignment, even of the same value, runs HandleForbiddenZoneSwitch.
    /// </summary>
    public bool ForbiddenZone
    {
        get { return _forbiddenZone; }
        set
        {
            _forbiddenZone = value;
            HandleForbiddenZoneSwitch();
        }   
    }

    private bool _forbiddenZone;
    public bool waitPlayerInput;
    /// <summary>
    /// Set when the sidekick dies, which keeps Update from starting any spawn.
    /// </summary>
    public bool waitRespawn;
    /// <summary>
    /// Input button names built from "Join" plus each device suffix, polled in Update.
    /// </summary>
    private static readonly string CONTROLLER_NAME_JOIN_1 = "Join" + CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1;
    private static readonly string CONTROLLER_NAME_JOIN_2 = "Join" + CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2;
    private static readonly string CONTROLLER_NAME_JOIN_KEYB = "Join" + CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD;
    /// <summary>
    /// True while SpawnRoutine is past its early exit, so Update does not start a second one.
    /// </summary>
    private bool spawning;

    private void Awake()
    {
        // Awake runs before Start, so these base spawner fields are set before the first
        // SpawnRoutine calls SpawnSingle.
        triggered = true;
        tagOverride = Globals.TagDictionary.PLAYER_SIDEKICK;
    }

    private void Start()
    {
        // Spawns at once if a control suffix is already assigned to the sidekick tag.
        if (Application.isPlaying && !string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)))
        {
            StartCoroutine(SpawnRoutine(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)));
        }
    }

    private void Update()
    {
        if (!spawning)
        {
            if (!_forbiddenZone && !waitRespawn)
            {
                // Prompts here and below are sent only while the first info text child is
                // inactive, so they are not re-sent every frame.
                if (waitPlayerInput)
                {
                    // Devices are checked in the order joypad 1, joypad 2, keyboard, and a device
                    // whose suffix is already reserved is skipped; at most one spawn starts per
                    // frame.
                    if (Input.GetButtonDown(CONTROLLER_NAME_JOIN_1) && !CharacterInput.ControlInterfaceNames.IsSuffixReserved(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1))
                    {
                        StartCoroutine(SpawnRoutine(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1));
                    }
                    else if (Input.GetButtonDown(CONTROLLER_NAME_JOIN_2) && !CharacterInput.ControlInterfaceNames.IsSuffixReserved(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2))
                    {
                        StartCoroutine(SpawnRoutine(CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2));
                    }
                    else if (Input.GetButtonDown(CONTROLLER_NAME_JOIN_KEYB) && !CharacterInput.ControlInterfaceNames.IsSuffixReserved(CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD))
                    {
                        StartCoroutine(SpawnRoutine(CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD));
                    }
                    else if (!SingletonMonoBehaviour<GameUI>.instance.root_InfoTexts.GetChild(0).gameObject.activeSelf) 
                        SingletonMonoBehaviour<GameUI>.instance.ShowInfoText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.GUI + "generic_2p_pressToJoin").ToUpperInvariant(), GameUI.InfoTextIndex.TwoPlayerStatus);
                }
                else if (Application.isPlaying && !string.IsNullOrEmpty(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)))
                {
                    // Without waitPlayerInput, the sidekick spawns as soon as its tag has a
                    // control suffix.
                    StartCoroutine(SpawnRoutine(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK)));
                }
            }
            else if (!SingletonMonoBehaviour<GameUI>.instance.root_InfoTexts.GetChild(0).gameObject.activeSelf)
                SingletonMonoBehaviour<GameUI>.instance.ShowInfoText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.GUI + "generic_2p_wait").ToUpperInvariant(), GameUI.InfoTextIndex.TwoPlayerStatus);
        }
    }

    private IEnumerator SpawnRoutine(string controllerSuffix)
    {
        // The status text is hidden even when the routine exits early below.
        SingletonMonoBehaviour<GameUI>.instance.HideInfoText(GameUI.InfoTextIndex.TwoPlayerStatus);

        // An existing sidekick ends the routine before spawning is set.
        if (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null) yield break;

        spawning = true;

        //If this object was forbidden, wait until it's allowed
        while (_forbiddenZone)
        {
            if (!SingletonMonoBehaviour<GameUI>.instance.root_InfoTexts.GetChild(0).gameObject.activeSelf)
                SingletonMonoBehaviour<GameUI>.instance.ShowInfoText(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.GUI + "generic_2p_wait").ToUpperInvariant(), GameUI.InfoTextIndex.TwoPlayerStatus);
            yield return null;
        }

        //Wait until target player can be found
        GameCharacter player = null;
        // Finding the player still yields a frame, so this waits at least one frame; the routine
        // then waits while the player is script controlled and until it is inside the camera's
        // view.
        while (player == null)
        {
            if (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) != null)
            {
                player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>();
            }
            yield return null;
        }
        while (player.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled)
        {
            yield return null;
        }

        //Wait until camera can see target player
        while (!GraphicsHelper.OrthographicBounds(Camera.main).Contains((Vector2)player.transform.position))
        {
            yield return null;
        }

        // ForbiddenZone may have turned on during the waits; in that case nothing spawns and the
        // spawner stays enabled.
        if (!_forbiddenZone)
        {
            //Instantiate player
            if (player != null && player.CharacterData.name.EndsWith("uzi"))
            {
                // A player whose character data name ends with "uzi" gets the character data from
                // that spawner prefab instead of this spawner's own.
                characterData = Resources.Load<CharacterSpawner>("Prefabs/Spawners/spawner_sidekick01_uzi").characterData;
            }
            GameCharacter spawnedSidekick = SpawnSingle();

            //Ignore collisions with the target player
            Physics2D.IgnoreCollision(spawnedSidekick.GetComponent<CircleCollider2D>(), player.GetComponent<CircleCollider2D>());
            // Together with the call above, these cover every pair of body collider and movement
            // bumper, so the two characters can overlap where the sidekick appears.
            Physics2D.IgnoreCollision(spawnedSidekick.GetComponent<CircleCollider2D>(), player.CharacterInput.movementBumper);
            Physics2D.IgnoreCollision(spawnedSidekick.CharacterInput.movementBumper, player.GetComponent<CircleCollider2D>());
            Physics2D.IgnoreCollision(spawnedSidekick.CharacterInput.movementBumper, player.CharacterInput.movementBumper);

            if (spawnedSidekick != null)
            {
                // The overlay is cleared and the crosshair hidden until the setup below finishes.
                spawnedSidekick.CharacterInput.SetOvelayColor(Color.clear, false);

                if (spawnedSidekick.CharacterInput.aimCrosshair != null)
                {
                    spawnedSidekick.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().Hide(true);
                }
            }

            // One frame passes before the new character is parented and positioned.
            yield return null;

            if (spawnedSidekick != null)
            {
                //Make sure we are parented to the map root
                spawnedSidekick.transform.SetParent(FindObjectOfType<MapRenderer>().objectsRoot.transform);
                
                Bounds insideViewBounds;

                //Set position over the target player and wait until game camera can see us
                do
                {
                    // Runs at least once; the sidekick is pinned to the player each frame until
                    // the camera bounds contain it.
                    spawnedSidekick.transform.position = player.transform.position;
                    yield return null;
                    insideViewBounds = GraphicsHelper.OrthographicBounds(Camera.main);
                } while (!insideViewBounds.Contains((Vector2)spawnedSidekick.transform.position));

                spawnedSidekick.transform.localScale = Vector3.one;
                
                //Start movement control over this object
                spawnedSidekick.CharacterInput.SwitchToScriptedMode();
                Vector2 spawnDirection = Vector2.up;

                //For 2 seconds try to separate the new player from the target player.
                //If for some reason it can't (sometimes one of them is in a position flagged as colliding with the map),
                //Stop and leave it in that position. Improves chances of success for this auto-move
                float elapsed = 0f;
                // The test compares squared distance with FootRadius * 4, so with FootRadius 0.25
                // the push continues while the two are under 1 unit apart. Input is at half
                // strength. While the sidekick is stuck, the direction turns 45 degrees
                // counterclockwise and the timer runs at half rate, so the attempt lasts at most 2
                // to 4 seconds of play.
                while (spawnedSidekick != null && (spawnedSidekick.transform.position - player.transform.position).sqrMagnitude < spawnedSidekick.CharacterInput.FootRadius * 4f && elapsed < 2f)
                {
                    spawnedSidekick.CharacterInput.currentAxis = spawnDirection * 0.5f;
                    spawnedSidekick.CharacterInput.SetLookingDirection(Mathf.Atan2(spawnDirection.y, spawnDirection.x), false);
                    if (spawnedSidekick.CharacterInput.IsStuck)
                    {
                        elapsed += Time.deltaTime * 0.5f;
                        spawnDirection = Quaternion.Euler(0f, 0f, 45f) * spawnDirection;
                    }
                    else
                        elapsed += Time.deltaTime;
                    yield return null;

                }
                // A sidekick destroyed during the push ends the routine, and Update can then try
                // again.
                if (spawnedSidekick == null) { spawning = false; yield break; }
                spawnedSidekick.CharacterInput.currentAxis = Vector2.zero;

                //Mirror active weapon, character colors and character gender from target player
                spawnedSidekick.CharacterInput.MirrorCharacterFlags(player.CharacterInput);

                // The weapon changes only when it differs from the player's.
                if (player.CharacterData.weaponData != spawnedSidekick.CharacterData.weaponData)
                {
                    spawnedSidekick.CharacterInput.ChangeWeapon(player.CharacterData.weaponData);
                }

                // If the player is under script control, the sidekick is left in scripted mode
                // too.
                if (player.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled)
                {
                    //Restore control to this object
                    spawnedSidekick.CharacterInput.RestoreFromScriptedMode();
                }

                if (spawnedSidekick.CharacterInput.aimCrosshair != null)
                {
                    spawnedSidekick.CharacterInput.aimCrosshair.transform.localPosition = Vector3.zero;
                }

                //Change game UI to 2 player mode
                CurrentSidekick = spawnedSidekick;

                SingletonMonoBehaviour<GameUI>.instance.SwitchToTwoPlayerMode(player, spawnedSidekick);
                

                // Its death runs the instance KillSidekick, which blocks further spawns.
                spawnedSidekick.OnDeath += KillSidekick;
            }

            // Disabling stops Update; KillSidekick_ and HandleForbiddenZoneSwitch enable the
            // spawner again.
            enabled = false;

            //Achievement related
            StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.COOP_PLAY, true);
        }

        spawning = false;

        yield return null;
    }

    public void KillSidekick(GameCharacter c)
    {
        //The sidekick will never be re-spawned
        waitRespawn = true;
        // Neither releases the control interface nor allows a rejoin, so the kill coroutine leaves
        // waitPlayerInput false.
        KillSidekick(false, false, false);
    }

    public static void KillSidekick(bool silent, bool releaseControlInterface, bool allowRejoin)
    {
        if (CurrentSidekick == null)
        {
            // Falls back to the tagged object when no spawn recorded one.
            CurrentSidekick = (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null) ? GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<GameCharacter>() : null;
        }
        if (CurrentSidekick != null)
        {
            CurrentSidekick.CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
            CurrentSidekick.CharacterInput.KillCharacter();
            // Clearing the tag hides the sidekick from the tag lookups in SpawnRoutine and
            // HandleForbiddenZoneSwitch while the coroutine below finishes. That coroutine runs on
            // the sidekick itself, so it stops if that object is destroyed.
            CurrentSidekick.tag = Globals.TagDictionary.UNTAGGED;
            CurrentSidekick.StartCoroutine(KillSidekick_(CurrentSidekick, silent, releaseControlInterface, allowRejoin));
        }
    }

    private static IEnumerator KillSidekick_(GameCharacter sidekick, bool silent, bool releaseControlInterface, bool allowRejoin)
    {
        if (!silent)
        {
            // A still-living sidekick takes a 1000 point hit after one frame. The routine then
            // waits for the Dead state, and then for that state to play through once or for the
            // animator to be disabled.
            if (sidekick.Health.HitPoints > 0)
            {
                yield return null;
                sidekick.HitHealth(1000, Vector2.zero, Vector2.zero, true);
                while (sidekick.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.CharacterAnimator.States.Dead)
                {
                    yield return null;
                }
                while (sidekick.CharacterInput.Animator.enabled && sidekick.CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
                {
                    yield return null;
                }
            }
            // After a one-second pause, the overlay alpha fades from 1 to 0 over about one second.
            yield return new WaitForSeconds(1f);
            float progress = 0f;
            while (progress < 1f)
            {
                sidekick.CharacterInput.SetOvelayColor(new Color(1f, 1f, 1f, 1f - progress), false);
                progress += Time.deltaTime;
                yield return null;
            }
        }

        //extra check, its not supposed to happen unless sidekick dies in the same frame they spawn or simlar peculiar situation
        if (sidekick.Health.HitPoints > 0)
        {
            // Destroy takes effect at the end of the frame, so the rest of this coroutine still
            // runs.
            Destroy(sidekick.gameObject);
        }
        CurrentSidekick = null;

        //Removing interface before, because assigning sidekick don't leave them in "reserved state"
        if (releaseControlInterface)
        {
            CharacterInput.ControlInterfaceNames.RemovePlayer(Globals.TagDictionary.PLAYER_SIDEKICK);
        }

        // The re-enabled spawner waits for a join press only when the interface was released and
        // rejoin is allowed. Otherwise it respawns as soon as the tag has a suffix, unless
        // waitRespawn blocks it. For example, the forbidden-zone kill passes release false and
        // rejoin true, so waitPlayerInput becomes false.
        if (FindObjectOfType<PlayerSidekickSpawner>() != null)
        {
            //Enable spawner.
            //This way the sidekick can be retrieved/exchanged
            FindObjectOfType<PlayerSidekickSpawner>().enabled = true;
            if (releaseControlInterface && allowRejoin) //he's lost forever if allowRejoin is false
                FindObjectOfType<PlayerSidekickSpawner>().waitPlayerInput = true;
            else
                FindObjectOfType<PlayerSidekickSpawner>().waitPlayerInput = false;
        }

        // The UI returns to single player only when the sidekick still had hit points, as in a
        // silent kill where no damage is dealt.
        if (sidekick.Health.HitPoints > 0)
        {
            //Set UI back to single player
            GameCharacter c = (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) != null) ? GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>() : null;
            SingletonMonoBehaviour<GameUI>.instance.SwitchToSinglePlayerMode(c);
        }
    }

    private void HandleForbiddenZoneSwitch()
    {
        // Entering the zone removes the sidekick's crosshair UI object and kills the sidekick
        // silently, keeping its control interface assigned so it can respawn later.
        if (_forbiddenZone)
        {
            GameObject fourthPlayer = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK);
            if (fourthPlayer != null)
            {
                GameCharacter gc = fourthPlayer.GetComponent<GameCharacter>();
                if (gc != null && gc.CharacterInput.aimCrosshair != null)
                {
                    Destroy(gc.CharacterInput.aimCrosshair.GetComponent<UI_PlayerAimScope>().UIRenderer.gameObject);
                }
                KillSidekick(true, false, true);
            }
        }
        else
        {
            // Leaving the zone re-enables the spawner if no sidekick exists, so Update can spawn
            // again.
            if (FindObjectOfType<PlayerSidekickSpawner>() != null && GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) == null)
            {
                FindObjectOfType<PlayerSidekickSpawner>().enabled = true;
            }
        }
        // The status prompt is hidden on every switch; Update shows the right one again on a later
        // frame.
        SingletonMonoBehaviour<GameUI>.instance.HideInfoText(GameUI.InfoTextIndex.TwoPlayerStatus);
    }
}
