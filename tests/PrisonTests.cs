// Tests: the prison chapter's yard (e1_lc_3_carcere), through the start's foot scene.
using UnityEngine;
using Xunit;

/// <summary>
/// The yard's knife fight waits for the knife: it falls in the middle of the yard 15 s into the fight, and the fight
/// ends once the player has drawn it. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class PrisonTests
{
    [Fact]
    public void Yard_TheKnifeFallsOnThePlayer_AndDrawingItEndsTheFight()
    {
        Start.Fresh();
        Start.ForgetProgress();
        // A retry from the checkpoint the yard saves once its door is shut: the fight starts at once. The player stands
        // where the knife falls; the inmates' stabs are not what this is about.
        FootSceneInitializer.SaveCheckpoint(new Vector3(0f, -1.65f, 0f), 1);
        GameCharacter player = Start.FootScene("e1_lc_3_carcere").GetComponent<GameCharacter>();
        player.Health.Invulnerable = true;
        Start.Step(16 * 60);
        Assert.Equal("knife", player.CharacterInput.WeaponData.name);

        // A step draws it (the weapon layer takes over from the unarmed one): the guard's closing line.
        Start.Type("axis Horizontal 1", "wait 30", "axis Horizontal 0", "wait 180");
        Start.ForgetProgress();

        Assert.True(player.CharacterInput.GunDrawn);
        Assert.Equal(CharacterInput.ControllerMode.ScriptControlled, player.CharacterInput.currentMode);
        Assert.True(Object.FindObjectOfType<MotionComicRPGConvo>().rightRoot.gameObject.activeSelf);
    }

    [Fact]
    public void Cells_TheToiletWarpOpens_OnlyOnceThePlayerIsAtTheGreenDoor()
    {
        Start.Fresh();
        Start.ForgetProgress();
        GameObject player = Start.FootScene("e1_lc_intro0_carcere");
        Start.Step(60);
        GameObject warp = Object.FindObjectOfType<MapRenderer>().areasRoot.transform.Find("toiletDoor").gameObject;
        Assert.False(warp.activeSelf);

        // Submit closes the inmates' talk; then, under the green door (x -2), a step up opens it.
        CharacterInput input = player.GetComponent<CharacterInput>();
        for (int line = 0; line < 20 && input.currentMode != CharacterInput.ControllerMode.HumanPlayer; line++)
            Start.Type("press Submit", "wait 20", "release Submit", "wait 20");
        Assert.False(warp.activeSelf);
        player.transform.position = new Vector3(-2f, 0.5f, 0f);
        Start.Type("axis Vertical 1", "wait 120");
        Assert.True(warp.activeSelf);
    }
}
