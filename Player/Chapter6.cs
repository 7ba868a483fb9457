// The start: what story chapter 6 (the columns, e1_l5_intro0_colonne to e1_l5_3_colonne) loads and reads beyond the foot scene's common pieces.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the vehicles its scripts drive (the gang's
    /// cars that hunt the player down the avenue and the bikes behind them, the trams that close in on him, the tram that
    /// brings the boss's men), the props they move (the scooter that crashes, the fog, the statue, the cross), the lamps,
    /// the boss's spawner, and the fields its scene scripts read: every level's next level descriptor (the intros skip
    /// ahead, the chase leads back on foot, the last level to chapter 7); the scooter's rpm curve and the chasing bikes
    /// (e1_l5_intro2_colonne); the crashing scooter (e1_l5_0_colonne); the lamps, sparkles, strangle props and the tram
    /// with its reinforcements (e1_l5_2_colonne); the strangle prop, the falling rifle and the comic (e1_l5_3_colonne).
    /// </summary>
    public static class Chapter6
    {
        public const string GANG_CAR_SPAWNER = FootPrefabs.SPAWNERS + "spawner_vehicle_gangCar";
        public const string TORINESE_SPAWNER = FootPrefabs.SPAWNERS + "spawner_torinese";
        public const string GUNMAN_SPAWNER = FootPrefabs.SPAWNERS + "spawner_gunman";
        public const string TRAM = "Prefabs/Vehicles/tram_colonne";
        public const string SIGN = "Prefabs/Props/octSign";
        public const string FOG = "Prefabs/Props/fog";
        public const string STATUE = "Prefabs/Props/statue";
        public const string CROSS = "Prefabs/Props/christCross";
        public const string LAMP = "Prefabs/Light_System/light_lamp";
        const string LEVELS = "Serialized/LevelData/";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The walk to the square: 16 x 8 units; the stairs down: 16 x 12; the avenue: 68 x 8 (its bounds keep to the
            // right end, where the escape is); the crash and the sign: 16 x 20; the trams' avenue: 10 x 16; the columns:
            // 12 x 18; the church: 12 x 10.
            FootPrefabs.Background("e1_l5_intro0_colonne", 1024);
            FootPrefabs.Background("e1_l5_intro1_colonne", 16f, 12f);
            FootPrefabs.Background("e1_l5_intro2_colonne", 4352);
            FootPrefabs.Background("e1_l5_0_colonne", 16f, 20f);
            FootPrefabs.Background("e1_l5_1_colonne", 10f, 16f);
            FootPrefabs.Background("e1_l5_2_colonne", 12f, 18f);
            FootPrefabs.Background("e1_l5_3_colonne", 12f, 10f);

            // The gang's car: its driver takes the player's shots (the script slows the car for each), its headlights,
            // engine sound and animator are switched by the script; and the bike that rides behind the last ones.
            VehicleInput car = Vehicle("Prefabs/Vehicles/gangCar", new Vector2(2.5f, 0.6f), new Vector2(2.5f, 1.2f));
            car.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            car.gameObject.AddComponent<FMODUnity.StudioEventEmitter>().Event = "event:/Vehicles/car_engine";
            Child(car.gameObject, "Headlight");
            Child(car.gameObject, "Headlight2");
            Pilot(car);
            Prefab(GANG_CAR_SPAWNER).AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { car };
            VehicleInput bike = Vehicle("Prefabs/Vehicles/gangBike", new Vector2(1.2f, 0.3f), new Vector2(1.2f, 0.8f));

            // A tram that closes in on the player, its driver taking his shots; and the one that brings the boss's men:
            // its body (what the passenger's shots pass), its driver's sprite and its front door.
            Pilot(Vehicle(TRAM, new Vector2(2f, 1f), new Vector2(2f, 3f)));
            VehicleInput reinforcementTram = Vehicle("Prefabs/Vehicles/tram_reinforcement", new Vector2(6f, 0.6f), new Vector2(6f, 2f));
            reinforcementTram.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorTrigger;
            GameObject tramBody = Child(reinforcementTram.gameObject, "Body");
            tramBody.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            BoxCollider2D tramBodyBox = tramBody.AddComponent<BoxCollider2D>();
            tramBodyBox.size = new Vector2(6f, 2f);
            tramBodyBox.isTrigger = true;
            Child(reinforcementTram.gameObject, "Driver").AddComponent<SpriteRenderer>();

            // The scooter that crashes into the square: its animator runs the ride and the crash, its sparks the scrape.
            MapObject crash = Chapter0.Prop("Prefabs/Props/scooter_crash", new Vector2(1.2f, 0.3f));
            crash.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            Child(crash.gameObject, "FX_P_Loop_Sparkles1").AddComponent<ParticleSystem>();
            // The square's stop sign: a shot at its plate bounces on to the nearest enemy, nine times over.
            MapObject sign = Chapter0.Prop(SIGN, new Vector2(0.3f, 0.2f));
            sign.GetComponent<SpriteRenderer>().sprite = ChaseScenes.Art(0.6f, 1.2f);
            sign.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            sign.ricochetType = RicochetSurface.RicochetSurfaceType.AllAround;
            GameObject plate = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Game Logic/RicochetArea"), sign.transform);
            plate.GetComponent<RicochetSurface>().ricochetMode = RicochetSurface.RicochetMode.Continuous;
            BoxCollider2D plateBox = plate.AddComponent<BoxCollider2D>();
            plateBox.size = new Vector2(0.6f, 0.6f);
            plateBox.offset = new Vector2(0f, 0.3f);
            plateBox.isTrigger = true;
            sign.ricochetArea = plateBox;
            // The fog chapter 1 registers before (its box is a room there), here a map object too.
            Resources.Load<GameObject>(FOG).AddComponent<MapObject>();
            Chapter0.Prop(STATUE, new Vector2(1f, 0.6f));
            Prefab(CROSS).AddComponent<SpriteRenderer>().gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;

            // A lamp: its light on the light sources' layer, and the area it lights, where a character is seen.
            GameObject lamp = Prefab(LAMP);
            lamp.layer = LayerMask.NameToLayer(Globals.LayerDictionary.LIGHT_SOURCES);
            lamp.AddComponent<SpriteRenderer>().sprite = ChaseScenes.Art(2.4f, 2.4f);
            lamp.AddComponent<LightSource>().lightType = LightSource.SourceType.Ambient;
            CircleCollider2D lit = Child(lamp, "Area").AddComponent<CircleCollider2D>();
            lit.radius = 1.2f;
            lit.isTrigger = true;

            // The boss: the enemy's gun and patterns, a brain that goes where his scripts send him; both his fights end
            // when he falls under a tenth of his health, ten hits. He aims as loosely as his gunmen (below), so the
            // church's volleys from the dark leave a player on the move a chance.
            CharacterData enemy = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData;
            CharacterData torinese = FootPrefabs.Data("torinese", enemy.weaponData, CharacterData.ArtificialIntelligenceBrain.Idle);
            torinese.factionID = enemy.factionID;
            torinese.allowedPatterns = enemy.allowedPatterns;
            torinese.hitPoints = 11;
            torinese.aimPrecision = 0.5f;
            FootPrefabs.Spawner(TORINESE_SPAWNER, torinese, CharacterInput.ControllerMode.AI);
            // The boss's gunmen (the square's waves, the men the tram brings): the enemy's gun and patterns, down at one hit, aiming as loosely as the
            // hardest difficulty's floor (0.9, CharacterSpawner) says the game's gunmen do below it.
            CharacterData gunman = FootPrefabs.Data("gunman", enemy.weaponData, enemy.AIBrain);
            gunman.factionID = enemy.factionID;
            gunman.allowedPatterns = enemy.allowedPatterns;
            gunman.forbiddenBehaviours = enemy.forbiddenBehaviours;
            gunman.hitPoints = 1;
            gunman.aimPrecision = 0.5f;
            FootPrefabs.Spawner(GUNMAN_SPAWNER, gunman, CharacterInput.ControllerMode.AI);

            Script<SceneScript_e1_l5_intro0_colonne>().nextLevelDescriptor = Level("e1_l5_intro1_colonne");
            Script<SceneScript_e1_l5_intro1_colonne>().nextLevelDescriptor = Level("e1_l5_intro2_colonne");
            SceneScript_e1_l5_intro2_colonne avenue = Script<SceneScript_e1_l5_intro2_colonne>();
            avenue.nextLevelDescriptor = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.CarScene,
                sceneOverride = "ChaseScene_5_Colonne",
                title = "menu_levelSelect_levelTitle_6",
                subtitle = "menu_levelSelect_levelDesc_6",
            };
            // A plain ramp: the rpm rises over the mount and the ride off.
            avenue.scooterEngineRPMCurve = AnimationCurve.Linear(0f, 0f, 3f, 1f);
            avenue.chasingBikes = bike;
            Script<SceneScript_e1_l5_c0_colonne>().nextLevelDescriptor = Level("e1_l5_0_colonne");
            Script<SceneScript_e1_l5_0_colonne>().introProp_fallingBike = crash;

            SceneScript_e1_l5_2_colonne columns = Script<SceneScript_e1_l5_2_colonne>();
            columns.lightsPrefab = lamp.GetComponent<LightSource>();
            columns.sparkleParticlesFXPrefab = Prefab("Prefabs/FX/FX_P_Sparkles").AddComponent<ParticleSystem>();
            columns.prop_TorineseStranglePlayer = Strangle("torinese_strangle_player");
            columns.prop_TorineseStrangleSidekick = Strangle("torinese_strangle_sidekick");
            columns.tramReinforcements = new[] { Resources.Load<CharacterSpawner>(GUNMAN_SPAWNER) };
            columns.tram_reinforcement = reinforcementTram;

            SceneScript_e1_l5_3_colonne church = Script<SceneScript_e1_l5_3_colonne>();
            church.prop_TorineseStranglePlayer = columns.prop_TorineseStranglePlayer;
            church.prop_rifleFall = Prefab("Prefabs/Props/rifle_fall").AddComponent<PooledObject>();
            church.prop_rifleFall.gameObject.AddComponent<SpriteRenderer>();
            church.prop_rifleFall.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.RifleFall;
            church.motionComicData = Chapter0.Comic("lv05_torinese");
            church.nextLevelDescriptor = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_7",
                subtitle = "menu_levelSelect_levelDesc_7",
                levelToLoad = Resources.Load<TextAsset>(LEVELS + "e1_l6_intro0_pirellone"),
                allow2Players = true,
            };
        }

        /// <summary>The descriptor of the chapter's next level on foot.</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_6",
                subtitle = "menu_levelSelect_levelDesc_6",
                levelToLoad = Resources.Load<TextAsset>(LEVELS + level),
                allow2Players = true,
            };
        }

        /// <summary>A vehicle: its body's art (whose bounds the scripts measure) and the foot box it drives on.</summary>
        static VehicleInput Vehicle(string path, Vector2 foot, Vector2 body)
        {
            GameObject go = Prefab(path);
            VehicleInput vehicle = go.AddComponent<VehicleInput>();
            go.GetComponent<Rigidbody2D>().gravityScale = 0f;
            vehicle.renderer_body = go.AddComponent<SpriteRenderer>();
            vehicle.renderer_body.sprite = ChaseScenes.Art(body.x, body.y);
            BoxCollider2D footBox = go.AddComponent<BoxCollider2D>();
            footBox.size = foot;
            vehicle.footCollider = go.AddComponent<MapObjectBehaviour>().footArea = footBox;
            return vehicle;
        }

        /// <summary>The vehicle's driver: the start's character, held by the script (no crosshair, riding without a body of his own:
        /// his feet and bumper would push the vehicle that carries them).</summary>
        static void Pilot(VehicleInput vehicle)
        {
            GameCharacter pilot = Object.Instantiate(FootPrefabs.Character, vehicle.transform);
            pilot.name = "Pilot";
            CharacterInput input = pilot.GetComponent<CharacterInput>();
            input.currentMode = CharacterInput.ControllerMode.ScriptControlled;
            Object.DestroyImmediate(input.aimCrosshair.gameObject);
            pilot.GetComponent<Rigidbody2D>().isKinematic = true;
            pilot.GetComponent<CircleCollider2D>().isTrigger = true;
            input.movementBumper.enabled = false;
            pilot.GetComponent<CameraTarget>().enabled = false;
        }

        /// <summary>The boss strangling a character: one prop in their place.</summary>
        static GameObject Strangle(string name)
        {
            GameObject prop = Prefab("Prefabs/Props/" + name);
            prop.AddComponent<SpriteRenderer>();
            prop.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return prop;
        }
    }
}
