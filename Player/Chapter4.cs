// The start: what story chapter 4 (the docks, e1_l3_intro0_darsena to e1_l3_5_darsena and its two chases) loads and reads beyond the foot scene's common pieces.
using System.Linq;
using ArtificialIntelligence.Runtime;
using MotionComic;
using UnityEngine;
using static Player.Scenes;
using Object = UnityEngine.Object;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the vehicles and props its scripts
    /// drive and find, and the fields its scene scripts read: where each level leads (the intros skip to
    /// e1_l3_0_darsena; the warehouse's boat leads to the boat chase, the chase to e1_l3_5_darsena, the last
    /// level to the metro chapter).
    /// </summary>
    public static class Chapter4
    {
        public const string PROPS = "Prefabs/Props/";
        public const string SPLIT_SIGN = "Prefabs/Level_Objects/split_sign";
        public const string EASY_ENEMY_SPAWNER = FootPrefabs.SPAWNERS + "spawner_enemy_easy";
        public const string PUSHER_SPAWNER = FootPrefabs.SPAWNERS + "spawner_pusher";
        public const string BARGE = "Prefabs/Vehicles/object_barge02";
        public const string FRONT_BARGE = "Prefabs/Vehicles/object_barge01";
        public const string REVOLVER = "Prefabs/Powerups/powerup_revolver";
        const string LEVELS = "Serialized/LevelData/";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The street, the car park, the office, the docks (40 units wide), the warehouses: 8 units high.
            FootPrefabs.Background("e1_l3_intro0_darsena", 1024);
            FootPrefabs.Background("e1_l3_intro1_darsena", 1024);
            FootPrefabs.Background("e1_l3_intro2_darsena", 768);
            FootPrefabs.Background("e1_l3_0_darsena", 2560);
            FootPrefabs.Background("e1_l3_1_darsena", 1280);
            FootPrefabs.Background("e1_l3_2_darsena", 1280);
            FootPrefabs.Background("e1_l3_4_darsena", 1280);
            FootPrefabs.Background("e1_l3_5_darsena", 1280);
            // The yard: three rows, one above the other, 16 units high in all.
            FootPrefabs.Background("e1_l3_3_darsena", 20f, 16f);

            // The police car that drives past the intro's street (chapter 1's, from spawner_vehicle_police): its siren and
            // animator, which the script switches off.
            GameObject police = Resources.Load<GameObject>("Prefabs/Vehicles/police");
            police.GetComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            Child(police, "Siren").AddComponent<FMODUnity.StudioEventEmitter>().Event = "event:/Vehicles/police_siren";

            // The boss at his desk: a scripted prop whose animations the office's script plays.
            GameObject boss = Prefab(PROPS + "lanzetta_desk");
            boss.AddComponent<SpriteRenderer>();
            boss.AddComponent<Animator>().runtimeAnimatorController = Controllers.NPCProp;

            // The docks' tutorial sign: a billboard whose own ricochet area splits each shot it sends on in two.
            MapObject sign = FootCombatPrefabs.Areas(Prefab(SPLIT_SIGN).AddComponent<MapObject>(), null);
            sign.ricochetType = RicochetSurface.RicochetSurfaceType.Billboard;
            sign.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            GameObject split = Child(sign.gameObject, "RicochetArea");
            split.tag = Globals.TagDictionary.RICOCHETSURFACE;
            split.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            split.AddComponent<SpriteRenderer>();
            BoxCollider2D splitArea = split.AddComponent<BoxCollider2D>();
            splitArea.offset = new Vector2(0f, 0.5f);
            splitArea.isTrigger = true;
            sign.ricochetArea = splitArea;
            split.AddComponent<RicochetSurface>().ricochetMode = RicochetSurface.RicochetMode.Split;

            // The tram that brings the enemies to the tram stop: it runs down its line (its foot box ignores the map), its
            // doors' lights, and its inside, which lets characters through its foot box while one stands in it.
            GameObject tramObject = Prefab("Prefabs/Vehicles/tram_darsena");
            VehicleInput tram = tramObject.AddComponent<VehicleInput>();
            tramObject.GetComponent<Rigidbody2D>().gravityScale = 0f;
            tram.currentMode = VehicleInput.ControllerMode.Idle;
            tram.renderer_body = tramObject.AddComponent<SpriteRenderer>();
            tram.renderer_body.sprite = Sprite.Create(new Texture2D(96, 224), new Rect(0f, 0f, 96f, 224f), new Vector2(0.5f, 0.5f), 64f);
            BoxCollider2D tramFoot = tramObject.AddComponent<BoxCollider2D>();
            tramFoot.size = new Vector2(1.5f, 3f);
            tramFoot.offset = new Vector2(0f, -0.25f);
            tram.footCollider = tramFoot;
            Child(tramObject, "LightSource_Tramdoor_N").SetActive(false);
            Child(tramObject, "LightSource_Tramdoor_S").SetActive(false);
            GameObject inside = Child(tramObject, "Inside");
            BoxCollider2D insideArea = inside.AddComponent<BoxCollider2D>();
            insideArea.size = tramFoot.size + Vector2.one * 0.6f;
            insideArea.offset = tramFoot.offset;
            insideArea.isTrigger = true;
            MapObjectDisappearingPart tramInside = inside.AddComponent<MapObjectDisappearingPart>();
            tramInside.baseSprite = tramInside.disappearingSprite = inside.GetComponent<SpriteRenderer>();
            tramInside.disappearingColliders = new Collider2D[] { tramFoot };
            tramInside.switchedObjects = new GameObject[0];

            // The revolver pickup the tram stop's script hides as it starts.
            WeaponData revolver = FootPrefabs.Weapon("revolver", 6, 3f, 8f);
            revolver.bulletType = BulletManager.BulletType.Revolver;
            FootCombatPrefabs.Pickup<PickablePowerup_Weapon>(REVOLVER, "powerup_revolver").weaponData = revolver;

            // The wounded boss the yard's script puts beside the player at the end of the fight: it cries, then dies on its loops.
            GameObject execution = Prefab(PROPS + "ciro_wounded");
            execution.AddComponent<SpriteRenderer>();
            execution.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            Child(execution, "Torso").AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(64, 48), new Rect(0f, 0f, 64f, 48f), new Vector2(0.5f, 0f), 64f);

            // The warehouse's and the wharf's boats and props: the barge that sails off (its foot box holds the dock's end
            // until then), the first barge, the boat the player leaves in, the cart the guards push, the tied man.
            Prop(BARGE, 4f, 1.5f, true);
            Prop(FRONT_BARGE, 4f, 1.5f, true);
            Prop(PROPS + "exit_boat", 2f, 1f, false);
            Prop(PROPS + "cart", 1f, 0.8f, false);
            Prefab(PROPS + "npc_tied").AddComponent<SpriteRenderer>();
            // The cart pushers: unarmed guards, scripted from their spawning, whose idle brain the script later sends off the map.
            CharacterData pusher = FootPrefabs.Data("pusher", null, CharacterData.ArtificialIntelligenceBrain.Idle);
            pusher.factionID = AIFactions.ENEMIES_1;
            FootPrefabs.Spawner(PUSHER_SPAWNER, pusher, CharacterInput.ControllerMode.ScriptControlled);

            UI_LevelSelector.LevelLoaderDescription docks = Level("e1_l3_0_darsena");
            Script<SceneScript_e1_l3_intro0_darsena>().nextLevelDescriptor = docks;
            Script<SceneScript_e1_l3_intro1_darsena>().nextLevelDescriptor = docks;
            SceneScript_e1_l3_c1_darsenaIntro ride = Script<SceneScript_e1_l3_c1_darsenaIntro>();
            ride.nextLevelDescriptor = Level("e1_l3_intro2_darsena");
            ride.nextLevelDescriptor_skip = docks;
            SceneScript_e1_l3_intro2_darsena office = Script<SceneScript_e1_l3_intro2_darsena>();
            office.nextLevelDescriptor = docks;
            office.outroMotionComic = Comic("lv03_prelude_outro", 1);

            // The tram's easy enemies: the armed enemy, down at the first hit.
            CharacterData easy = Object.Instantiate(Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData);
            easy.name = "enemy_easy";
            easy.hitPoints = 1;
            FootPrefabs.Spawner(EASY_ENEMY_SPAWNER, easy, CharacterInput.ControllerMode.AI);

            SceneScript_e1_l3_2_darsena tramStop = Script<SceneScript_e1_l3_2_darsena>();
            // Full speed down the line, braking to a tenth of it at the stop.
            tramStop.tramCurveSpeed = AnimationCurve.Linear(0f, 1f, 1f, 0.1f);
            tramStop.enemySpawner_easy = Resources.Load<CharacterSpawner>(EASY_ENEMY_SPAWNER);
            tramStop.enemySpawner_hard = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy");

            SceneScript_e1_l3_3_darsena yard = Script<SceneScript_e1_l3_3_darsena>();
            yard.bossExecutionPropPrefab = execution;
            yard.finalComicData = Comic("lv03_boss_execution", 2);

            // The warehouse's boat leads to the boat chase, the chase to the wharf, the wharf to the metro chapter.
            Script<SceneScript_e1_l3_4_darsena>().nextLevelDescriptor = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.CarScene,
                sceneOverride = "ChaseScene_3_Darsena",
                title = "menu_levelSelect_levelTitle_4",
                subtitle = "menu_levelSelect_levelDesc_4",
            };
            SceneScript_e1_l3_c0_darsena chase = Script<SceneScript_e1_l3_c0_darsena>();
            chase.levelToLoadAfterFinish = Resources.Load<TextAsset>(LEVELS + "e1_l3_5_darsena");
            chase.music_name = "mus_level_03";
            UI_LevelSelector.LevelLoaderDescription metro = Level("e1_l4_intro0_metro");
            metro.title = "menu_levelSelect_levelTitle_5";
            metro.subtitle = "menu_levelSelect_levelDesc_5";
            Script<SceneScript_e1_l3_5_darsena>().nextLevelDescriptor = metro;
        }

        /// <summary>A map object of blank art width x height units (pivot at its foot) on the generic animator's loops; with a foot box as wide, if footed.</summary>
        static void Prop(string path, float width, float height, bool footed)
        {
            MapObject prop = Prefab(path).AddComponent<MapObject>();
            prop.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D((int)(width * 64f), (int)(height * 64f)), new Rect(0f, 0f, width * 64f, height * 64f), new Vector2(0.5f, 0f), 64f);
            prop.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            if (!footed) return;
            BoxCollider2D foot = Child(prop.gameObject, "Foot").AddComponent<BoxCollider2D>();
            foot.size = new Vector2(width, 0.4f);
            prop.footArea = prop.GetComponent<MapObjectBehaviour>().footArea = foot;
        }

        /// <summary>A comic of plain panels, drawn with the prelude's placeholder skeleton.</summary>
        static MotionComicData Comic(string name, int panels)
        {
            MotionComicData comic = ScriptableObject.CreateInstance<MotionComicData>();
            comic.name = name;
            comic.skin = ComicAssets.Prelude.skin;
            comic.skeletonData = ComicAssets.Prelude.skeletonData;
            comic.frames = Enumerable.Range(0, panels).Select(i => new MotionComicData.FrameInfo
            {
                animationName = ComicAssets.Prelude.frames[2].animationName,
                transitionIn = MotionComicController.TransitionType.Fade,
                transitionOut = MotionComicController.TransitionType.Fade,
                transitionSpeedMultiplier = 2f,
                clearAllPrevious = true,
                sounds = new SoundInfo[0],
            }).ToArray();
            return comic;
        }

        /// <summary>A story level of this chapter (its title and subtitle those of the level select's entry 4).</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_4",
                subtitle = "menu_levelSelect_levelDesc_4",
                levelToLoad = Resources.Load<TextAsset>(LEVELS + level),
                allow2Players = true,
            };
        }
    }
}
