// Tests: the on-foot scene loaded through the start's setups.
using UnityEngine;
using Xunit;

/// <summary>
/// FootScene as the start builds it: the first story level loads, the player spawns under the map's
/// objects and the level's scene script runs. In the "Engine" collection: the engine stand-in is static.
/// </summary>
[Collection("Engine")]
public class FootSceneTests
{
    [Fact]
    public void FootScene_LoadsFirstLevel_WithPlayerSpawned()
    {
        Start.Fresh();
        GameObject player = Start.FootScene();

        Assert.NotNull(player);
        Assert.Equal("e1_l0_0_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        MapRenderer map = Object.FindObjectOfType<MapRenderer>();
        Assert.Same(map.objectsRoot.transform, player.transform.parent);
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l0_0_bar>());

        // The scene script walks the passer-by to the right.
        Transform walker = map.objectsRoot.transform.Find("walkingDude");
        float start = walker.position.x;
        Start.Step(60);
        Assert.True(walker.position.x > start);
    }

    /// <summary>Loads FootScene on the level (as the level selector does, no prelude) with no checkpoint or warp start kept.</summary>
    static GameObject Load(string level)
    {
        Start.Fresh();
        Start.ForgetProgress();
        return Start.FootScene(level);
    }

    [Fact]
    public void Level_PlacesItsObjectsCollidersAndSpawners_AndRunsItsScript()
    {
        GameObject player = Load("e1_l0_1_bar");
        Start.Step(30);
        MapRenderer map = Object.FindObjectOfType<MapRenderer>();

        Assert.Equal(new Vector3(0f, -2f, 0f), (Vector3)(Vector2)player.transform.position);
        Assert.Equal(new Vector2(-4f, 1.5f), (Vector2)map.objectsRoot.transform.Find("greenDoor").position);
        Assert.Equal(new Vector2(3f, 0.5f), (Vector2)map.objectsRoot.transform.Find("bartender").position);
        Assert.Equal(new Vector2(4.5f, -2f), (Vector2)map.objectsRoot.transform.Find("patron").position);
        BoxCollider2D wall = map.staticCollidersRoot.transform.Find("Solid Collider").GetComponent<BoxCollider2D>();
        Assert.Equal(new Vector2(0f, 3.25f), wall.offset);
        Assert.Equal(new Vector2(12f, 0.5f), wall.size);
        // The room's own bounds replace the background's, and the border edges follow them.
        Assert.Equal(new Vector2(12f, 7f), map.backgroundBounds.size);
        Assert.Equal(-6f, map.backgroundBounds.transform.Find("Bound_L").position.x);
        Assert.Equal("e1_l0_2_bar", map.areasRoot.transform.Find("toiletDoor").GetComponent<WarpZone>().mapTarget);

        // The level's scene script keeps the toilet door shut until the player reaches the green door.
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l0_1_bar>());
        Assert.False(map.areasRoot.transform.Find("toiletDoor").gameObject.activeSelf);
        Start.ForgetProgress();
    }

    [Fact]
    public void Player_WalkingIntoAWall_StopsAtIt()
    {
        GameObject player = Load("e1_l0_1_bar");
        BoxCollider2D wall = Object.FindObjectOfType<MapRenderer>().staticCollidersRoot.transform.Find("Solid Collider").GetComponent<BoxCollider2D>();

        // Twenty seconds walking up would take the player far past the room's top wall: its feet stop under the wall.
        Start.Type("axis Vertical 1", "wait 1200");

        Assert.Equal(wall.bounds.min.y, player.GetComponent<CircleCollider2D>().bounds.max.y, 2);
        Start.ForgetProgress();
    }

    [Fact]
    public void Warps_LoadTheBar_ThenTheToilets()
    {
        GameObject player = Load("e1_l0_0_bar");
        // The warp stops time and waits for the overlay's wipe, played on unscaled time, to reach its end, for at most 0.35 s.
        Start.Step(60);
        player.transform.position = new Vector3(4f, 0.75f, 0f);
        Start.Step(60);

        Assert.Equal("e1_l0_1_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.Null(Object.FindObjectOfType<SceneScript_e1_l0_0_bar>());
        Assert.NotNull(Object.FindObjectOfType<SceneScript_e1_l0_1_bar>());
        Assert.Same(player, GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER));
        Assert.InRange(player.transform.position.x, -0.75f, 0.75f);
        Assert.InRange(player.transform.position.y, -3.5f, -1.5f);

        // At the green door the script opens the toilet door, which loads the toilets: the player comes out of their door on
        // its fixed side (west).
        player.transform.position = new Vector3(-4f, 1.2f, 0f);
        Start.Step(50);
        Assert.Equal("e1_l0_2_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        WarpZone door = Object.FindObjectOfType<MapRenderer>().areasRoot.transform.Find("exitPoint").GetComponent<WarpZone>();
        Assert.InRange(door.GetBounds().min.x - player.GetComponent<CharacterInput>().FootPosition.x, 0f, 0.5f);
        Start.ForgetProgress();
    }

    [Fact]
    public void Death_RestartsTheLevelFromTheCheckpoint_WithoutTheSpawnersBehindIt()
    {
        GameObject player = Load("e1_l0_1_bar");
        FootSceneInitializer.SaveCheckpoint(new Vector3(1f, -1f, 0f), 1);
        GameCharacter character = player.GetComponent<GameCharacter>();
        character.HitHealth(character.Health.HitPoints, player.transform.position, Vector2.down, true);
        GameObject respawned = Start.NextPlayer(player);
        Start.Step(30);

        Assert.Equal("e1_l0_1_bar", FootSceneInitializer.lastLoadedLevel.levelName);
        Assert.Equal(new Vector2(1f, -1f), (Vector2)respawned.transform.position);
        MapRenderer map = Object.FindObjectOfType<MapRenderer>();
        Assert.NotNull(map.objectsRoot.transform.Find("bartender"));
        Assert.Null(map.objectsRoot.transform.Find("patron"));
        Start.ForgetProgress();
    }
}
