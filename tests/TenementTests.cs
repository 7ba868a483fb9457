// Tests: the tenement chapter's courtyard (e1_l1_3_ringhiera), through the start's foot scene.
using System.Globalization;
using UnityEngine;
using Xunit;

/// <summary>
/// The courtyard's boss fight, from the checkpoint it saves before the boss's intro: a shot of the player's that hits
/// l'africana sends her, hurt, to recover by the van she came in. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class TenementTests
{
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
