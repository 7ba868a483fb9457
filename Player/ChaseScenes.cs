// The start: the car chase scenes ("ChaseScene_*"), each a scrolling street with the player's car, the
// pursuers and obstacles its scene script drives, and the prefabs those scripts spawn.
using System;
using System.Linq;
using FMODUnity;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers the chase scene setups the code loads by name. Each holds a CarSceneRenderer (street,
    /// background and foreground quads, props, cars layer) with its scene script, the player's car with
    /// its crosshair module, the pools, and a UIInitializer that loads the interface in car mode.
    /// </summary>
    public static class ChaseScenes
    {
        /// <summary>The street: 32 x 6 units, its centre 2 units below the view's; the camera shows its whole width.</summary>
        public static readonly Vector3 STREET_SCALE = new Vector3(32f, 6f, 1f);
        public const float STREET_Y = -2f;
        public const int ROLLING_SPEED = 500;

        public static CarInput EnemyCar, EnemyBike, ArmedBike, BossVan, Civilian;
        public static StreetObstacle Obstacle;
        public static VehicleInput Tram;

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            FootPrefabs.Register();

            EnemyCar = Car(Prefab("Prefabs/Vehicles/Chase/EnemyCar"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer, ROLLING_SPEED + 40);
            EnemyBike = Car(Prefab("Prefabs/Vehicles/Chase/EnemyBike"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer, ROLLING_SPEED + 60);
            EnemyBike.vehicleClass = CarInput.VehicleType.Bike;
            ArmedBike = Car(Prefab("Prefabs/Vehicles/Chase/ArmedBike"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer_Armed, ROLLING_SPEED + 60);
            ArmedBike.vehicleClass = CarInput.VehicleType.Bike;
            ArmedBike.weaponData = Gun("chase_enemy_pistol", 6, 1);
            Civilian = Car(Prefab("Prefabs/Vehicles/Chase/Civilian"), Globals.TagDictionary.UNTAGGED, CarInput.ControllerMode.Civilian, ROLLING_SPEED - 100);
            BossVan = Car(Prefab("Prefabs/Vehicles/Chase/BossVan"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.Static, ROLLING_SPEED);
            Child(BossVan.gameObject, "ShootingBoss").AddComponent<SpriteRenderer>();

            GameObject tram = Prefab("Prefabs/Vehicles/Chase/Tram");
            tram.AddComponent<Rigidbody2D>().gravityScale = 0f;
            Tram = tram.AddComponent<VehicleInput>();
            Tram.renderer_body = tram.AddComponent<SpriteRenderer>();
            BoxCollider2D tramFoot = tram.AddComponent<BoxCollider2D>();
            tramFoot.size = new Vector2(8f, 1.2f);
            Tram.footCollider = tramFoot;
            Tram.speed = 5f;

            GameObject obstacle = Prefab("Prefabs/Vehicles/Chase/Obstacle");
            obstacle.AddComponent<SpriteRenderer>();
            obstacle.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            Obstacle = obstacle.AddComponent<StreetObstacle>();

            GameObject comic = Prefab("Prefabs/MotionComic/ChaseComic");
            ComicAssets.MakeEngine(Child(comic, "Comic"), Child(comic, "Convo"));

            var chaseGrenade = (Grenade_Chase)FootPrefabs.GrenadeChase;
            Scene<SceneScript_e1_l1_c0_ringhiera>("ChaseScene_1_Ringhiera", CarSceneRenderer.Direction.Left, script =>
            {
                script.comicController = comic;
                script.enemyBikes = new[] { EnemyBike, ArmedBike };
                script.bossVan = BossVan;
                script.bossObststacle = Obstacle;
                script.bossVehiclesObststacle = new[] { Civilian };
            }, (chase, player) =>
            {
                GameObject cars = chase.carsLayer.gameObject;
                foreach (string police in new[] { "PoliceCar1", "PoliceCar2" })
                {
                    CarInput car = Car(Child(cars, police), Globals.TagDictionary.UNTAGGED, CarInput.ControllerMode.Scripted, ROLLING_SPEED);
                    car.transform.position = new Vector3(police == "PoliceCar1" ? 18f : 21f, STREET_Y + (police == "PoliceCar1" ? 1.5f : -1.5f), 0f);
                    car.movementSwiftness = 1000f;
                    // They overtake from behind and drive off ahead, out of the street, before the script hands them their lanes.
                    car.GravityToCenter = false;
                    car.allowedMovementArea = new Rect(0f, 0f, 3f, 1f);
                    Child(car.gameObject, "Siren").AddComponent<StudioEventEmitter>().Event = "event:/Vehicles/police_siren";
                }
            });
            Scene<SceneScript_e1_l3_c1_darsenaIntro>("ChaseScene_3_DarsenaIntro", CarSceneRenderer.Direction.Left, script => script.comicController = comic, null);
            Scene<SceneScript_e1_l4_c0_metro>("ChaseScene_4_Metro", CarSceneRenderer.Direction.Left, script =>
            {
                script.comicController = comic;
                script.enemies = new[] { EnemyCar, ArmedBike };
                script.tramBoss = BossVan;
                script.weaponData_Uzi_singlePlayer = script.weaponData_Uzi_2Players = Gun("chase_uzi_tram", 30, 3);
                script.weaponData_shotgun = Gun("chase_shotgun_tram", 2, 1);
                script.tramIntegritySprites = new[] { FootPrefabs.Blank<Sprite>("TramIntegrity") };
            }, (chase, player) =>
            {
                // The player drives a tram with its windows; the enemy tram waits hidden, and the spawner sends
                // trams down the other line when the script triggers it.
                GameObject windows = Child(player.gameObject, "Windows");
                // Eight windows; passengers ([p2 p3 p4] _ [p1]) sit at 0-2 and 5.
                for (int i = 0; i < 8; i++)
                {
                    GameObject window = Child(windows, i.ToString());
                    if (i <= 2 || i == 5) Child(window, "Npc").AddComponent<Animator>();
                }
                CarInput enemyTram = Car(Child(chase.carsLayer.gameObject, "Vehicle_Chase_EnemyTram"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.Scripted, ROLLING_SPEED);
                enemyTram.transform.position = new Vector3(STREET_SCALE.x * 0.7f, STREET_Y, 0f);
                GameObject tramSpawner = Child(chase.carsLayer.gameObject, "spawner_Vehicle_Tram");
                tramSpawner.transform.position = new Vector3(STREET_SCALE.x * 0.6f, STREET_Y + 2f, 0f);
                VehicleSpawner spawner = tramSpawner.AddComponent<VehicleSpawner>();
                spawner.vehiclePrefabs = new[] { Tram };
                spawner.spawnAngle = 180f;
                spawner.triggered = true;
                GameObject bumper = Child(chase.backgrounds[0].gameObject, "ImmissionBumper");
                bumper.AddComponent<BoxCollider2D>().isTrigger = true;
            });
            Scene<SceneScript_e1_l5_c0_colonne>("ChaseScene_5_Colonne", CarSceneRenderer.Direction.Left, script =>
            {
                script.comicController = comic;
                script.sidekickBikePrefab = EnemyBike;
                script.civilianCars = new[] { Civilian };
            }, null);
        }

        /// <summary>Registers a chase scene holding the scene script T (its registered prefab, filled by fill).</summary>
        static void Scene<T>(string name, CarSceneRenderer.Direction direction, Action<T> fill, Action<CarSceneRenderer, CarInput> addCars) where T : SceneScript
        {
            T script = Resources.Load<T>("Prefabs/Game Logic/SceneScripts/" + typeof(T).Name);
            fill(script);
            Engine.RegisterScene(name, () => Build(() => ChaseScene(script, direction, addCars)));
        }

        static void ChaseScene(SceneScript script, CarSceneRenderer.Direction direction, Action<CarSceneRenderer, CarInput> addCars)
        {
            Camera camera = MainCamera();
            GameObject cameraObject = camera.gameObject;
            camera.orthographicSize = STREET_SCALE.x / (16f / 9f * 2f);
            cameraObject.AddComponent<ImagePostProcess>().material = FootPrefabs.Blank<Material>("PostProcess");
            Child(cameraObject, "Listener").AddComponent<StudioListener>();

            GameObject rendererObject = Root("CarSceneRenderer");
            CarSceneRenderer chase = rendererObject.AddComponent<CarSceneRenderer>();
            chase.camera = camera;
            chase.dynamicLightCamera = Child(cameraObject, "Dynamic Light Camera").AddComponent<Camera>();
            chase.bulletsCamera = Child(cameraObject, "Bullets Camera").AddComponent<Camera>();
            chase.rollingDirection = direction;
            chase.sceneScript = script;
            chase.street = Quad(rendererObject, "Street", 1024);
            chase.street.position = new Vector3(0f, STREET_Y, 0f);
            chase.street.localScale = STREET_SCALE;
            chase.backgrounds = new[] { Quad(rendererObject, "Background_0", 1920), Quad(rendererObject, "Background_1", 1920) };
            chase.foreground = Quad(rendererObject, "Foreground", 1920);
            chase.speedRollofFactors = new[] { -2, -4, 2 };
            chase.rollingProps = Child(rendererObject, "RollingProps").transform;
            GameObject cars = Child(rendererObject, "Cars");
            chase.carsLayer = cars.transform;

            // Walls above and below the street: cars scrape along them.
            foreach (float side in new[] { 1f, -1f })
            {
                GameObject wall = Child(rendererObject, side > 0 ? "Wall_T" : "Wall_B");
                wall.tag = Globals.TagDictionary.MAPSTATICCOLLIDER;
                wall.transform.position = new Vector3(0f, STREET_Y + side * (STREET_SCALE.y * 0.5f + 0.25f), 0f);
                wall.AddComponent<BoxCollider2D>().size = new Vector2(STREET_SCALE.x * 2f, 0.5f);
            }

            CarInput player = Car(Child(cars, "PlayerCar"), Globals.TagDictionary.PLAYER, CarInput.ControllerMode.HumanPlayer, ROLLING_SPEED);
            player.transform.position = new Vector3(8f, STREET_Y, 0f);
            player.sound_damageSmall = player.sound_damageBig = "";
            Child(player.gameObject, "Passenger");
            Crosshair(player, Gun("chase_uzi", 30, 3));
            addCars?.Invoke(chase, player);

            // Pursuers wait off screen behind the player (the road rolls left), an obstacle spawner ahead.
            for (int i = 0; i < 2; i++)
            {
                CarInput enemy = Car(Child(cars, "Pursuer_" + i), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer, ROLLING_SPEED + 40);
                enemy.transform.position = new Vector3(STREET_SCALE.x * (0.6f + 0.2f * i), STREET_Y + (i == 0 ? 1.5f : -1.5f), 0f);
            }
            GameObject spawnerObject = Child(cars, "ObstacleSpawner");
            CarInput spawnerCar = Car(spawnerObject, Globals.TagDictionary.UNTAGGED, CarInput.ControllerMode.Static, ROLLING_SPEED);
            spawnerCar.GetComponent<BoxCollider2D>().enabled = false;
            spawnerCar.GravityToCenter = false;
            spawnerCar.allowedMovementArea = new Rect(0f, 0f, 2f, 1f);
            spawnerObject.transform.position = new Vector3(-STREET_SCALE.x * 0.55f, STREET_Y + 1f, 0f);
            StreetObstacleSpawner spawner = spawnerObject.AddComponent<StreetObstacleSpawner>();
            spawner.spawnedObstaclePrefab = Obstacle;
            spawner.spawnCount = 3;
            spawner.startDelay = 4f;
            spawner.spawnDelay = 6f;
            spawner.destroyWhenInScreen = false;

            Root("UIInitializer").AddComponent<UIInitializer>().mode = GameUI.UIMode.CarScene;
            var music = Root("MusicPlayer").AddComponent<MusicPlayer>();
            music.dontDestroyOnLoad = false;
            Root("PauseManager").AddComponent<PauseManager>();

            Bullets();
            SpriteEffects().carSceneRenderer = chase;
        }

        /// <summary>
        /// A chase vehicle: CarInput with its Animator, body, constant force and bounding box, the solid area
        /// bullets hit (a child on the solid objects layer), engine sounds and a road-relative movement area.
        /// </summary>
        static CarInput Car(GameObject go, string tag, CarInput.ControllerMode mode, int engineSpeed)
        {
            go.tag = tag;
            go.AddComponent<Animator>();
            go.AddComponent<Rigidbody2D>().gravityScale = 0f;
            go.AddComponent<ConstantForce2D>();
            BoxCollider2D box = go.AddComponent<BoxCollider2D>();
            box.size = new Vector2(3f, 1.2f);
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<MapObjectBehaviour>();
            GameObject solid = Child(go, "SolidArea");
            solid.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            BoxCollider2D solidBox = solid.AddComponent<BoxCollider2D>();
            solidBox.size = new Vector2(2.6f, 1f);
            solidBox.isTrigger = true;

            GameObject sounds = Child(go, "Sounds");
            VehicularSounds vehicularSounds = sounds.AddComponent<VehicularSounds>();
            vehicularSounds.emitter_Engine = sounds.AddComponent<StudioEventEmitter>();
            vehicularSounds.emitter_Screech = Child(sounds, "Screech").AddComponent<StudioEventEmitter>();
            vehicularSounds.sound_Engine = AudioHelper.AUDIO_FX_NAME_VEHICLE_SCOOTER;
            vehicularSounds.sound_Screeching = AudioHelper.AUDIO_FX_NAME_VEHICLE_TYRESCREECH;

            CarInput car = go.AddComponent<CarInput>();
            car.currentMode = mode;
            car.engineSpeed = engineSpeed;
            car.boundaries = box;
            car.solidArea = solidBox;
            car.vehicularSounds = vehicularSounds;
            car.passengerSpawners = new CharacterSpawner[0];
            car.accelerationForce = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            car.brakingForce = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            car.allowedMovementMode = CarInput.MovementAllowMode.RelativeToRoad;
            car.allowedMovementArea = new Rect(0f, 0f, 1f, 1f);
            car.damageEffect = SpriteFX.FXType.HitEffect_BulletHit;
            car.destructionEffect = SpriteFX.FXType.HitEffect_MediumExplosion;
            return car;
        }

        /// <summary>The player's gun: a crosshair module child (its scope with tracer and ammo counter as its child).</summary>
        static void Crosshair(CarInput car, WeaponData weapon)
        {
            GameObject moduleObject = Child(car.gameObject, "CrosshairModule");
            moduleObject.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            CarInputCrosshairModule module = moduleObject.AddComponent<CarInputCrosshairModule>();
            module.parentInput = car;
            module.weaponData = weapon;
            module.minRadius = 1f;
            GameObject scope = Child(moduleObject, "AimCrosshair");
            scope.transform.localPosition = new Vector3(2f, 0f, 0f);
            module.aimCrosshair = scope.transform;
            UI_PlayerAimScope_Chase aim = scope.AddComponent<UI_PlayerAimScope_Chase>();
            aim.owner = module;
            aim.animator = scope.AddComponent<Animator>();
            aim.mainSprite = scope.AddComponent<SpriteRenderer>();
            aim.ammoCounter = Child(scope, "AmmoCounter").AddComponent<SpriteRenderer>();
            GameObject tracer = Child(scope, "Tracer");
            aim.tracer = tracer.AddComponent<LineTracer>();
            aim.tracer.meshFilter = tracer.AddComponent<MeshFilter>();
            aim.tracer.meshRenderer = tracer.AddComponent<MeshRenderer>();
        }

        /// <summary>A chase gun: bursts of burstCount chase bullets from eight fire points around the car.</summary>
        static WeaponData Gun(string name, int ammo, int burstCount)
        {
            WeaponData weapon = ScriptableObject.CreateInstance<WeaponData>();
            weapon.name = name;
            weapon.maxAmmo = ammo;
            weapon.bulletReloadedPerClick = ammo;
            weapon.fireRate = 8f;
            weapon.burstCount = burstCount;
            weapon.range = 20f;
            weapon.bulletType = BulletManager.BulletType.ChaseBullet;
            weapon.firePoints = Enumerable.Range(0, 8).Select(i => new FirePointInfo
            {
                firePoint = new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f)) * 0.8f,
            }).ToArray();
            return weapon;
        }

        /// <summary>A scrolling quad: a MeshRenderer whose material carries a blank texture of the given width.</summary>
        static Transform Quad(GameObject parent, string name, int textureWidth)
        {
            GameObject go = Child(parent, name);
            Material material = new Material(FootPrefabs.Blank<Material>(name));
            material.mainTexture = new Texture2D(textureWidth, 512);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            go.AddComponent<MeshFilter>();
            return go.transform;
        }
    }
}
