// Tests: the tenement chapter (e1_l1_*_ringhiera), through the start's foot scene.
using System.Globalization;
using UnityEngine;
using Xunit;

/// <summary>
/// The railing, from its start: the stairs on the balcony's right take the player up, and back down, at one walk each.
/// The guards' corridor: its exit lies behind the red door, which the script opens and walks the player through.
/// The courtyard's boss fight, from the checkpoint it saves before the boss's intro: a shot of the player's that hits
/// l'africana sends her, hurt, to recover by the van she came in. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class TenementTests
{
    [Fact]
    public void Railing_TheStairsTakeThePlayerUpAndDownAtOneWalkEach_ThenTheGreenDoorLeadsOn()
    {
        Start.Fresh();
        Start.ForgetProgress();
        Transform player = Start.FootScene("e1_l1_0_ringhiera").transform;
        void WalkTo(float x, float y)
        {
            for (int frame = 0; frame < 900 && player != null && ((Vector2)player.position - new Vector2(x, y)).magnitude > 0.1f; frame++)
            {
                Vector2 way = new Vector2(x, y) - (Vector2)player.position;
                Start.Type("axis Horizontal " + (Mathf.Abs(way.x) < 0.05f ? 0 : Mathf.Sign(way.x)), "axis Vertical " + (Mathf.Abs(way.y) < 0.05f ? 0 : Mathf.Sign(way.y)), "wait 1");
            }
            Start.Type("axis Horizontal 0", "axis Vertical 0", "wait 2");
        }

        // The ride in, Piero's two lines by the gate, up into W1 to the balcony and his line there.
        WalkTo(-7f, -11f);
        Start.Type("press Submit", "wait 300", "press Submit", "wait 300", "axis Vertical 1");
        for (int frame = 0; frame < 900 && FootSceneInitializer.LastLoadedLevel_CheckpointIndex < 1; frame++) Start.Step(1);
        Start.Type("axis Vertical 0", "wait 120", "press Submit", "wait 30");

        // Behind each of the three guards in turn, grabbed with Duck.
        foreach (float guardX in new[] { -3.5f, 7.5f, 12.5f })
        {
            WalkTo(guardX - 0.5f, -3.3f);
            for (int press = 0; press < 10; press++) Start.Type("press Duck", "wait 20");
        }

        // One walk up into E2 ends upstairs, one walk down into E5 back on the balcony.
        WalkTo(13.2f, -3.3f);
        Start.Type("axis Vertical 1", "wait 600", "axis Vertical 0", "wait 2");
        Assert.Equal(2, FootSceneInitializer.LastLoadedLevel_CheckpointIndex);
        Assert.True(player.position.y > -0.4f);
        Start.Type("axis Vertical -1", "wait 300", "axis Vertical 0", "wait 2");
        Assert.Equal(3, FootSceneInitializer.LastLoadedLevel_CheckpointIndex);
        Assert.True(player.position.y < -2.6f);

        // The green door leads on to the guards' corridor.
        WalkTo(11f, -2.6f);
        for (int frame = 0; frame < 600 && Object.FindObjectOfType<SceneScript_e1_l1_0a_ringhiera>() == null; frame++) Start.Step(1);
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l1_0a_ringhiera>());
    }

    [Fact]
    public void GuardsCorridor_TheExit_IsReachedThroughTheDoorByTheScriptsWalkUp()
    {
        Start.Fresh();
        Start.ForgetProgress();
        GameObject player = Start.FootScene("e1_l1_0b_ringhiera");

        // Along the wall under the closed door to behind the guards, who start talking; then down to the railing.
        Start.Type("axis Vertical 1", "axis Horizontal -1");
        for (int frame = 0; frame < 600 && player.transform.position.x > 1.4f; frame++) Start.Step(1);
        Start.Type("axis Horizontal 0", "axis Vertical -1", "wait 20", "axis Vertical 0");
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l1_0b_ringhiera>());

        // After the talk the script walks him to the door, opens it and walks him up into the exit: the baths load.
        for (int frame = 0; frame < 1500 && Object.FindObjectOfType<SceneScript_e1_l1_1_ringhiera>() == null; frame++) Start.Step(1);
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l1_1_ringhiera>());
    }

    [Fact]
    public void Courtyard_TheBossHit_RecoversByTheVan()
    {
        Start.Fresh();
        Start.ForgetProgress();
        // A retry: the van is parked, the fire lit, the fight starts once the camera is over the courtyard.
        FootSceneInitializer.SaveCheckpoint(new Vector3(-3f, -10f, 0f), 1);
        CharacterInput player = Start.FootScene("e1_l1_3_ringhiera").GetComponent<CharacterInput>();
        player.GetComponent<GameCharacter>().Health.Invulnerable = true;
        GameCharacter boss = null;
        for (int frame = 0; frame < 600 && (boss == null || boss.CharacterInput.currentMode == CharacterInput.ControllerMode.ScriptControlled); frame++)
        {
            Engine.Step();
            boss = GameObject.Find("boss")?.GetComponent<GameCharacter>();
        }

        // The crosshair onto her (LookX and LookY move it their value in units a second), and fire, until she is hit.
        for (int shot = 0; shot < 6 && boss.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled; shot++)
        {
            Vector3 move = (boss.CharacterInput.coarseCollider.bounds.center - player.aimCrosshair.position) * 60f;
            Start.Type("axis LookX " + move.x.ToString(CultureInfo.InvariantCulture), "axis LookY " + move.y.ToString(CultureInfo.InvariantCulture), "wait 1", "axis LookX 0", "axis LookY 0", "press FireGun", "wait 30");
        }
        Assert.Equal(CharacterInput.ControllerMode.ScriptControlled, boss.CharacterInput.currentMode);
        Assert.True(boss.Health.Invulnerable);

        // She walks to the van's front, right of its middle, and stands there, open to the next hit.
        VehicleInput van = GameObject.Find("van").GetComponent<VehicleInput>();
        for (int frame = 0; frame < 600 && boss.Health.Invulnerable; frame++) Engine.Step();
        Start.ForgetProgress();
        Assert.False(boss.Health.Invulnerable);
        Assert.Equal(CharacterInput.ControllerMode.ScriptControlled, boss.CharacterInput.currentMode);
        Assert.True(((Vector2)boss.CharacterInput.FootPosition - new Vector2(van.transform.position.x + 0.25f, van.renderer_body.bounds.min.y)).magnitude < boss.CharacterInput.FootRadius);
    }
}
