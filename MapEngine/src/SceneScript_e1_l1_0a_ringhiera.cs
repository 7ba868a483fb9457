/*
 * A scripted on-foot encounter with the object registered as "chinese" runs once when the scene
 * starts. Start awaits Initialize, then ChineseApproach, then ChineseConvo, and re-enables the
 * exit warp zone only after both finish. ChineseApproach waits for the player's feet to enter a
 * box below the character, walks the player into place and points the camera at the character.
 * ChineseConvo chains conversation boxes, scripted walks, animator changes, a screen flash and
 * shake, and a motion comic overlay. It then hands control back to the player. Each wait uses a
 * local flag that a completion callback clears while a loop polls it once per frame.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l1_0a_ringhiera : SceneScript
{
    /// <summary>
    /// Motion comic data passed to motionComic.Initialize in ChineseConvo; this class never assigns
    /// it.
    /// </summary>
    public MotionComic.MotionComicData chineseSpeechData;
    
    // -------------------------------------------- //

    IEnumerator Start ()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        yield return ChineseApproach();
        yield return StartCoroutine(ChineseConvo());

        FindWarpZone("exitPoint").gameObject.SetActive(true);
    }

    protected override IEnumerator InitialSetup()
    {
        // Neither the gun lock nor ForceWalk is reset anywhere in this class, so both stay in
        // force after the conversation returns control.
        ForcePlayerGunLock();

        playerCharacter.CharacterInput.ForceWalk = true;

        // Both coroutines index scriptedObjects["chinese"] directly and expect this lookup to have
        // filled it.
        FindObjectByName("chinese", "chinese");
        // The exit stays hidden until Start re-enables it after ChineseConvo ends.
        FindWarpZone("exitPoint").gameObject.SetActive(false);

        yield return null;
    }

    // -------------------------------------------- //

    IEnumerator ChineseApproach()
    {
        // Size is set before center on purpose: Rect's center setter keeps the size, while setting
        // size afterwards would keep xMin/yMin and move the center. With the character at (4, 2),
        // the box spans x 3.5–4.5 and y 0.9–1.4.
        Rect activationArea = new Rect() {
            size = new Vector2(1.0f, 0.5f),
            center = scriptedObjects["chinese"].transform.position + new Vector3(0.0f, -0.85f, 0.0f)
        };

        debugArea = activationArea;

        // Polled once per frame. The player's foot point, not the transform pivot, must land
        // inside the box.
        while(!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // The lambda captures this local. If GoTo never calls back, the loop below never ends and
        // the rest of the scene never runs.
        bool wait = true;
        GoTo(playerCharacter, (Vector2)activationArea.center + Vector2.right * 0.1f, true, 3.0f,
            () => {
                wait = false;
            }
        );

        while(wait)
        {
            yield return null;
        }

        // Angles follow the Atan2 convention used elsewhere, so PI/2 faces +y and 0 faces +x.
        playerCharacter.CharacterInput.SetLookingDirection((float)Mathf.PI * 0.5f);
        playerCharacter.CharacterInput.SetAimTarget((Vector2)scriptedObjects["chinese"].transform.position);

        // Cursor-driven camera targeting is off while the camera is held on the character. It is
        // only turned back on at the end of ChineseConvo.
        EnableCameraCursorTarget(false, false);
        mapEngine.SetTarget((Vector2)scriptedObjects["chinese"].transform.position);

        yield return new WaitForSeconds(0.75f);
    }

    // -------------------------------------------- //

    IEnumerator ChineseConvo()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        Animator cineseAnimator = scriptedObjects["chinese"].GetComponent<Animator>();

        bool wait = true;
        // Lines play in array order, and "left" chooses the speaker's side. The callback fires
        // once the whole batch is dismissed.
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = false,
                    portraitID = "cinese",
                    localizedTextID = "comic_lv01-encounter01_01-00"
                },
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "comic_lv01-encounter01_01-PieroSpeech-00"
                }
            },
            () => {
                wait = false;
            }
        );
        while(wait)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.25f);

        // PermanentOneShot is set before the trigger and stays on through the motion comic. It is
        // cleared just before LoopSelector is changed.
        cineseAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        cineseAnimator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);

        yield return new WaitForSeconds(1.0f);

        wait = true;
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = false,
                    portraitID = "cinese",
                    localizedTextID = "comic_lv01-encounter01_01-ChineseSpeech-00"
                }
            },
            () => {
                wait = false;
            }
        );
        while(wait)
        {
            yield return null;
        }

        wait = true;
        // The destination is 0.10 left of and 0.7 below the character's pivot.
        GoTo(playerCharacter, scriptedObjects["chinese"].transform.position + new Vector3(-0.10f, -0.7f, 0.0f), true, 2.0f,
            () => {
                wait = false;
            }
        );

        while(wait)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SetLookingDirection((float)Mathf.PI * 0.5f);

        yield return new WaitForSeconds(0.5f);

        wait = true;
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "sceneScript_e1_l1_0a_ringhiera-00"
                }
            },
            () => {
                wait = false;
            }
        );
        while(wait)
        {
            yield return null;
        }

        // The red flash and the camera shake start together, just before the overlay comic opens.
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.FlashScreen(new Color(1.0f, 0.0f, 0.0f, 1.0f), 2.0f);
        mapEngine.ShakeCamera(6, 4.0f);

        motionComic.rootObject.SetActive(true);
        motionComic.Initialize(chineseSpeechData, MotionComic.MotionComicController.MotionComicOnScreenMode.InGameOverlay, new Color(0.0f, 0.0f, 0.0f, 0.5f), true);
        // One frame passes before polling, and the loop ends only when something deactivates the
        // comic's root object.
        yield return null;

        while(motionComic.rootObject.activeSelf)
        {
            yield return null;
        }

        cineseAnimator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, false);
        cineseAnimator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

        playerCharacter.CharacterInput.SetLookingDirection(0.0f);

        // X comes from the foot position and Y from the transform. For example, foot x 3.0 and
        // transform y 2.0 give a target of (3.2, 1.6).
        float startX = playerCharacter.CharacterInput.FootPosition.x;

        wait = true;
        GoTo(playerCharacter, new Vector2(startX + 0.2f, playerCharacter.transform.position.y - 0.4f), true, 1.0f,
            () => {
                wait = false;
            }
        );

        while(wait)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SetLookingDirection((float)Mathf.PI * 0.5f);

        wait = true;
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = false,
                    portraitID = "cinese_wounded",
                    localizedTextID = "comic_lv01-encounter01_03-stab-00"
                },
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "comic_lv01-encounter01_03-stab-01"
                },
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = false,
                    portraitID = "cinese_wounded",
                    localizedTextID = "comic_lv01-encounter01_04"
                }
            },
            () => {
                wait = false;
            }
        );

        while(wait)
        {
            yield return null;
        }

        float startY = playerCharacter.CharacterInput.FootPosition.y;

        wait = true;
        // Moves straight down 0.55 from the current foot height, keeping the transform's x.
        GoTo(playerCharacter, new Vector2(playerCharacter.transform.position.x, startY - 0.55f), true, 2.0f,
            () => {
                wait = false;
            }
        );
        while(wait)
        {
            yield return null;
        }

        wait = true;
        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "comic_lv01-encounter01_04-stab"
                }
            },
            () => {
                wait = false;
            }
        );
        while(wait)
        {
            yield return null;
        }

        // Restores both camera cursor targeting and player input together, which is the only point
        // where the player regains control.
        EnableCameraCursorTarget(true, false);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }
}
