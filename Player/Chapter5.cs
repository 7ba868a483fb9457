// The start: the metro chapter (e1_l4_*_metro): its levels' backgrounds, the props and vehicles its scripts place and drive, and its scene scripts' fields.
using ArtificialIntelligence.DataStructures;
using MotionComic;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, what the chapter's levels load by path (blank backgrounds the size of
    /// their bounds, the props, wagons and bikes its scripts animate or spawn) and sets each SceneScript_e1_l4_* prefab's
    /// fields, so each level leads to the next: intro0 to intro2, 0, 2 to 7, then the metro chase, whose end leads to the
    /// colonnade chapter.
    /// </summary>
    public static class Chapter5
    {
        public const string PROPS = "Prefabs/Props/Metro/";

        public static void Register()
        {
            Background("intro0", 0f, 0f, 20f, 8f);
            Background("intro1", 0f, 0f, 20f, 8f);
            Background("intro2", 0f, 0f, 10f, 7f);
            Background("0", 0f, -3.5f, 12f, 15f);
            Background("2", 0f, 0f, 20f, 34f);
            Background("3", 0f, 0f, 14f, 5f);
            Background("4", 0f, 0f, 20f, 10f);
            Background("5", -0.5f, -0.5f, 38f, 6f);
            Background("6", 0f, 0f, 20f, 8f);
            Background("7", 0f, 3f, 20f, 14f);

            // The scooter the player rides off on: it blocks the feet until it leaves; its clips mount him and ride.
            Prop("bike", new Vector2(1.2f, 0.3f));
            // A woman on the pavement; the avenue's script stills her animator.
            Prop("hooker", new Vector2(0.4f, 0.2f));

            // A door between two wagons: it holds the feet back until it breaks (its animator, off until then, plays the break),
            // and its box of the wagon's height takes the shots (the train's script hands it to the door's stand-in).
            MapObject door = Prop("door", new Vector2(0.3f, 3f));
            door.GetComponent<Animator>().enabled = false;
            door.solidArea = Child(door.gameObject, "Solid").AddComponent<BoxCollider2D>();
            ((BoxCollider2D)door.solidArea).size = new Vector2(0.4f, 3f);
            door.solidArea.isTrigger = true;
            // A seat bench in the boss wagon: a cover that stops every shot at whoever crouches beside it (shots from the
            // crouching side pass); two of them shelter a player crouching between them, each reaching over that spot.
            GameObject bench = Prefab("Prefabs/Covers/metro_bench");
            bench.tag = Globals.TagDictionary.COVER;
            CoverObject benchCover = FootCombatPrefabs.Areas(bench.AddComponent<CoverObject>(), Globals.TagDictionary.COVER);
            benchCover.sprites = new Sprite[0];
            benchCover.bulletStopProbability = 1f;
            benchCover.activationArea = new Bounds(Vector3.zero, new Vector3(2.4f, 1.2f, 0f));
            // The train's animated pieces, the bosses at the wagons' ends, the plank that falls as the last wagons come loose,
            // and the wagons' dark and their roof (blank art, the boss wagon's length).
            GameObject plank = Animated("plank");
            GameObject bossLeft = Animated("boss_L");
            GameObject bossRight = Animated("boss_R");
            GameObject fallingPlank = Animated("plank_falling");
            GameObject mask = Prefab(PROPS + "mask");
            mask.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(591, 128), new Rect(0f, 0f, 591f, 128f), new Vector2(0.5f, 0.5f), 64f);

            // The tram at its stop in the square, 8 units long, its foot along its lower side (the script measures its art to
            // drive it off the map), and its driver.
            MapObject tram = Prop("tram", new Vector2(7.8f, 0.4f));
            tram.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(512, 160), new Rect(0f, 0f, 512f, 160f), new Vector2(0.5f, 0.5f), 64f);
            tram.footArea.offset = new Vector2(0f, -1.1f);
            GameObject driver = Animated("tram_driver");

            CharacterSpawner enemy = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy");
            // The player with the uzi he took on the platform, for the train.
            CharacterData playerUzi = FootPrefabs.Data("player_uzi", Resources.Load<PickablePowerup_Weapon>(FootCombatPrefabs.POWERUP_UZI).weaponData, CharacterData.ArtificialIntelligenceBrain.None);
            playerUzi.healthRechargeSpeed = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_player").characterData.healthRechargeSpeed;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_player_uzi", playerUzi, CharacterInput.ControllerMode.HumanPlayer);
            // The car the scripts drive in and blow up: its headlight, switched off as it parks, hidden when it waits.
            Child(Resources.Load<GameObject>("Prefabs/Vehicles/car"), "Headlight");
            // The gunmen's motorbike, driven by the scripts (its front door layer is the rider's throwing arm).
            VehicleInput bike = Vehicle("bike", new Vector2(1.6f, 1f), new Vector2(1.4f, 0.3f));
            bike.GetComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorBool;
            // A metro wagon, 4.8 units long; its front door opens on the vehicle controller's door layer. A train's wagons are
            // held (Idle): each keeps behind the one before, as the scripts that brake only the first wagon need. The near
            // platform's train is braked wagon by wagon by its script, from the last wagon's speed: its wagons run free.
            VehicleInput wagon = Wagon("wagon", VehicleInput.ControllerMode.Idle);
            Prefab(FootPrefabs.SPAWNERS + "spawner_metro_train").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { wagon };
            VehicleInput freeWagon = Wagon("wagon_free", VehicleInput.ControllerMode.StraightMove);
            Prefab(FootPrefabs.SPAWNERS + "spawner_metro_train_free").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { freeWagon };
            // The smoke left by the burnt car.
            GameObject smoke = Prefab("Prefabs/FX/Metro/carExplodeSmoke");
            smoke.AddComponent<ParticleSystem>();

            // The station's gunmen: the start's armed enemy, missing by up to half the aim error (CharacterSpawner keeps 0.9 for the hardest difficulty).
            CharacterData gunman = Object.Instantiate(enemy.characterData);
            gunman.name = "metro_enemy";
            gunman.aimPrecision = 0.5f;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_metro_enemy", gunman, CharacterInput.ControllerMode.AI);
            // The thugs who rush the platform in a horde, with knives: they close in (attack stance) rather than hold their
            // ground, and a shot fells one.
            CharacterData thug = Object.Instantiate(enemy.characterData);
            thug.name = "metro_thug";
            thug.hitPoints = 1;
            thug.weaponData = FootPrefabs.Weapon("knife", 0, 1.5f, 0.8f);
            thug.weaponData.bulletType = BulletManager.BulletType.Melee;
            thug.weaponData.shellFX = SpriteFX.FXType.None;
            thug.forbiddenBehaviours = new[] { MovementBehaviours.DefendPosition, MovementBehaviours.CombatStance };
            thug.AIPsicology = new ArtificialIntelligence.Core.BrainPsicology();
            thug.AIPsicology.parameters.minimumHazardDistance = 0.5f;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_metro_thug", thug, CharacterInput.ControllerMode.AI);
            // The gunmen who come along with the player (the scripts give them their brain and tag).
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_metro_sidekick", FootPrefabs.Data("metro_sidekick", enemy.characterData.weaponData, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);

            // A level skip leaves the intros for the chapter's first fight (e1_l4_0); played through, each leads to the next.
            Script<SceneScript_e1_l4_intro0_metro>().nextLevelDescriptor = Level("0");
            var intro1 = Script<SceneScript_e1_l4_intro1_metro>();
            intro1.nextLevelDescriptor_flow = Level("intro2");
            intro1.nextLevelDescriptor_skip = Level("0");
            // The scooter's revs: starting up over 1.2 s, then rising as it rides off.
            intro1.scooterEngineRPMCurve = AnimationCurve.Linear(0f, 0.2f, 3f, 1.5f);
            Script<SceneScript_e1_l4_intro2_metro>().nextLevelDescriptor = Level("0");
            var stairs = Script<SceneScript_e1_l4_2_metro>();
            stairs.molotovBike = bike;
            stairs.carExplodeSmoke = smoke.GetComponent<ParticleSystem>();
            var platforms = Script<SceneScript_e1_l4_4_metro>();
            platforms.nextLevelDescriptor = Level("5");
            platforms.powerup_uzi = Resources.Load<PickablePowerup_Weapon>(FootCombatPrefabs.POWERUP_UZI);
            var train = Script<SceneScript_e1_l4_5_metro>();
            train.nextLevelDescriptor = Level("6");
            train.prop_metroBoss_L = bossLeft;
            train.prop_metroBoss_R = bossRight;
            train.prop_metroPlank = fallingPlank;
            train.noPlankIntersectionAnimation = new AnimatorOverrideController { name = "intersection_noPlank", runtimeAnimatorController = Controllers.Generic };
            train.metroChangeMotionComic = Chapter1.Comic("lv04_metroChange");
            Script<SceneScript_e1_l4_7_metro>().chasingBikes = bike;
            // The chase's end leads to the colonnade chapter (its first level, e1_l5_intro0_colonne; until it ships, the
            // completion goes back to the level select).
            Script<SceneScript_e1_l4_c0_metro>().nextLevelDescriptor = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_6",
                subtitle = "menu_levelSelect_levelDesc_6",
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/e1_l5_intro0_colonne"),
            };
        }

        /// <summary>The level's blank background, covering the world area centred on (x, y), w by h units (64 pixels a unit).</summary>
        static void Background(string level, float x, float y, float w, float h)
        {
            Rect pixels = new Rect(0f, 0f, w * 64f, h * 64f);
            Vector2 pivot = new Vector2(0.5f - x / w, 0.5f - y / h);
            Resources.Register("Graphics/Level_Backgrounds/" + Name(level), Sprite.Create(new Texture2D((int)pixels.width, (int)pixels.height), pixels, pivot, 64f));
        }

        static string Name(string level) { return "e1_l4_" + level + "_metro"; }

        /// <summary>A story level of the chapter, loaded as the level select loads one (its title and subtitle the chapter's).</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_5",
                subtitle = "menu_levelSelect_levelDesc_5",
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + Name(level)),
            };
        }

        /// <summary>A vehicle under Prefabs/Vehicles/Metro, moved by its kinematic body: its "Body" sprite (size in units) and foot box.</summary>
        static VehicleInput Vehicle(string name, Vector2 body, Vector2 foot)
        {
            GameObject go = Prefab("Prefabs/Vehicles/Metro/" + name);
            Rigidbody2D rigidbody = go.AddComponent<Rigidbody2D>();
            rigidbody.gravityScale = 0f;
            rigidbody.isKinematic = true;
            VehicleInput vehicle = go.AddComponent<VehicleInput>();
            vehicle.renderer_body = Child(go, "Body").AddComponent<SpriteRenderer>();
            vehicle.renderer_body.sprite = Sprite.Create(new Texture2D((int)(body.x * 64f), (int)(body.y * 64f)), new Rect(0f, 0f, body.x * 64f, body.y * 64f), new Vector2(0.5f, 0.5f), 64f);
            BoxCollider2D footBox = go.AddComponent<BoxCollider2D>();
            footBox.size = foot;
            vehicle.footCollider = footBox;
            go.AddComponent<Animator>();
            return vehicle;
        }

        /// <summary>A metro wagon in the given mode: its body, a foot box along its lower side and its front door.</summary>
        static VehicleInput Wagon(string name, VehicleInput.ControllerMode mode)
        {
            VehicleInput wagon = Vehicle(name, new Vector2(4.8f, 2f), new Vector2(4.7f, 0.4f));
            wagon.currentMode = mode;
            wagon.footCollider.offset = new Vector2(0f, -0.5f);
            wagon.doorFront = Child(wagon.gameObject, "DoorFront");
            wagon.GetComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorBool;
            return wagon;
        }

        /// <summary>An animated piece under Prefabs/Props/Metro: a blank sprite and the generic animator.</summary>
        static GameObject Animated(string name)
        {
            GameObject go = Prefab(PROPS + name);
            go.AddComponent<SpriteRenderer>().sprite = FootPrefabs.Blank<Sprite>(name);
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return go;
        }

        /// <summary>A prop under Prefabs/Props/Metro: a blank sprite, the generic animator and MapObject, with a foot box of the size given.</summary>
        static MapObject Prop(string name, Vector2 foot)
        {
            GameObject go = Prefab(PROPS + name);
            go.AddComponent<SpriteRenderer>().sprite = FootPrefabs.Blank<Sprite>(name);
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            MapObject prop = go.AddComponent<MapObject>();
            prop.footArea = Child(go, "Foot").AddComponent<BoxCollider2D>();
            ((BoxCollider2D)prop.footArea).size = foot;
            return prop;
        }
    }
}
