// Tests: story chapter 7 (the skyscraper), through the start's foot scene.
using UnityEngine;
using Xunit;

/// <summary>The tower's foot waits for its gunmen to fall. In the "Engine" collection: the engine stand-in is static.</summary>
[Collection("Engine")]
public class SkyscraperTests
{
    /// <summary>lucia, invulnerable at the player's side, is spawned untagged: counted among the enemies, the fight
    /// that the platform waits for would never clear.</summary>
    [Fact]
    public void TowerFoot_LuciaIsNotAmongTheEnemiesTheFightWaitsFor()
    {
        Start.Fresh();
        Start.ForgetProgress();
        Start.FootScene("e1_l6_0_pirellone");
        Start.Type("wait 240", "press Submit", "wait 30", "press Submit", "wait 30");

        GameObject lucia = GameObject.Find("lucia");
        Assert.NotNull(lucia);
        Assert.True(lucia.GetComponent<GameCharacter>().Health.Invulnerable);
        Assert.DoesNotContain(lucia, GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY));
        Assert.Equal(3, GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY).Length);
    }
}
