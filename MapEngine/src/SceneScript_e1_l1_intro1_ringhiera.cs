/*
 * Scripts the bar scene. On each load it resets the bartender animator and the two NPC spawners.
 * It then plays one-time events gated by four static flags, which persist across scene loads and
 * are cleared by the intro0 scene. Start runs the boss intro and then, once the player reaches the
 * boss, the boss conversation in sequence, while the door watcher and bartender quotes run as
 * parallel coroutines. The level exit stays deactivated until the sequential events are done or
 * were already shown. Each flag is set only after its event completes, so an event cut short is
 * replayed on the next load.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class SceneScript_e1_l1_intro1_ringhiera : SceneScript
{
    /// <summary>
    /// Static, so the values survive scene reloads; intro0's setup sets all four back to false.
    /// </summary>
    public static bool eventShown_bartenderQuote1 = false;
    public static bool eventShown_bartenderQuote2 = false;
    public static bool eventShown_bossIntro = false;
    public static bool eventShown_bossConvo = false;

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    System.Collections.IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 1));

        StartCoroutine(DoorApproach());

        // The first quote runs alongside the boss intro. Its flag is set only by the callback,
        // which runs when the quote finishes or when no bartender is found.
        if (!eventShown_bartenderQuote1)
            StartCoroutine(BartenderQuote("sceneScript_e1_l1_intro1_ringhiera-00", 2.25f, () => { eventShown_bartenderQuote1 = true; }));

        if (!eventShown_bossIntro)
        {
            yield return BossIntro();
            eventShown_bossIntro = true;
        }

        // On re-entry with both boss flags set, Start goes straight on to re-enable the exit.
        if (!eventShown_bossConvo)
        {
            yield return WaitBossApproach();
            yield return BossConvo();
            eventShown_bossConvo = true;
        }

        FindWarpZone("exitPoint").gameObject.SetActive(true);

        // Started only after the boss events, so the second quote cannot overlap the conversation.
        if (!eventShown_bartenderQuote2)
            StartCoroutine(BartenderQuote("sceneScript_e1_l1_intro1_ringhiera-01", 1.9f, () => { eventShown_bartenderQuote2 = true; }));
    }


    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        // The setup lines below index scriptedObjects by these names directly, so they rely on
        // this lookup having registered all three; a missing entry throws KeyNotFoundException.
        FindObjectsByName("lanzetta", "beatNPC1", "beatNPC2");

        // disable level exit temporarily to disallow player from halting first dialogue
        FindWarpZone("exitPoint").gameObject.SetActive(false);

        // A recorded start with negative y is replaced by a point 1.25 units above the exit point.
        // This is the same negative-y test that DoorApproach treats as arrival from the boss fight
        // level.
        if (FootSceneInitializer.lastLoadedLevel_StartingPosition != null && FootSceneInitializer.lastLoadedLevel_StartingPosition.Value.y < 0.0f)
            FootSceneInitializer.lastLoadedLevel_StartingPosition = FindWarpZone("exitPoint").transform.position + (Vector3.up * 1.25f);

        // disable warp zone until the player reaches the door
        EnableWarpZone("toiletDoor", false);

        // always reset animator when level loads
        scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Idle", 0);
        scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);

        // disable bar NPC fight triggers when entering bar
        scriptedObjects["beatNPC1"].GetComponent<CharacterSpawner>().tagOverride = Globals.TagDictionary.UNTAGGED;
        scriptedObjects["beatNPC1"].GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;
        // triggered is cleared so each load starts with both spawners unfired.
        scriptedObjects["beatNPC1"].GetComponent<CharacterSpawner>().triggered = false;
        scriptedObjects["beatNPC2"].GetComponent<CharacterSpawner>().tagOverride = Globals.TagDictionary.UNTAGGED;
        scriptedObjects["beatNPC2"].GetComponent<CharacterSpawner>().controllerMode = CharacterInput.ControllerMode.ScriptControlled;
        scriptedObjects["beatNPC2"].GetComponent<CharacterSpawner>().triggered = false;

        yield return null;
    }


    /// <summary>
    /// Pans to the boss, shows one line and the character intro popup with time frozen, pans back
    /// toward the player, then returns control.
    /// </summary>
    protected IEnumerator BossIntro()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // roll camera to boss gradually
        yield return new WaitForSeconds(0.75f);

        bool waitCamera = true;

        // The completion callback clears waitCamera, so the coroutine resumes only once the pan
        // reports done.
        MoveCamera(scriptedObjects["lanzetta"].transform.position, 1.0f, delegate
        {
            waitCamera = false;
        },
        3.0f);

        while (waitCamera)
            yield return null;

        // first line, shobber
        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-02" },
        },
            delegate ()
            {
                waitConvo = false;
            });

        while (waitConvo)
            yield return null;

        // boss intro warning popup
        Time.timeScale = 0.0f;
        bool wait = true;
        // Conversation balloons are cleared before the popup so none stay on screen beneath it.
        GameUI.instance.root_Conversations.ClearAllBalloons();
        GameUI.instance.root_GameWarnings.ShowWarning(UI_GameWarnings.WarningType.CharacterIntro, gameObject, Vector3.zero, delegate { wait = false; }, "lanzetta");

        // Frame polling keeps running at timeScale 0, unlike a scaled-time wait.
        while (wait)
            yield return null;

        Time.timeScale = 1.0f;

        // roll camera back
        waitCamera = true;

        // The pan target is offset (-1, 1) from the player, which matches the crosshair offset set
        // after the pan.
        MoveCamera(playerObject.transform.position + new Vector3(-1.0f, 1.0f, 0.0f), 1.0f, delegate
        {
            waitCamera = false;
        },
        3.0f,
        false);

        while (waitCamera)
            yield return null;

        playerCharacter.CharacterInput.aimCrosshair.transform.localPosition = new Vector3(-1.0f, 1.0f, 0.0f);
        mapEngine.DisableCameraBoundCheck = false;
        EnableCameraCursorTarget(true, true);

        // enable player controls
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }


    protected IEnumerator WaitBossApproach()
    {
        if (!scriptedObjects.ContainsKey("lanzetta"))
            FindObjectByName("lanzetta", "lanzetta");

        if (scriptedObjects.ContainsKey("lanzetta"))
        {
            // Size is set before center, as in the intro0 script. A boss at (0, 0) gives a box
            // from x -0.25 to 0.25 and y -1.7 to -0.7, so the player's feet must be just below the
            // boss.
            Rect lanzettaActivationRect = new Rect()
            {
                size = new Vector2(0.5f, 1.0f),
                center = scriptedObjects["lanzetta"].transform.position + new Vector3(0.0f, -1.2f, 0.0f)
            };

            while (!lanzettaActivationRect.Contains(playerCharacter.CharacterInput.FootPosition))
                yield return null;
        }
    }


    protected IEnumerator BossConvo()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // 1.5707964 is π/2 radians and points along +y toward the boss, which stands above the
        // activation box. This matches the upward aim target on the next line.
        playerCharacter.CharacterInput.SetLookingDirection(1.5707964f, false); // force player to turn to wait for the boss
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.up);

        bool waitConvo = true;

        // bartender tipping hat motion
        scriptedObjects["lanzetta"].GetComponent<Animator>().Play("Animation 1");
        scriptedObjects["lanzetta"].GetComponent<Animator>().SetBool("Wait", true);
        // The camera shake and the object-hit sound at the boss's position fire 0.25 s into the
        // animation, then 0.5 s pass before the dialogue.
        yield return new WaitForSeconds(0.25f);
        mapEngine.ShakeCamera();
        AudioHelper.PlaySoundWithParam(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_OBJECTHIT, scriptedObjects["lanzetta"].transform.position, "Material", 2.0f);
        yield return new WaitForSeconds(0.5f);

        waitConvo = true;

        // All nine lines go to a single Show call, and its one callback clears waitConvo to
        // release the loop below.
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-03" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-04" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-05" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-07" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-08" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-09" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-10" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = false, portraitID = "lanzetta_bar", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-11" },
                        new MotionComicRPGConvo.RPGCOnvoData(){ left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l1_intro1_ringhiera-12" },
        },
                    delegate ()
                    {
                        waitConvo = false;
                    });

        while (waitConvo)
            yield return null;

        // enable player controls
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }


    /// <summary>
    /// Waits until the player is within distance of the bartender and the bartender is inside the
    /// camera's orthographic bounds, then shows the quote for 5 s and waits 5.25 s before calling
    /// OnComplete. If no bartender is found, OnComplete runs at once.
    /// </summary>
    IEnumerator BartenderQuote(string stringID, float distance, System.Action OnComplete)
    {
        if (!scriptedObjects.ContainsKey("bartender"))
            FindObjectByName("bartender", "bartender");

        if (scriptedObjects.ContainsKey("bartender"))
        {
            // Both conditions must hold. For example, with distance 2.25 a player 2 units away
            // still waits while the bartender is off screen. Distance is measured in the XY plane
            // only.
            while (((Vector2)playerObject.transform.position - (Vector2)scriptedObjects["bartender"].transform.position).magnitude > distance || !GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).Contains((Vector2)scriptedObjects["bartender"].transform.position))
                yield return null;

            GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["bartender"], new Vector2(0.25f, 0.25f), new Vector2(0.25f, 0.0f), I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + stringID), 5.0f);

            // Waits slightly longer than the 5.0 duration passed above before OnComplete marks the
            // quote shown.
            yield return new WaitForSeconds(5.25f);
        }

        if (OnComplete != null)
            OnComplete();
    }


    /// <summary>
    /// Waits until the player is within 0.2 units of the door horizontally and no lower than 0.35
    /// below it, then hides the door and enables the toiletDoor warp.
    /// </summary>
    IEnumerator DoorApproach()
    {
        if (!scriptedObjects.ContainsKey("greenDoor"))
            FindObjectByName("greenDoor", "greenDoor");

        if (scriptedObjects.ContainsKey("greenDoor"))
        {
            // Example: a door at (3, 2) ends the loop once the player's y is at least 1.65 and x
            // lies between 2.8 and 3.2.
            while (playerCharacter.transform.position.y < scriptedObjects["greenDoor"].transform.position.y - 0.35f || (playerCharacter.transform.position.x < scriptedObjects["greenDoor"].transform.position.x - 0.2f || playerCharacter.transform.position.x > scriptedObjects["greenDoor"].transform.position.x + 0.2f))
                yield return null;

            // despawn door object
            scriptedObjects["greenDoor"].gameObject.SetActive(false);

            // play sound when player is entering from the other level (boss fight), not when player is approaching the door
            if (FootSceneInitializer.lastLoadedLevel_StartingPosition != null && FootSceneInitializer.lastLoadedLevel_StartingPosition.Value.y < 0.0f)
                AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["greenDoor"].transform.position);

            // The warp is enabled only here, after setup disabled it, so the toilet door cannot be
            // used before the player reaches it.
            EnableWarpZone("toiletDoor", true);
        }
    }
}
