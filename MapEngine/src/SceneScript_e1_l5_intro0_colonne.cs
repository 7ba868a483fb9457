/*
 * Runs the intro scene on foot: it locks the player's gun, forces walking and starts a skip
 * listener for nextLevelDescriptor. It then plays a two-line conversation in scripted mode.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using MotionComic;
public class SceneScript_e1_l5_intro0_colonne : SceneScript
{
    IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.FootScene);

        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor, 6));

        yield return IntroConvo();
    }

    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();

        playerCharacter.CharacterInput.ForceWalk = true;

        yield return null;
    }

    /// <summary>
    /// Player input is held in scripted mode until the close callback clears waitConvo, then
    /// restored.
    /// </summary>
    IEnumerator IntroConvo()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        bool waitConvo = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l5_intro0_colonne-00" },
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l5_intro0_colonne-01" } }, delegate
            {
                waitConvo = false;
            }, false, false, 0f);

        while(waitConvo)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }
}
