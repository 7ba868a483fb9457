/*
 * Runs a walking scene: the player walks up to a spawned character, the two face each other, a
 * conversation plays, the screen fades, and the next level loads. Start runs LuciaApproach,
 * LuciaConvo and WaitExit one after another, while a skip listener runs alongside and can load a
 * different level. InitialSetup must have spawned lucia before these steps run, because they all
 * read her position.
 */
using System.Collections;
using FMODUnity;
using static UI_LevelSelector;
using UnityEngine;

public class SceneScript_e1_l7_intro0_duomo : SceneScript
{
    public LevelLoaderDescription nextLevelDescriptor_skip;
    public LevelLoaderDescription nextLevelDescriptor_flow;

    private GameCharacter lucia;

    private IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        // Runs in parallel with the scripted steps below and uses the skip descriptor instead of
        // the flow one.
        StartCoroutine(ListenForLevelSkip(nextLevelDescriptor_skip, 8));

        yield return LuciaApproach();

        yield return LuciaConvo();

        yield return WaitExit();

        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor_flow, false);
    }

    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();

        // Walking is forced, so the player can only approach at walking pace.
        playerCharacter.CharacterInput.ForceWalk = true;

        lucia = SpawnSingleCharacter("luciaSpawner", "lucia", Globals.TagDictionary.UNTAGGED);
        // In scripted mode she stays where she spawned, so the approach check has a fixed target.
        lucia.CharacterInput.SwitchToScriptedMode();

        yield return null;
    }

    IEnumerator LuciaApproach()
    {
        // Polled every frame until the two foot positions are no more than 1 unit apart.
        while((playerCharacter.CharacterInput.FootPosition - lucia.CharacterInput.FootPosition).magnitude > 1)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.SwitchToScriptedMode();

        // Atan2 of the difference in positions gives each character's facing angle toward the
        // other, in radians.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.Atan2(lucia.gameObject.transform.position.y - playerObject.transform.position.y, lucia.gameObject.transform.position.x - playerObject.transform.position.x));
        lucia.CharacterInput.SetLookingDirection(Mathf.Atan2(playerObject.transform.position.y - lucia.gameObject.transform.position.y, playerObject.transform.position.x - lucia.gameObject.transform.position.x));
    }

    IEnumerator LuciaConvo()
    {
        yield return new WaitForSeconds(0.25f);

        bool wait = true;

        // The camera target is 0.5 units from the player toward lucia, moved another 0.5 down when
        // the player's y is at least -1; the callback ends the wait loop below.
        MoveCamera(playerCharacter.transform.position + (lucia.transform.position - playerCharacter.transform.position).normalized * 0.5f + (playerCharacter.transform.position.y >= -1f ? Vector3.down * 0.5f : Vector3.zero), 1, ()=>
          {
              wait = false;
          }, 3);

        while(wait)
        {
            yield return null;
        }

        // The flag is reused for the conversation callback, so it must be set back to true first.
        wait = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = true,
                portraitID ="piero",
                localizedTextID = "sceneScript_e1_l7_intro0_duomo-00"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="lucia",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-01"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-02"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="lucia",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-03"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-04"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="lucia",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-05"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-06"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = false,
				portraitID ="lucia",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-07"
			},
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-08"
			},
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID ="lucia",
                localizedTextID = "sceneScript_e1_l7_intro0_duomo-09"
            },
			new MotionComicRPGConvo.RPGCOnvoData
			{
				left = true,
				portraitID ="piero",
				localizedTextID = "sceneScript_e1_l7_intro0_duomo-10"
			},
		},
		() =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }
    }

    IEnumerator WaitExit()
    {
        // Taking control away from the player stops movement during the 0.5-second fade to black
        // and the 2-second wait.
        playerCharacter.CharacterInput.SwitchToScriptedMode();
		SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 0.5f);
		yield return new WaitForSeconds(2);
    }
}
