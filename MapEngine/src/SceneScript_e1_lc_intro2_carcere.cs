/*
 * Arrest scene script that ends the sequence. Start runs PoliceArrest, Outro and FinalMotionComic
 * in order, then fades to black and loads the next level. PoliceArrest places the player, puts the
 * player and three policemen in scripted mode, has policeman1 draw and aim, moves the camera and
 * plays a five-line conversation. Outro then steers everyone frame by frame according to how far
 * the player's feet are below policeman1's starting foot height. It ends once the player is more
 * than 2.25 below it.
 */
using UnityEngine;
using System.Collections.Generic;

public class SceneScript_e1_lc_intro2_carcere : SceneScript 
{
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    private System.Collections.IEnumerator Start()
    { 
        yield return Initialize(Globals.SceneType.FootScene); 
        base.StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 3));

        yield return PoliceArrest();
        yield return Outro();
        yield return FinalMotionComic();

        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.4f);
        // The 2.25 s wait lets the overlay show before LoadLevel switches scenes.
        yield return new WaitForSeconds(2.25f);
        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor, true, true);
    }

    override protected System.Collections.IEnumerator InitialSetup ()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        // PoliceArrest and Outro index scriptedCharacters by these same names.
        FindObjectsByName(new string[]{"policeman1", "policeman2", "policeman3"});

        yield return null;  
    }

    private System.Collections.IEnumerator PoliceArrest()
    {
        // Teleports the player to a fixed spot and keeps the current z.
        playerObject.transform.position = new Vector3(1.265625f, 3.34375f, playerObject.transform.position.z);

        scriptedCharacters["policeman1"].CharacterInput.SwitchToScriptedMode();
        scriptedCharacters["policeman2"].CharacterInput.SwitchToScriptedMode();
        scriptedCharacters["policeman3"].CharacterInput.SwitchToScriptedMode();

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);

        // Draws only when the gun is not already out, so an already-drawn gun is left as it is.
        if (!scriptedCharacters["policeman1"].CharacterInput.GunDrawn)
        { 
            scriptedCharacters["policeman1"].CharacterInput.DrawGun();
        }

        scriptedCharacters["policeman1"].CharacterInput.SetAimTarget(playerCharacter.transform);
        scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(Mathf.PI * 0.25f, false);

        // Keeps the camera's x and targets a y 60% of the way from the player toward policeman1.
        // Example: player y 3.34375 and policeman1 y 1.34375 give 3.34375 − 0.6 × 2 = 2.14375.
        MoveCamera(new Vector2(mapEngine.MapCamera.transform.position.x, playerObject.transform.position.y - Mathf.Abs(playerObject.transform.position.y - scriptedCharacters["policeman1"].transform.position.y)*0.6f), 1f, null, 3f);
        bool waitConvo = true;
        this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
            {   new MotionComicRPGConvo.RPGCOnvoData(){left=false, portraitID = "policeman02", localizedTextID = "sceneScript_e1_lc_intro2_carcere-00"}
            ,   new MotionComicRPGConvo.RPGCOnvoData(){left=true, portraitID = "piero", localizedTextID = "sceneScript_e1_lc_intro2_carcere-01"}
            ,   new MotionComicRPGConvo.RPGCOnvoData(){left=false, portraitID = "policeman01", localizedTextID = "sceneScript_e1_lc_intro2_carcere-02"}
            ,   new MotionComicRPGConvo.RPGCOnvoData(){left=true, portraitID = "piero", localizedTextID = "sceneScript_e1_lc_intro2_carcere-03"}
            ,   new MotionComicRPGConvo.RPGCOnvoData(){left=false, portraitID = "policeman01", localizedTextID = "sceneScript_e1_lc_intro2_carcere-04"}
            }, 
            () =>{waitConvo = false;} );
        while (waitConvo)
        {
            yield return null;
        }
    }

    private System.Collections.IEnumerator Outro()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        bool finished = false;
        // Sampled once, so the movement bands below stay fixed while policeman1 moves.
        float refPos = scriptedCharacters["policeman1"].CharacterInput.FootPosition.y;
        scriptedCharacters["policeman3"].CharacterInput.SetLookingDirection(Mathf.PI * 0.5f, false);
        while (!finished)
        { 
            // First band: above the reference height, the player walks straight down at 0.375 (0.5
            // × 0.75).
            if (playerCharacter.CharacterInput.FootPosition.y > refPos)
            { 
                playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f * 0.75f;
                playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);

            }
            else if (playerCharacter.CharacterInput.FootPosition.y > refPos - 0.25f)
            { 
                // Second band, down to 0.25 below the reference: the player moves diagonally
                // down-left, with axis length about 0.53, faster than the straight walk.
                playerCharacter.CharacterInput.currentAxis = new Vector2(-1, -1) * 0.5f * 0.75f;
                playerCharacter.CharacterInput.SetLookingDirection(5.4977875f, false);
                // policeman2 drifts left-down only while he is still to the right of the player.
                if (scriptedCharacters["policeman2"].transform.position.x > playerCharacter.transform.position.x)
                {
                    scriptedCharacters["policeman2"].CharacterInput.currentAxis = new Vector2(-1, -0.5f) * 0.5f * 0.75f;
                }
            }
            else if (playerCharacter.CharacterInput.FootPosition.y > refPos - 2.25f)
            {
                // Third band, down to 2.25 below the reference: the player walks straight down
                // again while the policemen start to follow.
                playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f * 0.75f;
                playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
                // The enabled check keeps EnableCameraCursorTarget from being called again every
                // frame.
                if (!playerObject.GetComponent<CameraTarget>().enabled)
                {
                    EnableCameraCursorTarget(true);
                }
                if (scriptedCharacters["policeman2"].transform.position.x > playerCharacter.transform.position.x)
                {
                    scriptedCharacters["policeman2"].CharacterInput.currentAxis = new Vector2(-1, -0.5f) * 0.5f * 0.75f;
                }
                else
                {
                    scriptedCharacters["policeman2"].CharacterInput.currentAxis = new Vector2(0, -1) * 0.5f * 0.75f;
                    scriptedCharacters["policeman2"].CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
                }
                // The GunDrawn condition makes the holster-and-follow happen once, when the player
                // is more than 1 below policeman1.
                if (playerCharacter.CharacterInput.FootPosition.y < scriptedCharacters["policeman1"].CharacterInput.FootPosition.y - 1 && scriptedCharacters["policeman1"].CharacterInput.GunDrawn)
                {
                    scriptedCharacters["policeman1"].CharacterInput.HolsterGun();
                    scriptedCharacters["policeman1"].CharacterInput.currentAxis = new Vector2(0, -1) * 0.5f * 0.75f;
                    scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
                }
                // policeman3 starts walking down once the player's feet drop below his foot height
                // plus 0.8.
                if (playerCharacter.CharacterInput.FootPosition.y < scriptedCharacters["policeman3"].CharacterInput.FootPosition.y + 0.8f)
                {
                    scriptedCharacters["policeman3"].CharacterInput.currentAxis = new Vector2(0, -1) * 0.5f * 0.75f;
                    scriptedCharacters["policeman3"].CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
                }
            }
            else
            { 
                // Below the last band the loop ends after this frame's aim update.
                finished = true;
            }

            // While policeman1 holds a drawn gun and is not mid-draw, he re-aims every frame;
            // Atan2 of the offset gives the angle to the player, e.g. −π/2 when the player is
            // straight below.
            if (scriptedCharacters["policeman1"].CharacterInput.GunDrawn && !scriptedCharacters["policeman1"].CharacterInput.IsDrawingGun)
            {
                scriptedCharacters["policeman1"].CharacterInput.SetAimTarget(playerCharacter.transform);
                scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(Mathf.Atan2((this.playerObject.transform.position - scriptedCharacters["policeman1"].transform.position).y, (this.playerObject.transform.position - scriptedCharacters["policeman1"].transform.position).x), false);
            }
            yield return null;
        }
    }

    private System.Collections.IEnumerator FinalMotionComic()
    { 
        // Darkens with an overlay and waits 2.5 s; Start then shows its own black overlay before
        // loading.
        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.6f);
        yield return new WaitForSeconds(2.5f);
    }
}
