// Tests: the cathedral chapter's roof (e1_l7_2_duomo), the story's last level, through the start's foot scene.
using SessionManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The roof's standoff: once the script hands the player his gun, a shot at tony within its four seconds saves the
/// story's completion and loads the closing credits. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class CathedralTests
{
    [Fact]
    public void Roof_TheShotAtTonyInTheStandoff_EndsTheStory()
    {
        Start.Fresh();
        Start.ForgetProgress();
        GameFlow.StartNewGame();
        CharacterInput player = Start.FootScene("e1_l7_2_duomo").GetComponent<CharacterInput>();
        MotionComicRPGConvo convo = Object.FindObjectOfType<MotionComicRPGConvo>();
        // The pan down the roof and the three's talk; then time slows and the player may shoot.
        for (int frame = 0; frame < 2400 && !(Time.timeScale < 0.9f && player.currentMode == CharacterInput.ControllerMode.HumanPlayer); frame++)
        {
            if (convo.leftRoot.gameObject.activeSelf || convo.rightRoot.gameObject.activeSelf) Input.Press("Submit");
            Engine.Step();
        }

        // The crosshair over tony, on the left, and the trigger.
        Start.Type("axis LookX -90", "wait 4", "axis LookX 0", "press FireGun");
        for (int frame = 0; frame < 900 && SceneManager.GetActiveScene().name == "FootScene"; frame++) Engine.Step();

        Assert.Equal("ClosingCreditsScene", SceneManager.GetActiveScene().name);
        Assert.True(GameFlow.CurrentSession.storyProgress[8].completed);
    }
}
