/*
 * Opening cell scene script. After the base Initialize, Start launches three coroutines side by
 * side: a level-skip listener, the opening conversation and a watcher for the green door.
 * InitialSetup locks the gun, forces walking, looks up the two chatting characters and hides the
 * toilet warp zone. DoorApproach reveals that zone once the player stands at the door.
 * InitialConvo holds the player in scripted mode until both dialogue boxes and the two overhead
 * quotes are done.
 */
using UnityEngine;
using System.Collections.Generic;

public class SceneScript_e1_lc_intro0_carcere : SceneScript 
{
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    private System.Collections.IEnumerator Start()
    { 
        yield return Initialize(Globals.SceneType.FootScene); 
        base.StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 3));
        // Started rather than yielded, so the conversation and the door watcher run at the same
        // time.
        StartCoroutine(InitialConvo());
        base.StartCoroutine(DoorApproach());
    }

    override protected System.Collections.IEnumerator InitialSetup ()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        // InitialConvo indexes scriptedObjects with these two names directly.
        FindObjectsByName(new string[]{"chatGuy1", "chatGuy2"});

        // Hidden until DoorApproach re-enables it through EnableWarpZone.
        this.FindWarpZone("toiletDoor").gameObject.SetActive(false);
        yield return null;  
    }

    private System.Collections.IEnumerator InitialConvo()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        // π is the -x direction in the same angle convention that Atan2 uses elsewhere in these
        // scripts.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);

        // Restarting Idle at time 0, waiting a frame and then disabling the Animator freezes
        // chatGuy2 on the first idle pose.
        scriptedObjects["chatGuy2"].GetComponent<Animator>().Play("Idle", 0, 0);
        yield return null;  //Let's the animation bump above reset.
        scriptedObjects["chatGuy2"].GetComponent<Animator>().enabled = false;

        // The Show completion callback clears this flag, and the loop below polls it once per
        // frame.
        bool wait = true;
        this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        { 
            new MotionComicRPGConvo.RPGCOnvoData 
            { 
                left = true, 
                portraitID = "piero", 
                localizedTextID = "sceneScript_e1_lc_intro0_carcere-00" 
            }
        }, 
        () => 
        {
            wait = false;
        });
        while (wait)
        { 
            yield return null;  
        }

        yield return new WaitForSeconds(0.5f);

        // The 1.75 s quote is followed by a 2 s wait, so this bubble is gone before chatGuy2's
        // quote appears.
        GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["chatGuy1"],   
                new Vector2(0, 0.7f), 
                    Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_intro0_carcere-02"), 1.75f);

        yield return new WaitForSeconds(2);

        // chatGuy2 animates only while his 3 s quote shows; the 3.25 s wait covers it before he is
        // frozen again.
        scriptedObjects["chatGuy2"].GetComponent<Animator>().enabled = true;
        GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["chatGuy2"],   
                new Vector2(0, 0.7f), 
                    Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_lc_intro0_carcere-03"), 3f);

        yield return new WaitForSeconds(3.25f);

        scriptedObjects["chatGuy2"].GetComponent<Animator>().Play("Idle", 0, 0);
        yield return null;  //Let's the animation bump above reset.
        scriptedObjects["chatGuy2"].GetComponent<Animator>().enabled = false;

        wait = true;
        this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        { 
            new MotionComicRPGConvo.RPGCOnvoData 
            { 
                left = true, 
                portraitID = "piero", 
                localizedTextID = "sceneScript_e1_lc_intro0_carcere-01" 
            }
        },
        () => 
        {
            wait = false;
        });
        while (wait)
        { 
            yield return null;  
        }
        // Looking up (π/2) turns the player toward the door before control is given back.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f, false);
        playerCharacter.CharacterInput.RestoreFromScriptedMode();

        // Camera cursor targeting is turned on only after the conversation hands control back.
        EnableCameraCursorTarget(true);
    }

    private System.Collections.IEnumerator DoorApproach()
    { 
        // The door is looked up lazily. If it still is not found, the whole watcher is skipped and
        // the toilet warp zone stays hidden.
        if (!scriptedObjects.ContainsKey("greenDoor"))
        {
            FindObjectByName("greenDoor", "greenDoor");
        }

        if (scriptedObjects.ContainsKey("greenDoor"))
        {
            // Waits until the player is within 0.2 of the door horizontally and no more than 0.35
            // below it. Example: with the door at (4, 2), the player needs y ≥ 1.65 and x in [3.8,
            // 4.2].
            while (playerCharacter.transform.position.y < scriptedObjects["greenDoor"].transform.position.y - 0.35f
            || playerCharacter.transform.position.x < scriptedObjects["greenDoor"].transform.position.x - 0.2f
            || playerCharacter.transform.position.x > scriptedObjects["greenDoor"].transform.position.x + 0.2f)
            { 
                yield return null;
            }

            // Hiding the door object stands for opening it; the sound plays at the door's position
            // before the warp zone behind it is enabled.
            scriptedObjects["greenDoor"].gameObject.SetActive(false);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["greenDoor"].transform.position);
            EnableWarpZone("toiletDoor", true);
        }
    }
}
