// Tests: enemies driven by the AI in play, in a level of their own (ai_test: a guard patrolling toward the player).
using System;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// FootScene as the start builds it, loading ai_test: the guard's spawner gives it the enemy brain, the
/// level's patrol walks it along the movement graph, the AIExecutor's thread reasons for it. Brains time
/// their choices on the wall clock, so the loops run frames until a state is reached, within a cap.
/// </summary>
[Collection("Engine")]
public class AIPlayTests
{
    static GameCharacter LoadGuard()
    {
        Start.Fresh();
        FootSceneInitializer.lastLoadedLevel = null;
        FootSceneInitializer.SetLevelLoadOverride(Resources.Load<TextAsset>("Serialized/LevelData/ai_test"));
        SceneManager.LoadScene("FootScene");
        // The spawner carries the name too, until its character is out.
        GameCharacter guard = null;
        for (int frame = 0; frame < 300 && guard == null; frame++)
        {
            Engine.Step();
            guard = GameObject.Find("guard")?.GetComponent<GameCharacter>();
        }
        Assert.NotNull(guard);
        return guard;
    }

    static bool RunUntil(Func<bool> condition, int frames)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            if (condition()) return true;
            Engine.Step();
        }
        return condition();
    }

    [Fact]
    public void Guard_WalksPatrol_SpotsPlayer_TakesCover_AndFiresItsPattern()
    {
        GameCharacter guard = LoadGuard();
        CharacterInput input = guard.CharacterInput;
        GameCharacter player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>();
        Assert.IsType<ArtificialIntelligence.Core.EnemyBrain>(input.AIBrain);
        Assert.Contains(MovementBehaviours.CombatStance, input.AIBrain.Psicology.ForbiddenBehaviours);
        // The player takes its shots and lives on, so the guard goes on through its behaviours.
        player.Health.Invulnerable = true;

        // The patrol's second point, where the guard waits a second, out of sight of the player.
        Assert.True(RunUntil(() => ((Vector2)input.FootPosition - new Vector2(-3f, -1f)).magnitude < 0.1f, 600));
        Assert.False(input.AIBrain.AwarnessMap.ContainsKey(player.GetInstanceID()));

        // Walking on toward the player, it sees him within 5 units and turns from the patrol to fight.
        Assert.True(RunUntil(() => input.AIBrain.AwarnessMap.ContainsKey(player.GetInstanceID()), 900));
        Assert.Equal(1f, input.AIBrain.AwarnessMap[player.GetInstanceID()]);
        Assert.True(((Vector2)player.transform.position - (Vector2)guard.transform.position).magnitude <= 5f);
        Assert.True(RunUntil(() => input.AIBrain.MovementBehaviour != MovementBehaviours.Roam, 3000));
        // It aims at him once its gun is out.
        Vector2 toPlayer = player.transform.position - guard.transform.position;
        Assert.True(RunUntil(() => input.GunDrawn && Mathf.Cos(input.AimAngle - Mathf.Atan2(toPlayer.y, toPlayer.x)) > 0.99f, 120));

        // It looks for cover and keeps it at the cover vertex, which shields it from the player's side.
        Assert.True(RunUntil(() => input.AIBrain.MovementBehaviour == MovementBehaviours.KeepCover, 20000));
        MovementVertex standing = AIExecutor.instance.FindNearestMovementMatrixNode(input.FootPosition);
        Assert.True(standing.IsCover);
        Assert.True(((Vector2)input.FootPosition - standing.Position.ToVector2()).magnitude < 0.1f);

        // The player steps within its gun's range: its pattern fires at him from there.
        int ammo = input.AmmoCount;
        Start.Type("axis Horizontal -1", "wait 30", "axis Horizontal 0");
        Assert.True(RunUntil(() => input.AmmoCount < ammo, 3000));
        Assert.True(input.GunDrawn);
    }

    [Fact]
    public void SpottingGuard_ShowsTheSpottedBalloon_GoneAfterItsAnimation()
    {
        GameCharacter guard = LoadGuard();
        GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<GameCharacter>().Health.Invulnerable = true;
        GameobjectPool balloons = GameUI.instance.root_GameWarnings.Balloons_Spotted;

        // Walking its patrol toward the player, the guard sees him: the balloon shows over it.
        Assert.True(RunUntil(() => balloons.GetObjectByOwner(guard.gameObject) != null, 1500));
        PooledObject balloon = balloons.GetObjectByOwner(guard.gameObject);

        // Its one-shot plays to the end, then UI_GameWarnings hands it back to the pool.
        Assert.True(RunUntil(() => !balloon.gameObject.activeSelf, 120));
    }

    [Fact]
    public void RestoredPatrol_StartsAgainFromItsFirstPoint()
    {
        GameCharacter guard = LoadGuard();
        CharacterInput input = guard.CharacterInput;
        Assert.True(RunUntil(() => ((Vector2)input.FootPosition - new Vector2(-3f, -1f)).magnitude < 0.1f, 600));

        // As a scene script does after a scripted move: the patrol is set again and walked from (-6, -1).
        input.RestoreLastPatrol();
        Assert.True(RunUntil(() => input.FootPosition.x < -5.8f, 600));
    }
}
