// Tests: the editor and developer tools as the engine joins them (movement graph builder, level saving, cheats).
using System.IO;
using System.Linq;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;
using MapEngine.Serialization;
using UnityEngine;
using Xunit;

/// <summary>
/// FootScene as the start builds it, loading a small map with no movement graph: a wall standing up from
/// the bottom edge with a gap above it, a cover box left of it, the player to the right.
/// </summary>
[Collection("Engine")]
public class EditorToolsTests
{
    const string WALLED_MAP =
        "<LevelDataClass xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" name=\"walled\" background=\"Graphics/Level_Backgrounds/e1_l0_0_bar\">" +
        "<mapBounds T=\"0\" D=\"0 0 20 8\" />" +
        "<Spawners><Spawner xsi:type=\"SerializedMapObject_CharacterSpawner\" N=\"playerSpawner\" Prefab=\"Prefabs/Spawners/spawner_player\" P=\"6 -2 0\" R=\"0 0 0\" S=\"1 1 1\" mode=\"Instantiate\" spawnAngle=\"180\" /></Spawners>" +
        "<Covers><Cover xsi:type=\"SerializedMapObject_CoverObject\" N=\"crate\" ID=\"7\" Prefab=\"Prefabs/Covers/cover_box\" P=\"-5 -2.2 0\" R=\"0 0 0\" S=\"1 1 1\" /></Covers>" +
        "<StaticColliders><collider T=\"0\" D=\"0 -1.5 0.6 5\" /></StaticColliders>" +
        "</LevelDataClass>";

    static GameCharacter Load(string levelXml)
    {
        GameObject player = Start.FootScene(new TextAsset(levelXml));
        Assert.NotNull(player);
        return player.GetComponent<GameCharacter>();
    }

    [Fact]
    public void MovementGraph_BuiltFromTheLoadedMap_PathsAroundItsWall_AndMarksTheCover()
    {
        Start.Fresh();
        Load(WALLED_MAP);
        MovementMatrix graph = AIExecutor.CreateMovementGraph(Object.FindObjectOfType<MapRenderer>(), 1f);

        // The cells in front of the crate (its activation area) are cover vertices.
        Assert.Contains(graph.Vertices, v => v.IsCover && Mathf.Abs(v.Position.x + 5f) < 1f);
        MovementVertex from = graph.FindNearestVertexToPosition(new Vector2(-3f, -2f).ToPositionClass());
        MovementVertex to = graph.FindNearestVertexToPosition(new Vector2(3f, -2f).ToPositionClass());
        var path = graph.ComputeAstarPath(from, to, 100f);
        // The wall's top is at y = 1: the way across goes over it.
        Assert.NotNull(path);
        Assert.True(path.Max(v => v.Position.y) > 1f);
        Assert.DoesNotContain(path.Zip(path.Skip(1)), step => step.First.Position.x * step.Second.Position.x < 0f && step.First.Position.y < 1f);
    }

    [Fact]
    public void MapObject_SavedToTheLevelFormat_LoadsBackEqual()
    {
        Start.Fresh();
        Load(WALLED_MAP);
        CoverObject crate = GameObject.Find("crate").GetComponent<CoverObject>();
        Collider2D wall = GameObject.FindGameObjectWithTag(Globals.TagDictionary.MAPSTATICCOLLIDER).GetComponent<Collider2D>();
        Bounds wallBounds = wall.bounds;

        // As the editor saves a level: records of the live objects, the static collider by its serialising constructor.
        LevelDataClass level = FootSceneInitializer.lastLoadedLevel;
        var record = new SerializedMapObject_CoverObject { name = crate.name, prefabPath = Player.FootCombatPrefabs.COVER, instanceID = crate.id };
        record.SetTransform(crate.transform);
        level.covers = new System.Collections.Generic.List<SerializedMapObject<CoverObject>> { record };
        level.staticColliders = new System.Collections.Generic.List<SerializedCollider2D> { new SerializedCollider2D(wall) };
        string file = Path.Combine(Application.persistentDataPath, "Serialized", "resaved");
        level.Save(file);

        Vector3 savedAt = crate.transform.position;
        Load(File.ReadAllText(file + ".xml"));
        CoverObject loaded = GameObject.Find("crate").GetComponent<CoverObject>();
        Assert.Equal(7, loaded.id);
        Assert.Equal(savedAt, loaded.transform.position);
        Assert.Equal(wallBounds, GameObject.FindGameObjectWithTag(Globals.TagDictionary.MAPSTATICCOLLIDER).GetComponent<Collider2D>().bounds);
    }

    [Fact]
    public void GodMode_KeepsThePlayerAlive()
    {
        Start.Fresh();
        GameCharacter player = Load(WALLED_MAP);
        GameCheats cheats = new GameObject("GameCheats").AddComponent<GameCheats>();
        cheats.godMode = true;
        Engine.Step();
        int hitPoints = player.Health.HitPoints;

        Assert.False(player.HitHealth(hitPoints, player.transform.position, Vector2.left, true));
        Assert.Equal(hitPoints, player.Health.HitPoints);

        cheats.godMode = false;
        Assert.True(player.HitHealth(hitPoints, player.transform.position, Vector2.left, true));
    }
}
