/*
 * Bathroom scene script. Start runs in sequence: Initialize, then a level-skip listener in
 * parallel, then waiting at the bathroom door, then the scripted bath scene, and only then enables
 * the exit warp zone. InitialSetup disables door2's solid and foot areas, shows its last animation
 * frame and hides the exit. BathScene plays the door frames backward and then forward around a
 * toilet sound, then walks the player a little downward before returning control.
 */
using UnityEngine;
using System.Collections.Generic;

public class SceneScript_e1_lc_intro1_carcere : SceneScript 
{
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;
    /// <summary>
    /// Must hold at least one sprite, since InitialSetup and BathScene index Length - 1. The scene
    /// starts and ends on the last frame.
    /// </summary>
    public Sprite[] doorHitAnimatioFrames;

    private System.Collections.IEnumerator Start()
    { 
        yield return Initialize(Globals.SceneType.FootScene); 
        base.StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 3));

        yield return BathApproach();
        yield return BathScene();

        this.FindWarpZone("exitPoint").gameObject.SetActive(true);
    }

    override protected System.Collections.IEnumerator InitialSetup ()
    {
        ForcePlayerGunLock();
        playerCharacter.CharacterInput.ForceWalk = true;

        FindObjectsByName(new string[]{"door2", "door3"});

        // Both areas of door2 stay disabled for the rest of the scene.
        scriptedObjects["door2"].GetComponent<MapObject>().solidArea.enabled = false;
        scriptedObjects["door2"].GetComponent<MapObject>().footArea.enabled = false;
        scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = doorHitAnimatioFrames[doorHitAnimatioFrames.Length-1];

        this.FindWarpZone("exitPoint").gameObject.SetActive(false);
        yield return null;  
    }

    private System.Collections.IEnumerator BathApproach()
    {
        // A 0.5 × 0.9 rectangle centred 0.15 below door2. Example: with the door at (2, 5), it
        // spans x 1.75–2.25 and y 4.4–5.3.
        Rect activationArea = new Rect();
        activationArea.size = new Vector2(0.5f,0.9f);
        activationArea.center = scriptedObjects["door2"].transform.position + new Vector3(0,-0.15f,0);
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            yield return null;
        }
    }

    private System.Collections.IEnumerator BathScene()
    {
        // Lowered for the scene and set back to 0 before the walk-out.
        playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = -0.25f;

        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f, false);

        yield return new WaitForSeconds(1);

        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["door2"].transform.position);
        // Three end-of-frame waits per sprite hold each sprite for three rendered frames, so six
        // sprites take about eighteen frames.
        for (int i = doorHitAnimatioFrames.Length-1; i >= 0; i--)
        {
            scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = doorHitAnimatioFrames[i];
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(3);

        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_TOILET);

        yield return new WaitForSeconds(2);

        // 1.5π is the -y direction in the Atan2 angle convention.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
        AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, scriptedObjects["door2"].transform.position);
        for (int i = 0; i <= doorHitAnimatioFrames.Length-1; i++)
        {
            scriptedObjects["door2"].GetComponent<SpriteRenderer>().sprite = doorHitAnimatioFrames[i];
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(0.75f);

        playerCharacter.GetComponent<MapObjectBehaviour>().heightOffset = 0f;
        
        // Pushes the player down at half axis until the feet move 0.2 units or one second passes;
        // the time cap ends the loop even if movement is blocked.
        float startY = playerCharacter.CharacterInput.FootPosition.y;
        float elapsed = 0f;
        while (Mathf.Abs(playerCharacter.CharacterInput.FootPosition.y - startY) < 0.2f && elapsed < 1f)
        {
            playerCharacter.CharacterInput.currentAxis = Vector2.down * 0.5f;
            yield return null;
            elapsed += Time.deltaTime;
        }
        // The axis is zeroed before control returns, so the scripted push does not carry over into
        // player input.
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }
}
