// The start: the car chase scenes ("ChaseScene_*"), each a scrolling street with the player's car, the
// pursuers and obstacles its scene script drives, and the prefabs those scripts spawn.
using System;
using System.Linq;
using FMODUnity;
using UnityEngine;
using static Player.Scenes;
using Object = UnityEngine.Object;

namespace Player
{
    /// <summary>
    /// Registers the chase scene setups the code loads by name. Each holds a CarSceneRenderer (street,
    /// background and foreground quads, props, cars layer) with its scene script, the player's car with
    /// its crosshair module, the pools, and a UIInitializer that loads the interface in car mode.
    /// </summary>
    public static class ChaseScenes
    {
        /// <summary>The street: 14 x 6 units, centred on the world's origin as the scripts' road-relative areas take it (narrow enough
        /// that the Ringhiera van's 10-unit shots cross from -0.4 to +0.4 of its width); the camera shows its whole width.</summary>
        public static readonly Vector3 STREET_SCALE = new Vector3(14f, 6f, 1f);
        public const float STREET_Y = 0f;
        public const int ROLLING_SPEED = 500;

        public static CarInput EnemyCar, EnemyBike, ArmedBike, GrenadeCar, BossVan, Civilian;
        public static StreetObstacle Obstacle;
        public static VehicleInput Tram;
        public static PooledObject GlassParticle;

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
            // The Ringhiera script fires its gunman's bullets from 1.1 units right of its centre: outside its solid area.
            BossVan.solidArea.GetComponent<BoxCollider2D>().size = new Vector2(2f, 1f);
            GrenadeCar = Car(Prefab("Prefabs/Vehicles/Chase/GrenadeCar"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer_Armed, ROLLING_SPEED + 40);
            GrenadeCar.throwableData = Grenades("chase_enemy_grenades");

            GameObject tram = Prefab("Prefabs/Vehicles/Chase/Tram");
            tram.AddComponent<Rigidbody2D>().gravityScale = 0f;
            Tram = tram.AddComponent<VehicleInput>();
            Tram.renderer_body = tram.AddComponent<SpriteRenderer>();
            BoxCollider2D tramFoot = tram.AddComponent<BoxCollider2D>();
            tramFoot.size = new Vector2(8f, 1.2f);
            Tram.footCollider = tramFoot;
            Tram.speed = 5f;
            tram.AddComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorTrigger;

            // The tram's broken glass: a sprite effect with a body, pushed to trail behind.
            GlassParticle = Prefab("Prefabs/Pooled/GlassParticle").AddComponent<PooledObject>();
            GlassParticle.gameObject.AddComponent<SpriteRenderer>();
            GlassParticle.gameObject.AddComponent<Animator>();
            GlassParticle.gameObject.AddComponent<Rigidbody2D>().gravityScale = 0f;

            GameObject obstacle = Prefab("Prefabs/Vehicles/Chase/Obstacle");
            obstacle.AddComponent<SpriteRenderer>();
            obstacle.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            Obstacle = obstacle.AddComponent<StreetObstacle>();

            GameObject comic = Prefab("Prefabs/MotionComic/ChaseComic");
            ComicAssets.MakeEngine(Child(comic, "Comic"), Child(comic, "Convo"));

            // The chase grenade hits the cars within a car's length of where it lands.
            var chaseGrenade = (Grenade_Chase)FootPrefabs.GrenadeChase;
            chaseGrenade.splashDamageRange = 1.5f;
            chaseGrenade.impactEffect_floor = SpriteFX.FXType.HitEffect_MediumExplosion;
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
                // Pursuers wait off screen behind the player (the road rolls left); the bike fight clears them.
                for (int i = 0; i < 2; i++)
                {
                    CarInput enemy = Car(Child(cars, "Pursuer_" + i), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.AIPursuer, ROLLING_SPEED + 40);
                    enemy.transform.position = new Vector3(STREET_SCALE.x * (0.6f + 0.2f * i), STREET_Y + (i == 0 ? 1.5f : -1.5f), 0f);
                }
                // Shown as the wrecked van slides down and back: barriers across the lower lanes ahead, rolling into it.
                GameObject barriers = Child(cars, "FinalBossObstacles");
                barriers.SetActive(false);
                for (int i = 0; i < 3; i++)
                {
                    GameObject barrier = Object.Instantiate(Obstacle.gameObject, barriers.transform);
                    barrier.transform.position = new Vector3(-STREET_SCALE.x * 0.6f, STREET_Y - 0.6f - i, 0f);
                }
            });
            Scene<SceneScript_e1_l3_c1_darsenaIntro>("ChaseScene_3_DarsenaIntro", CarSceneRenderer.Direction.Left, script => script.comicController = comic, null);
            Scene<SceneScript_e1_l4_c0_metro>("ChaseScene_4_Metro", CarSceneRenderer.Direction.Right, script =>
            {
                script.comicController = comic;
                script.enemies = new[] { EnemyCar, ArmedBike };
                script.tramBoss = BossVan;
                script.weaponData_Uzi_singlePlayer = script.weaponData_Uzi_2Players = Gun("chase_uzi_tram", 30, 3);
                script.weaponData_shotgun = Gun("chase_shotgun_tram", 2, 1);
                script.tramIntegritySprites = new[] { FootPrefabs.Blank<Sprite>("TramIntegrity") };
            }, (chase, player) =>
            {
                // The player drives a tram on the upper line, above the street the enemies drive on (the crosshair stays
                // below it); eight windows, each with its glass (the first child, broken by the script);
                // passengers ([p2 p3 p4] _ [p1]) sit at 0-2 and 5 and shoot with the driver's layer of the car controller.
                GameObject windows = Child(player.gameObject, "Windows");
                for (int i = 0; i < 8; i++)
                {
                    GameObject window = Child(windows, i.ToString());
                    window.transform.localPosition = new Vector3(-2.8f + 0.8f * i, 0.3f, 0f);
                    Child(window, "Glass").AddComponent<SpriteRenderer>();
                    if (i <= 2 || i == 5)
                    {
                        GameObject npc = Child(window, "Npc");
                        npc.AddComponent<SpriteRenderer>();
                        npc.AddComponent<Animator>().runtimeAnimatorController = Controllers.Car;
                    }
                }
                Child(Child(player.gameObject, "Body"), "Front").AddComponent<SpriteRenderer>();
                // On its own line, outside the cars layer: the boss's checkpoint hides the cars there that are not scripted.
                player.transform.SetParent(chase.transform);
                player.transform.position = new Vector3(player.transform.position.x, STREET_Y + 2.2f, 0f);
                player.GetComponent<BoxCollider2D>().size = new Vector2(7f, 1.2f);
                player.solidArea.GetComponent<BoxCollider2D>().size = new Vector2(6.6f, 1f);
                player.allowedMovementArea = new Rect(0f, 2.2f, 1f, 0.1f);

                // The enemy tram waits hidden behind, on the lower line; only its gunmen (named by their index, ducking
                // behind its windows) take bullets.
                CarInput enemyTram = Car(Child(chase.carsLayer.gameObject, "Vehicle_Chase_EnemyTram"), Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.Scripted, ROLLING_SPEED);
                enemyTram.gameObject.SetActive(false);
                enemyTram.transform.position = new Vector3(-STREET_SCALE.x * 0.7f, STREET_Y - 1.6f, 0f);
                enemyTram.allowedMovementArea = new Rect(0f, -1.6f, 2f, 0.1f);
                enemyTram.solidArea.enabled = false;
                GameObject enemyWindows = Child(enemyTram.gameObject, "Windows");
                GameObject props = Child(enemyWindows, "BreakableProps");
                GameObject gunmen = Child(enemyWindows, "Enemies");
                for (int i = 0; i < 3; i++)
                {
                    BreakableProp glass = Child(props, "Glass_" + i).AddComponent<BreakableProp>();
                    glass.transform.localPosition = new Vector3(-0.8f + 0.8f * i, 0.3f, 0f);
                    glass.animator = glass.gameObject.AddComponent<Animator>();
                    GameCharacter gunman = Object.Instantiate(FootPrefabs.Character, gunmen.transform);
                    gunman.name = i.ToString();
                    gunman.tag = Globals.TagDictionary.ENEMY;
                    gunman.transform.localPosition = glass.transform.localPosition;
                    gunman.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.ScriptControlled;
                    // The script drives its animator alone (its ammo count included): no input of its own writes over it, nor a crosshair of its own.
                    gunman.GetComponent<CharacterInput>().aimCrosshair.gameObject.SetActive(false);
                    gunman.GetComponent<CharacterInput>().enabled = false;
                    gunman.GetComponent<Rigidbody2D>().isKinematic = true;
                    gunman.GetComponent<CameraTarget>().enabled = false;
                }
                Child(Child(enemyTram.gameObject, "Body"), "Front").AddComponent<SpriteRenderer>();

                // The spawner sends trams down the other line when the script triggers it.
                GameObject tramSpawner = Child(chase.carsLayer.gameObject, "spawner_Vehicle_Tram");
                tramSpawner.transform.position = new Vector3(STREET_SCALE.x * 0.6f, STREET_Y - 1.6f, 0f);
                VehicleSpawner spawner = tramSpawner.AddComponent<VehicleSpawner>();
                spawner.vehiclePrefabs = new[] { Tram };
                spawner.spawnAngle = 180f;
                spawner.triggered = true;
                GameObject bumper = Child(chase.backgrounds[0].gameObject, "ImmissionBumper");
                bumper.AddComponent<BoxCollider2D>().isTrigger = true;
            });
            Scene<SceneScript_e1_l5_c0_colonne>("ChaseScene_5_Colonne", CarSceneRenderer.Direction.Right, script =>
            {
                script.comicController = comic;
                script.sidekickBikePrefab = EnemyBike;
                script.civilianCars = new[] { Civilian };
                script.enemies = new[] { EnemyBike, ArmedBike, EnemyCar };
            }, null);

            // The boat chase (reached through a level descriptor's sceneOverride): the player throws grenades at a barge
            // whose sailors push barrels into the water, then jumps onto it from a ramp.
            Scene<SceneScript_e1_l3_c0_darsena>("ChaseScene_3_Darsena", CarSceneRenderer.Direction.Left, script =>
            {
                script.chaseGrenadePrefab = chaseGrenade;
                script.floatingBarrelPrefab = Barrel();
                script.rampSprite = Art(3f, 1f);
                script.emptyGumboatSprite = Art(3f, 1.2f);
                script.spotlight = Spotlight();
                script.playerSpawner = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_player");
                DroppedSpriteFX debris = Prefab("Prefabs/Vehicles/Chase/BargeDebris").AddComponent<DroppedSpriteFX>();
                debris.GetComponent<Rigidbody2D>().gravityScale = 0f;
                debris.fallCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
                script.bargeDebries = debris;
            }, (chase, player) =>
            {
                // The gumboat: its body, the driver seat with the gunner (the crosshair's animator, thrown off at the jump), its spray.
                Child(player.gameObject, "Body").AddComponent<SpriteRenderer>();
                Animator gunner = Child(Child(player.gameObject, "Driver"), "Gunner").AddComponent<Animator>();
                gunner.runtimeAnimatorController = Controllers.Car;
                Child(player.gameObject, "FX_1");
                Child(player.gameObject, "FX_2");
                CarInputCrosshairModule module = player.transform.Find("CrosshairModule").GetComponent<CarInputCrosshairModule>();
                module.parentAnimator = gunner;
                module.weaponData = null;
                module.throwableData = Grenades("chase_grenades");

                // The barge comes in ahead, its deck facing the player; three sailors' spawners (bottom, middle, top lane)
                // and the grenade target at its middle.
                CarInput barge = Car(Child(chase.carsLayer.gameObject, "Vehicle_Chase_Barge"), Globals.TagDictionary.UNTAGGED, CarInput.ControllerMode.Scripted, ROLLING_SPEED);
                barge.transform.position = new Vector3(-STREET_SCALE.x * 0.5f - 8f, STREET_Y, 0f);
                barge.transform.localScale = new Vector3(-1f, 1f, 1f);
                barge.GetComponent<BoxCollider2D>().size = new Vector2(6f, 2.4f);
                barge.allowedMovementArea = new Rect(-STREET_SCALE.x * 0.4f, 0f, 0.5f, 0.6f);
                barge.ignoreCollisionPenalties = true;
                foreach (string lane in new[] { "B", "M", "T" })
                {
                    CharacterSpawner sailor = Object.Instantiate(Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_npc"), barge.transform);
                    sailor.name = "pusher_" + lane;
                    sailor.controllerMode = CharacterInput.ControllerMode.ScriptControlled;
                    sailor.triggered = true;
                    sailor.transform.localPosition = new Vector3(-1.5f, lane == "B" ? -0.8f : lane == "M" ? 0f : 0.8f, 0f);
                }
                GameObject target = Child(barge.gameObject, "GrenadeHitPoint");
                CarInput hitPoint = Car(target, Globals.TagDictionary.CAR_ENEMY, CarInput.ControllerMode.Scripted, ROLLING_SPEED);
                hitPoint.GetComponent<Rigidbody2D>().simulated = false;
                hitPoint.GetComponent<BoxCollider2D>().isTrigger = true;
                hitPoint.solidArea.enabled = false;
                hitPoint.GravityToCenter = false;
            });
            Scene<SceneScript_e1_l7_c0_duomo>("ChaseScene_7_Duomo", CarSceneRenderer.Direction.Left, script =>
            {
                script.comicController = comic;
                script.chaseGrenadePrefab = chaseGrenade;
                // The last two are the cars sent after the half-way switch.
                script.enemies = new[] { EnemyBike, EnemyCar, ArmedBike, GrenadeCar };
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
            player.transform.position = new Vector3(STREET_SCALE.x * 0.25f, STREET_Y, 0f);
            player.sound_damageSmall = player.sound_damageBig = "";
            // A bullet takes a seventh of its health (which recharges).
            player.bulletDamage = 0.15f;
            Child(player.gameObject, "Passenger");
            Crosshair(player, Gun("chase_uzi", 30, 3));
            addCars?.Invoke(chase, player);

            // An obstacle spawner ahead (the road rolls towards the back).
            GameObject spawnerObject = Child(cars, "ObstacleSpawner");
            CarInput spawnerCar = Car(spawnerObject, Globals.TagDictionary.UNTAGGED, CarInput.ControllerMode.Static, ROLLING_SPEED);
            spawnerCar.GetComponent<BoxCollider2D>().enabled = false;
            spawnerCar.GravityToCenter = false;
            spawnerCar.allowedMovementArea = new Rect(0f, 0f, 2f, 1f);
            spawnerObject.transform.position = new Vector3((direction == CarSceneRenderer.Direction.Left ? -1f : 1f) * STREET_SCALE.x * 0.55f, STREET_Y + 1f, 0f);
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
            SpriteFX effects = SpriteEffects();
            effects.carSceneRenderer = chase;
            effects.transform.Find("HitEffects/GlassParticles").GetComponent<GameobjectPool>().prefab = GlassParticle;
        }

        /// <summary>
        /// A chase vehicle: CarInput with its Animator, body, constant force and bounding box, the solid area
        /// bullets hit (a child on the solid objects layer), engine sounds and a road-relative movement area.
        /// </summary>
        static CarInput Car(GameObject go, string tag, CarInput.ControllerMode mode, int engineSpeed)
        {
            go.tag = tag;
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Car;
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
            // The Sticky cursor's return button clears the assisted aim on the scope's UI_PlayerAimScope: one with no owner, kept off.
            UI_PlayerAimScope assist = scope.AddComponent<UI_PlayerAimScope>();
            assist.tracer = aim.tracer;
            assist.enabled = false;
        }

        /// <summary>A chase gun: bursts of burstCount chase bullets from eight fire points around the car, a tenth of a
        /// second a shot (a chase gun's fireRate is the seconds between shots: the driver's shooting loop runs at 1 / fireRate).</summary>
        static WeaponData Gun(string name, int ammo, int burstCount)
        {
            WeaponData weapon = ScriptableObject.CreateInstance<WeaponData>();
            weapon.name = name;
            weapon.maxAmmo = ammo;
            weapon.bulletReloadedPerClick = ammo;
            weapon.fireRate = 0.1f;
            weapon.burstCount = burstCount;
            weapon.range = 36f;
            weapon.bulletType = BulletManager.BulletType.ChaseBullet;
            weapon.firePoints = Enumerable.Range(0, 8).Select(i => new FirePointInfo
            {
                firePoint = new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f)) * 0.8f,
            }).ToArray();
            return weapon;
        }

        /// <summary>Chase grenades: thrown from four points around the car (right, up, left, down), halfway through the driver's loop.</summary>
        static ThrowableData Grenades(string name)
        {
            ThrowableData grenades = ScriptableObject.CreateInstance<ThrowableData>();
            grenades.name = name;
            grenades.range = 12f;
            grenades.throwableType = BulletManager.ThrowableType.Grenade_Chase;
            grenades.audio_throw = "";
            grenades.throwPoints = Enumerable.Range(0, 4).Select(i => new ThrowPointInfo
            {
                throwPoint = new Vector2(Mathf.Cos(i * Mathf.PI / 2f), Mathf.Sin(i * Mathf.PI / 2f)) * 0.8f,
                animationDelay = 0.5f,
            }).ToArray();
            return grenades;
        }

        /// <summary>A floating barrel: an obstacle with a body (kinematic while pushed), rolling on the generic animator's loops.</summary>
        static StreetObstacle Barrel()
        {
            GameObject barrel = Prefab("Prefabs/Vehicles/Chase/FloatingBarrel");
            barrel.AddComponent<SpriteRenderer>();
            barrel.AddComponent<Animator>();
            barrel.AddComponent<BoxCollider2D>().size = new Vector2(0.8f, 0.8f);
            barrel.AddComponent<Rigidbody2D>().gravityScale = 0f;
            return barrel.AddComponent<StreetObstacle>();
        }

        /// <summary>The barge's spotlight: a cone mesh and the spot at its end.</summary>
        static LightSource_SpotCone Spotlight()
        {
            GameObject light = Prefab("Prefabs/Vehicles/Chase/Spotlight");
            LightSource_SpotCone cone = light.AddComponent<LightSource_SpotCone>();
            cone.meshFilter = light.AddComponent<MeshFilter>();
            light.AddComponent<MeshRenderer>();
            cone.spotRenderer = Child(light, "Spot").AddComponent<SpriteRenderer>();
            cone.spotLightRadius = 0.5f;
            cone.softessRadius = 0.8f;
            return cone;
        }

        /// <summary>Blank art of the given size in units (100 pixels a unit), for the sprites whose bounds the scripts measure.</summary>
        internal static Sprite Art(float width, float height)
        {
            return Sprite.Create(new Texture2D((int)(width * 100f), (int)(height * 100f)), new Rect(0f, 0f, width * 100f, height * 100f), new Vector2(0.5f, 0.5f), 100f);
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
