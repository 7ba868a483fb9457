// Tests: combat on foot (bullets, throwables, cover, pickups) in the FootScene the start builds.
using UnityEngine;
using Xunit;

/// <summary>
/// The first level loaded through the start, the player spawned, then the combat pieces the start
/// registers placed beside it. Shots and throws go through BulletManager, as CharacterInput fires
/// them once the (absent) animator controller has the gun ready. In the "Engine" collection.
/// </summary>
[Collection("Engine")]
public class CombatTests
{
    static GameCharacter player;
    static MapRenderer map;

    static void LoadFootScene()
    {
        Start.Fresh();
        player = Start.FootScene().GetComponent<GameCharacter>();
        map = Object.FindObjectOfType<MapRenderer>();
    }

    /// <summary>An object from a registered prefab among the map's objects, awake after a frame.</summary>
    static GameObject Place(string path, Vector2 position)
    {
        GameObject go = Object.Instantiate(Resources.Load<GameObject>(path));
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

    static void Shoot(GameCharacter target)
    {
        BulletManager.instance.Fire(player.gameObject, player.transform.position, target.transform.position, 8f, BulletManager.BulletType.Pistol, player.CharacterInput.coarseCollider);
        for (int frame = 0; frame < 30; frame++) Engine.Step();
    }

    [Fact]
    public void Moving_DrawsTheGun_ReadyAfterTheDrawingClip()
    {
        Start.Fresh();
        player = Start.FootScene("ai_test").GetComponent<GameCharacter>();
        CharacterInput input = player.CharacterInput;

        Start.Type("axis Horizontal 1", "wait 10");
        Assert.True(input.IsDrawingGun);
        Start.Type("wait 20");

        Assert.True(input.GunReady);
    }

    [Fact]
    public void Shot_TakesHealth_AndKillsAtZero()
    {
        LoadFootScene();
        GameCharacter enemy = Enemy((Vector2)player.transform.position + Vector2.left * 3f);
        int start = enemy.Health.HitPoints;

        Shoot(enemy);
        Assert.Equal(start - 1, enemy.Health.HitPoints);
        while (enemy.Health.HitPoints > 0) Shoot(enemy);

        Assert.False(enemy.CharacterInput.enabled);
        Assert.True(enemy.CharacterInput.Animator.GetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.Dead));
    }

    [Fact]
    public void Hit_OnACharacterWithoutBrain_DoesNotThrow()
    {
        LoadFootScene();
        GameCharacter walker = GameObject.Find("walkingDude").GetComponent<GameCharacter>();

        Assert.Null(walker.CharacterInput.AIBrain);
        Assert.Null(Record.Exception(() => walker.HitHealth(1, walker.transform.position, Vector2.left)));
    }

    [Fact]
    public void Grenade_HurtsInRange_NotBeyond()
    {
        LoadFootScene();
        GameCharacter near = Enemy(new Vector2(-2f, -2f));
        GameCharacter far = Enemy(new Vector2(-6f, -2f));
        Vector2 landing = near.CharacterInput.FootPosition + Vector3.right * 0.5f;

        BulletManager.instance.Throw(player.gameObject, player.transform.position, landing, 0f, BulletManager.ThrowableType.Grenade);
        for (int frame = 0; frame < 120; frame++) Engine.Step();

        Assert.Equal(0, near.Health.HitPoints);
        Assert.Equal(far.Health.StartingValue, far.Health.HitPoints);
    }

    [Fact]
    public void Cover_TakesTheBullet_ForTheOneDuckingBehindIt()
    {
        LoadFootScene();
        GameCharacter enemy = Enemy(new Vector2(-2f, -2f));
        CoverObject cover = Place(Player.FootCombatPrefabs.COVER, enemy.CharacterInput.FootPosition + Vector3.right * 0.6f).GetComponent<CoverObject>();
        cover.bulletStopProbability = 1f;
        // What the Ducking state's behaviour does on entering it beside a cover.
        cover.RegisterCharacter(enemy.CharacterInput);

        Shoot(enemy);

        Assert.Equal(enemy.Health.StartingValue, enemy.Health.HitPoints);
        Assert.False(cover.footArea.enabled);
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
