// Tests: combat on foot (bullets, throwables, cover, pickups) in the FootScene the start builds.
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The AI test level loaded through the start, the player spawned, then the combat pieces the start
/// registers placed beside it. The player draws, aims, fires, throws and ducks by typed input, as the
/// program reads it. In the "Engine" collection.
/// </summary>
[Collection("Engine")]
public class CombatTests
{
    static GameCharacter player;
    static MapRenderer map;

    static void LoadFootScene(string level = "ai_test")
    {
        Start.Fresh();
        player = Start.FootScene(level).GetComponent<GameCharacter>();
        map = UnityEngine.Object.FindObjectOfType<MapRenderer>();
    }

    /// <summary>An object from a registered prefab among the map's objects, awake after a frame.</summary>
    static GameObject Place(string path, Vector2 position)
    {
        GameObject go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(path));
        go.transform.SetParent(map.objectsRoot.transform);
        go.transform.position = position;
        Engine.Step();
        return go;
    }

    /// <summary>An armed enemy with its brain, from the start's enemy spawner, past its first invulnerability window.</summary>
    static GameCharacter Enemy(Vector2 position)
    {
        Place(Player.FootPrefabs.SPAWNERS + "spawner_enemy", position);
        for (int frame = 0; frame < 30; frame++) Engine.Step();
        foreach (GameCharacter character in map.objectsRoot.GetComponentsInChildren<GameCharacter>())
            if ((Vector2)character.spawnerPosition == position) return character;
        return null;
    }

    /// <summary>The player takes a step, which draws the gun, then moves the crosshair onto the point with the look axes.</summary>
    static void DrawAndAim(Vector2 target)
    {
        Start.Type("axis Horizontal 1", "wait 5", "axis Horizontal 0", "wait 30");
        Vector2 delta = (target - (Vector2)player.CharacterInput.aimCrosshair.position) * 60f;
        Start.Type(FormattableString.Invariant($"axis LookX {delta.x}"), FormattableString.Invariant($"axis LookY {delta.y}"), "wait 1", "axis LookX 0", "axis LookY 0", "wait 1");
    }

    [Fact]
    public void Moving_DrawsTheGun_ReadyAfterTheDrawingClip()
    {
        LoadFootScene();
        CharacterInput input = player.CharacterInput;

        Start.Type("axis Horizontal 1", "wait 10");
        Assert.True(input.IsDrawingGun);
        Start.Type("wait 20");

        Assert.True(input.GunReady);
    }

    [Fact]
    public void FiringToEmpty_PlaysNoAmmo_ReloadRefills()
    {
        LoadFootScene();
        CharacterInput input = player.CharacterInput;
        DrawAndAim((Vector2)player.transform.position + Vector2.up * 2f);

        for (int shot = 0; shot < 6; shot++) Start.Type("press FireGun", "wait 30");
        Assert.Equal(0, input.AmmoCount);
        Start.Type("press FireGun");
        Assert.Equal(Globals.AnimatorHashes.CharacterAnimator.States.NoAmmo, input.Animator.GetCurrentAnimatorStateInfo(2).shortNameHash);
        Start.Type("wait 30", "press Reload", "wait 30");
        Assert.Equal(0, input.AmmoCount);
        Start.Type("wait 60");

        Assert.Equal(6, input.AmmoCount);
    }

    [Fact]
    public void Shot_TakesHealth_AndKillsAtZero()
    {
        LoadFootScene();
        GameCharacter enemy = Enemy((Vector2)player.transform.position + Vector2.left * 3f);
        int start = enemy.Health.HitPoints;
        DrawAndAim(enemy.CharacterInput.coarseCollider.bounds.center);

        Start.Type("press FireGun", "wait 30");
        Assert.Equal(start - 1, enemy.Health.HitPoints);
        for (int shot = 1; shot < 6 && enemy.Health.HitPoints > 0; shot++) Start.Type("press FireGun", "wait 30");

        Assert.Equal(0, enemy.Health.HitPoints);
        Assert.False(enemy.CharacterInput.enabled);
        Assert.True(enemy.CharacterInput.Animator.GetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.Dead));
    }

    [Fact]
    public void Enemy_DrawsAndShootsThePlayer()
    {
        LoadFootScene();
        GameCharacter enemy = Enemy((Vector2)player.transform.position + Vector2.left * 3f);

        // The brain reacts on the wall clock: frames run until its shots are out.
        for (int frame = 0; frame < 20000 && enemy.CharacterInput.AmmoCount == 6; frame++) Engine.Step();
        Start.Step(60);

        Assert.True(player.Health.HitPoints < player.Health.StartingValue);
    }

    [Fact]
    public void Hit_OnACharacterWithoutBrain_DoesNotThrow()
    {
        LoadFootScene("e1_l0_1_bar");
        GameCharacter bartender = GameObject.Find("bartender").GetComponent<GameCharacter>();

        Assert.Null(bartender.CharacterInput.AIBrain);
        Assert.Null(Record.Exception(() => bartender.HitHealth(1, bartender.transform.position, Vector2.left)));
    }

    [Fact]
    public void Grenade_HurtsInRange_NotBeyond()
    {
        LoadFootScene();
        Vector2 landing = (Vector2)player.CharacterInput.FootPosition + new Vector2(-3f, -1.5f);
        GameCharacter near = Enemy(landing + Vector2.left * 0.5f);
        GameCharacter far = Enemy(landing + Vector2.left * 4f);
        Place(Player.FootCombatPrefabs.POWERUP_GRENADE, player.CharacterInput.FootPosition);
        DrawAndAim(landing);

        Start.Type("press Throw", "wait 120");

        Assert.Equal(0, near.Health.HitPoints);
        Assert.Equal(far.Health.StartingValue, far.Health.HitPoints);
    }

    [Fact]
    public void Cover_TakesTheBullet_ForTheOneDuckingBehindIt()
    {
        LoadFootScene();
        CoverObject cover = Place(Player.FootCombatPrefabs.COVER, player.CharacterInput.FootPosition + Vector3.left * 0.6f).GetComponent<CoverObject>();
        cover.bulletStopProbability = 1f;
        GameCharacter enemy = Enemy((Vector2)player.transform.position + Vector2.left * 3f);

        // The Ducking state registers the player behind the cover; then a shot of the enemy's at his body.
        Start.Type("hold Duck", "wait 10");
        Assert.Contains(player.CharacterInput, cover.RegisteredCharacters);
        BulletManager.instance.Fire(enemy.gameObject, enemy.transform.position, player.CharacterInput.coarseCollider.bounds.center, 8f, BulletManager.BulletType.Pistol, enemy.CharacterInput.coarseCollider);
        Start.Step(30);

        Assert.Equal(player.Health.StartingValue, player.Health.HitPoints);
        Assert.False(cover.footArea.enabled);
    }

    [Fact]
    public void Duck_WhileRunning_Rolls()
    {
        LoadFootScene();

        // Ducking while running checks for something to vault (a frame's physics probe), then takes the special move.
        Start.Type("axis Horizontal 1", "wait 30", "press Duck");
        for (int frame = 0; frame < 60 && !player.CharacterInput.IsRolling; frame++) Start.Step(1);

        Assert.True(player.CharacterInput.IsRolling);
    }

    [Fact]
    public void Pickup_ChangesTheWeapon()
    {
        LoadFootScene();
        WeaponData pistol = player.CharacterInput.WeaponData;
        GameObject pickup = Place(Player.FootCombatPrefabs.POWERUP_UZI, player.CharacterInput.FootPosition);
        Engine.Step();

        Assert.NotSame(pistol, player.CharacterInput.WeaponData);
        Assert.Equal("uzi", player.CharacterInput.WeaponData.name);
        Assert.True(pickup == null);
    }
}
