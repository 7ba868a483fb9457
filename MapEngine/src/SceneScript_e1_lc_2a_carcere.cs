/*
 * Runs a prison visit scene. After setup, a guard patrols in a background coroutine while the main
 * line waits for the player to reach either side of the seating prop, plays the prop's sit-down
 * animation, runs the visit conversation, then fades out and loads nextLevelDescriptor.
 * InitialSetup creates sitsProp, and VisitApproach depends on it for trigger zones, hint balloons
 * and animation, so setup must finish first, as Initialize ensures in Start.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_lc_2a_carcere : SceneScript
{
    #region Enumerators and Constructors:
    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);           
        StartCoroutine(GuardsWalk());

        yield return VisitApproach();
        yield return VisitTalk();

        yield return FadeOut();
    }

    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
    }

    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        // Makes every enemy-tagged object passive: it is untagged, its AI is stopped or set to
        // Idle, and its mass is made effectively infinite so the player cannot push it.
        foreach (GameObject enemy in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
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

        // Both warp zones are disabled, so the scene can end only through FadeOut.
        FindWarpZone("entryPoint").gameObject.SetActive(false);
        FindWarpZone("exitPoint").gameObject.SetActive(false);
        mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.33f);

        // The prop is spawned under the map's object root at PROP_POSITION, and VisitApproach
        // builds its zones relative to that same position.
        sitsProp = Instantiate(char01_jail_sitsdownProp, PROP_POSITION, Quaternion.identity, mapEngine.objectsRoot.transform);
        yield return null;
    }
    #endregion

    #region Private details:
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    private MapObjectBehaviour sitsProp;
    public MapObjectBehaviour char01_jail_sitsdownProp;

    /// <summary>
    /// A Vector3 assigned to a Vector2 drops z, leaving (-0.5, -0.5).
    /// </summary>
    private Vector2 PROP_POSITION = new Vector3(-0.5f, -0.5f);

    /// <summary>
    /// If no guard is found, the coroutine ends at once. Otherwise the guard is slowed to 75% speed
    /// and stops colliding with the player. The starting foot position is recorded as the point it
    /// returns to.
    /// </summary>
    private IEnumerator GuardsWalk()
    {
        GameObject guard = FindObjectByName("walkingGuard", "walkingGuard");
        if (guard != null)
        {
            CharacterInput guardChara = guard.GetComponent<CharacterInput>();
            guardChara.speed *= 0.75f;
            var footPosition = guardChara.FootPosition;
            guardChara.IgnoreCollision(playerCharacter.CharacterInput, true);
            
            while (gameObject.activeSelf)
            {
                // The guard steps right 2 units at a time, then pauses 6 seconds facing π/2. It
                // keeps stepping while one more step would end more than 2 units inside the
                // background's right edge. For example, with that edge at 8 and a start at 0, the
                // guard walks to 2, then to 4. At about 4, 6 < 6 fails, so the guard walks back to
                // its start and pauses 4 seconds.
                if (guardChara.transform.position.x + 2f < mapEngine.backgroundBounds.bounds.max.x - 2f)
                {                  
                    float target = guardChara.transform.position.x + 2f;
                    while (guardChara.transform.position.x < target)
                    {
                        guardChara.currentAxis = Vector2.right * 0.5f;
                        yield return null;
                    }

                    guardChara.currentAxis = Vector2.zero;
                    guardChara.SetLookingDirection(Mathf.PI / 2f);
                    yield return new WaitForSeconds(6f);
                }
                else
                {
                    while (guardChara.transform.position.x > footPosition.x)
                    {
                        guardChara.currentAxis = Vector2.left * 0.5f;
                        yield return null;
                    }

                    guardChara.currentAxis = Vector2.zero;
                    guardChara.SetLookingDirection(Mathf.PI / 2f);
                    yield return new WaitForSeconds(4f);
                }
            }
        }
    }

    private IEnumerator VisitApproach()
    {
        // The two seats are 0.55 × 0.75 zones either side of the prop. The right zone is centred
        // at (0, -0.7) and the left zone at (-1, -0.7).
        Rect activationArea_R = new Rect()
        {
            size = new Vector2(0.55f, 0.75f),
            center = PROP_POSITION + new Vector2(0.5f, -0.2f)
        };

        Rect activationArea_L = new Rect()
        {
            size = new Vector2(0.55f, 0.75f),
            center = PROP_POSITION + new Vector2(-0.5f, -0.2f)
        };

        // The timer starts at 3.5 and only advances while a point 1.25 above the prop is inside
        // the camera view, so the first hint balloon appears after about 0.5 visible seconds.
        // Resetting to -5 after each balloon spaces later ones about 9 visible seconds apart. If a
        // balloon is already showing, the timer stays above 4 and the code retries every frame.
        float quoteTimer = 3.5f;
        while (!activationArea_R.Contains(playerCharacter.CharacterInput.FootPosition) && !activationArea_L.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            if (quoteTimer > 4f)
            {
                if (GameUI.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(sitsProp.gameObject) == null)
                {
                    GameUI.instance.root_Conversations.ShowCharacterQuote(sitsProp.gameObject,
                        Vector2.up * 1.85f,
                        Vector2.zero,
                        I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_2a_carcere-06"),
                        3f,
                        null);

                    quoteTimer = -5f;
                }
            }
            else
            {
                Bounds camBounds = GraphicsHelper.OrthographicBounds(mapEngine.MapCamera);
                if (camBounds.Contains(new Vector3(PROP_POSITION.x, PROP_POSITION.y + 1.25f, mapEngine.MapCamera.transform.position.z)))
                    quoteTimer += Time.deltaTime;
            }
            
            yield return null;
        }
        
        Vector2 target;
        // The seat target is just inside the zone's inner edge. On the right this is (-0.245,
        // -0.755). Choosing the left seat also mirrors the prop through a negative x scale.
        if (activationArea_R.Contains(playerCharacter.CharacterInput.FootPosition))
            target = new Vector2(activationArea_R.min.x + 0.03f, activationArea_R.center.y - 0.055f);
        else
        {
            target = new Vector2(activationArea_L.max.x - 0.03f, activationArea_L.center.y - 0.055f);
            sitsProp.transform.localScale = new Vector3(-1f, 1f, 1f);
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Foot collision is turned off for the walk onto the seat and is not turned back on later
        // in this method.
        playerCharacter.CharacterInput.EnableFootCollision(false);
        bool wait = true;
        GoTo(playerCharacter, target,
            true, 2,
            () => { wait = false; });

        while (wait)
            yield return null;

        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI / 2f);

        // Starts the prop's one-shot animation. Once state OneShot1 is at least 10% through, the
        // player object is hidden and the camera cursor target is switched off. The method then
        // waits for the PermanentSprite state before clearing all balloons.
        sitsProp.GetComponent<Animator>().enabled = true;
        sitsProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        sitsProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        while (sitsProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.OneShot1 || sitsProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime < 0.1f)
            yield return null;

        EnableCameraCursorTarget(false, false);
        playerCharacter.gameObject.SetActive(false);

        while (sitsProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
            yield return null;

        GameUI.instance.root_Conversations.ClearAllBalloons();
    }

    private IEnumerator VisitTalk()
    {
        // Plays the six-line conversation and waits for its completion callback before control is
        // restored.
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool waitConvo = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "pieroMother",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-00",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-01",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "pieroMother",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-02",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-03",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = false,
                portraitID = "pieroMother",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-07",
            },
            new MotionComicRPGConvo.RPGCOnvoData()
            {
                left = true,
                portraitID = "piero_jail",
                localizedTextID = "sceneScript_e1_lc_2a_carcere-08",
            },
        },
        () => { waitConvo = false; },
        false,
        false);

        while (waitConvo)
            yield return null;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    /// <summary>
    /// Fades to black over 0.5 and loads the next level after 3 seconds, passing true as the third
    /// argument where the canteen scene passes false.
    /// </summary>
    private IEnumerator FadeOut()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
        yield return new WaitForSeconds(3f);
        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, false, true);
    }
    #endregion
}
