/*
 * Runs a prison canteen sequence as a chain of coroutines driven by Start. After setup and an
 * opening conversation, two guard zones and the table chatter run in parallel, polling the
 * player's foot position every frame for as long as this object is active. The main line meanwhile
 * waits for the player to reach the counter, then reaches the inmate area, then fades out and
 * loads nextLevelDescriptor. Every scripted step brackets its work with SwitchToScriptedMode and
 * RestoreFromScriptedMode, and the wait-for-conversation steps use a local flag that the
 * conversation's completion callback clears.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_lc_1b_carcere : SceneScript
{
    #region Enumerators and Constructors:
    /// <summary>
    /// Order matters: InitialSetup, called through Initialize, fills talkingTables and the scripted
    /// lookups that the later coroutines read. GuardBlock and TableTalks are started without being
    /// awaited, so they keep running past CounterApproach and InmateTalk.
    /// </summary>
    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
        yield return IntroTalk();

        // A Rect's position is its minimum corner, so this zone spans x from the background's left
        // edge to 2.5 units right of it, and y from 1 to 1.5.
        StartCoroutine(GuardBlock(new Rect()
        {
            size = new Vector2(2.5f, 0.5f),
            position = new Vector2(mapEngine.backgroundBounds.bounds.min.x, 1f)
        }));
        // Second zone: x 0.5 to 2.25, y 1 to 1.5.
        StartCoroutine(GuardBlock(new Rect()
        {
            size = new Vector2(1.75f, 0.5f),
            position = new Vector2(0.5f, 1f)
        }));

        StartCoroutine(TableTalks());
        yield return StartCoroutine(CounterApproach());
        yield return InmateTalk();

        yield return FadeOut();
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        // Sets the shader value back to 0.7 and clears the ducking lock (0 seconds) that
        // InitialSetup applied with float.MaxValue.
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
        playerCharacter.CharacterInput.LockDuckingAction(0f);
    }

    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;
        playerCharacter.CharacterInput.LockDuckingAction(float.MaxValue);

        // Later code reads "inmateTray01" from scriptedCharacters, and "counter" and "cook" from
        // scriptedObjects, so these names must be found here.
        FindObjectsByName("inmateTray01", "counter", "cook");
        talkingTables = FindObjectsByName("talkingTable", "talkingTable");

        // Turns every enemy-tagged object into a passive prop. Untagging means a later search by
        // the enemy tag no longer returns it. Its AI is stopped and switched to Idle, and an
        // effectively infinite mass stops the player from pushing it.
        foreach(GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            enemy.tag = Globals.TagDictionary.UNTAGGED;

            if (enemy.GetComponent<CharacterInput>() != null)
            {
                if (enemy.GetComponent<CharacterInput>().AIBrain != null)
                    enemy.GetComponent<CharacterInput>().AIBrain.Alive = false;

                if (enemy.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI)
                    enemy.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
            }

            if (enemy.GetComponent<Rigidbody2D>() != null)
                enemy.GetComponent<Rigidbody2D>().mass = float.MaxValue;
        }

        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.45f);
        yield return null;
    }
    #endregion

    #region Private details:
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    private GameObject[] talkingTables;

    private IEnumerator IntroTalk()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "inmate02",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-00",
            }
        },
        () => { wait = false; },
        false,
        false);

        while (wait)
            yield return null;

        // Lowers this character's mass to 1000 before moving it. GoTo is not awaited, so the
        // inmate keeps walking while control goes back to the player.
        scriptedCharacters["inmateTray01"].GetComponent<Rigidbody2D>().mass = 1000f;
        GoTo(scriptedCharacters["inmateTray01"], new Vector2(2f, 0.25f), true, 10);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    /// <summary>
    /// Each loop iteration handles one trigger. When the player's feet enter the zone, the guard
    /// line plays and the player is walked down at half input. This lasts until the feet drop below
    /// the zone's bottom edge minus 1 (for the zones above, y ≤ 0), so the zone does not fire again
    /// at once.
    /// </summary>
    private IEnumerator GuardBlock(Rect activationArea)
    {
        while (gameObject.activeSelf)
        {
            if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
            {
                playerCharacter.CharacterInput.SwitchToScriptedMode();

                bool wait = true;
                motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new MotionComicRPGConvo.RPGCOnvoData()
                    {
                        left = false,
                        portraitID = "policeman02",
                        localizedTextID = "sceneScript_e1_lc_1a_carcere-11",
                    }
                },
                () => { wait = false; },
                false,
                false);

                while (wait)
                    yield return null;

                while (playerCharacter.CharacterInput.FootPosition.y > (activationArea.min.y - 1f))
                {
                    playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
                    yield return null;
                }

                playerCharacter.CharacterInput.currentAxis = Vector2.zero;

                playerCharacter.CharacterInput.RestoreFromScriptedMode();
            }

            yield return null;
        }
    }

    private IEnumerator TableTalks()
    {
        // Builds one trigger zone for each table, chosen by the suffix of its animator controller
        // name. Each x offset is multiplied by the sign of localScale.x so that it mirrors with
        // flipped tables. For example, a "01" table at (3, 2) with scale x -1 gets a zone centred
        // at (2.25, 1.5). A table matching no suffix keeps a zero-size Rect, which Contains never
        // matches, so that table never speaks.
        Rect[] activationAreas = new Rect[talkingTables.Length];
        for (int i = 0; i < activationAreas.Length; i++)
        {
            if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("01"))
            {
                activationAreas[i] = new Rect()
                {
                    size = new Vector2(0.75f, 0.75f),
                    center = new Vector2(talkingTables[i].transform.position.x + 0.75f * Mathf.Sign(talkingTables[i].transform.localScale.x), talkingTables[i].transform.position.y - 0.5f),
                };
            }
            else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("02"))
            {
                activationAreas[i] = new Rect()
                {
                    size = new Vector2(0.75f, 0.75f),
                    center = new Vector2(talkingTables[i].transform.position.x + 0.7f * Mathf.Sign(talkingTables[i].transform.localScale.x), talkingTables[i].transform.position.y - 0.4f),
                };
            }
            else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("03"))
            {
                activationAreas[i] = new Rect()
                {
                    size = new Vector2(0.75f, 0.75f),
                    center = new Vector2(talkingTables[i].transform.position.x - 0.7f * Mathf.Sign(talkingTables[i].transform.localScale.x), talkingTables[i].transform.position.y),
                };
            }
            else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("04"))
            {
                activationAreas[i] = new Rect()
                {
                    size = new Vector2(0.75f, 0.75f),
                    center = new Vector2(talkingTables[i].transform.position.x - 0.75f * Mathf.Sign(talkingTables[i].transform.localScale.x), talkingTables[i].transform.position.y - 0.5f),
                };
            }
        }

        while (gameObject.activeSelf)
        {            
            for (int i = 0; i < activationAreas.Length; i++)
            {
                // Triggers only while no balloon owned by this table is showing, so each table has
                // at most one quote at a time.
                if (activationAreas[i].Contains(playerCharacter.CharacterInput.FootPosition) && GameUI.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(talkingTables[i]) == null)
                {
                    Vector2 quoteOffset = Vector2.zero;

                    // The balloon offset follows the same suffix and mirroring. Most types pick
                    // one of two spots with a 50/50 roll, while "03" has a single spot.
                    if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("01"))
                    {
                        if (UnityEngine.Random.Range(0, 100) < 50)
                            quoteOffset = new Vector2(-0.4f * Mathf.Sign(talkingTables[i].transform.localScale.x), 0.85f);
                        else
                            quoteOffset = new Vector2(0.4f * Mathf.Sign(talkingTables[i].transform.localScale.x), 1.1f);
                    }
                    else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("02"))
                    {
                        if (UnityEngine.Random.Range(0, 100) < 50)
                            quoteOffset = new Vector2(-0.425f * Mathf.Sign(talkingTables[i].transform.localScale.x), 0.65f);
                        else
                            quoteOffset = new Vector2(0.5f * Mathf.Sign(talkingTables[i].transform.localScale.x), 1.15f);
                    }
                    else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("03"))
                        quoteOffset = new Vector2(0.55f * Mathf.Sign(talkingTables[i].transform.localScale.x), 1.3f);
                    else if (talkingTables[i].GetComponent<Animator>().runtimeAnimatorController.name.EndsWith("04"))
                    {
                        if (UnityEngine.Random.Range(0, 100) < 50)
                            quoteOffset = new Vector2(-0.4f * Mathf.Sign(talkingTables[i].transform.localScale.x), 0.85f);
                        else
                            quoteOffset = new Vector2(0.5f * Mathf.Sign(talkingTables[i].transform.localScale.x), 0.75f);
                    }

                    // Random.Range with ints excludes the maximum, so this picks 2 to 6 and builds
                    // the IDs "-02" through "-06".
                    string quoteID = "sceneScript_e1_lc_1b_carcere-0" + UnityEngine.Random.Range(2, 7);
                    GameUI.instance.root_Conversations.ShowCharacterQuote(talkingTables[i],
                        quoteOffset,
                        quoteOffset + Vector2.down * 0.25f,
                        I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + quoteID),
                        3f,
                        null);

                    // This pause sits inside the per-table loop, so when the player stands near
                    // several tables their quotes come out half a second apart instead of all at
                    // once.
                    yield return new WaitForSeconds(0.5f);
                }
            }

            yield return null;
        }
    }

    private IEnumerator CounterApproach()
    {
        // The zone is 1 × 1.1 units, centred half a unit right of the counter foot area's left
        // edge and 0.6 below that area's vertical centre, so it sits in front of the counter.
        Rect activationArea = new Rect()
        {
            size = new Vector2(1f, 1.1f),
            center = new Vector2(scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min.x + 0.5f, scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.center.y - 0.6f)
        };

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))       
            yield return null;
        
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        yield return new WaitForSeconds(0.75f);

        // Foot collision is turned off so the player can walk to a point just below the counter's
        // foot area. The target is 0.5 right of the area's lower-left corner, lowered by 1.15 foot
        // radii.
        playerCharacter.CharacterInput.EnableFootCollision(false);
        bool wait = true;
        GoTo(playerCharacter, (Vector2)scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min + new Vector2(0.5f, -playerCharacter.CharacterInput.FootRadius * 1.15f),
            true, 4,
            () => { wait = false; });

        // Stops waiting when GoTo reports arrival or when the feet reach the foot area's bottom
        // edge, whichever happens first. Collision is then turned back on and any leftover input
        // is cleared.
        while (wait && playerCharacter.CharacterInput.FootPosition.y < scriptedObjects["counter"].GetComponent<MapObject>().footArea.bounds.min.y)
            yield return null;
        playerCharacter.CharacterInput.EnableFootCollision(true);
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;

        yield return new WaitForSeconds(0.5f);
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2f);
        GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["cook"],
            Vector2.up * 0.75f,
            Vector2.zero,
            I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_1b_carcere-01"),
            3f,
            null);

        yield return new WaitForSeconds(0.75f);

        scriptedObjects["cook"].GetComponent<Animator>().Play("Animation 1", 0, 0f);
        // After the cook's quote, the cook's "Animation 1" restarts from time 0 and the player
        // switches to the tray animator override.
        playerCharacter.ChangeAnimatorController(char01_jail_trayController);

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    public AnimatorOverrideController char01_jail_trayController;

    private IEnumerator InmateTalk()
    {
        // Fixed zone spanning x 1.67 to 3.57 and y -1.205 to -0.205. It is also copied into
        // debugArea.
        Rect activationArea = new Rect()
        {
            size = new Vector2(1.9f, 1f),
            center = new Vector2(2.62f, -0.705f)
        };

        debugArea = activationArea;

        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
            yield return null;

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool wait = true;
        // Walks the player to (3.47, -1.055), 0.1 inside the right edge and 0.35 below the centre,
        // then sets a looking direction of 0 before the five-line exchange.
        GoTo(playerCharacter, new Vector2(activationArea.max.x - 0.1f, activationArea.center.y - 0.35f),
            true, 2,
            () => { wait = false; });

        while (wait)
            yield return null;

        playerCharacter.CharacterInput.SetLookingDirection(0f);

        wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "inmate01",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-07",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-08",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "inmate02",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-09",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "inmate01",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-10",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_1b_carcere-11",
            },
        },
        () => { wait = false; },
        false,
        false);

        while (wait)
            yield return null;
    }

    /// <summary>
    /// Holds the player in scripted mode, fades to solid black over 0.5, and loads the next level
    /// after 4 seconds. Control is not restored, because the scene is being replaced.
    /// </summary>
    private IEnumerator FadeOut()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
        yield return new WaitForSeconds(4f);
        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, false);
    }
    #endregion
}
