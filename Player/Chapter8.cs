// The start: what story chapter 8 (the cathedral, e1_l7_intro0_duomo to e1_l7_2_duomo) loads and reads beyond the foot and chase scenes' common pieces.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the characters its scripts spawn (an armed
    /// npc, the boss and his men, lanzetta), the stolen car and the police car, the props its scripts play in the characters' place, and the
    /// fields its scene scripts read: each level's next level (the second intro leads to the chase, the chase to the
    /// square, the square to the cathedral, the cathedral to the roof), the props, the boss's data, the player's
    /// controllers and the epilogue comic.
    /// </summary>
    public static class Chapter8
    {
        public const string ARMED_NPC_SPAWNER = FootPrefabs.SPAWNERS + "spawner_npc_pistol";
        public const string BOSS_SPAWNER = FootPrefabs.SPAWNERS + "spawner_torinese_duomo";
        public const string GUNMAN_SPAWNER = FootPrefabs.SPAWNERS + "spawner_gunman_duomo";
        public const string LANZETTA_SPAWNER = FootPrefabs.SPAWNERS + "spawner_lanzetta";
        public const string POLICE_SPAWNER = FootPrefabs.SPAWNERS + "spawner_vehicle_police_duomo";
        public const string STOLEN_CAR = "Prefabs/Props/car17";
        public const string ALTAR = "Prefabs/Props/altar";
        const string TITLE = "menu_levelSelect_levelTitle_8";
        const string SUBTITLE = "menu_levelSelect_levelDesc_8";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The square and the street: 20 x 8 units; the cathedral's square: 33 x 26; its nave: 21 x 24; its roof: 20 x 8.
            FootPrefabs.Background("e1_l7_intro0_duomo", 1280);
            FootPrefabs.Background("e1_l7_intro1_duomo", 1280);
            FootPrefabs.Background("e1_l7_0_duomo", 2112);
            FootPrefabs.Background("e1_l7_2_duomo", 1280);
            // The nave's script reads the top of its picture (where the boss climbs to): 24 units high.
            FootPrefabs.Background("e1_l7_1_duomo", 21f, 24f);

            CharacterSpawner enemySpawner = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy");
            CharacterData enemy = enemySpawner.characterData;
            // Lucia's companion: a gun and an idle brain (the square's script stops every brain
            // tagged as an enemy, as spawned characters are), moved by the scripts.
            CharacterData armed = FootPrefabs.Data("npc_pistol", enemy.weaponData, CharacterData.ArtificialIntelligenceBrain.Idle);
            armed.factionID = ArtificialIntelligence.Runtime.AIFactions.CIVILIAN;
            FootPrefabs.Spawner(ARMED_NPC_SPAWNER, armed, CharacterInput.ControllerMode.ScriptControlled);
            // The boss fires the enemy's pattern three seconds apart and aims as loosely as the bosses' scripts set theirs. In the
            // nave, an idle brain its script sends from point to point; in his fights, the enemy's brain, holding his ground.
            CharacterData.AllowedPatterns[] bossPatterns = System.Array.ConvertAll(enemy.allowedPatterns, p => new CharacterData.AllowedPatterns { movemenBehaviour = p.movemenBehaviour, AIPatterns = p.AIPatterns, patternCooldown = 3f });
            CharacterData boss = Boss("torinese", CharacterData.ArtificialIntelligenceBrain.Idle, enemy, bossPatterns);
            FootPrefabs.Spawner(BOSS_SPAWNER, boss, CharacterInput.ControllerMode.AI);
            CharacterData bossFight = Boss("torinese_fight", CharacterData.ArtificialIntelligenceBrain.Enemy, enemy, bossPatterns);
            bossFight.forbiddenBehaviours = enemy.forbiddenBehaviours;
            // His men, who come to his side: the enemy, down at one hit, aiming as loosely as the hardest difficulty's floor
            // (0.9, CharacterSpawner) says the game's gunmen do below it.
            CharacterData gunman = FootPrefabs.Data("gunman_duomo", enemy.weaponData, enemy.AIBrain);
            gunman.factionID = enemy.factionID;
            gunman.allowedPatterns = enemy.allowedPatterns;
            gunman.forbiddenBehaviours = enemy.forbiddenBehaviours;
            gunman.hitPoints = 1;
            gunman.aimPrecision = 0.5f;
            FootPrefabs.Spawner(GUNMAN_SPAWNER, gunman, CharacterInput.ControllerMode.AI);
            // The roof's standoff: lanzetta with tony's pistol, moved by the script alone.
            WeaponData pistol = Resources.Load<CharacterSpawner>(Chapter2.TONY_SPAWNER).characterData.weaponData;
            FootPrefabs.Spawner(LANZETTA_SPAWNER, FootPrefabs.Data("lanzetta", pistol, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);

            // The car Lucia's companion breaks into, its foot box on the ground.
            MapObject stolenCar = Prefab(STOLEN_CAR).AddComponent<MapObject>();
            BoxCollider2D carFoot = Child(stolenCar.gameObject, "Foot").AddComponent<BoxCollider2D>();
            carFoot.size = new Vector2(2.5f, 0.6f);
            stolenCar.footArea = stolenCar.GetComponent<MapObjectBehaviour>().footArea = carFoot;
            // The police car that drives past while the player walks up to it: its siren and the animator the script stops.
            GameObject police = Prefab("Prefabs/Vehicles/police_car_duomo");
            police.AddComponent<Rigidbody2D>().gravityScale = 0f;
            VehicleInput policeInput = police.AddComponent<VehicleInput>();
            policeInput.renderer_body = police.AddComponent<SpriteRenderer>();
            police.AddComponent<Animator>();
            Child(police, "Siren");
            Prefab(POLICE_SPAWNER).AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { policeInput };
            AnimatedProp(ALTAR).AddComponent<MapObject>();

            UI_LevelSelector.LevelLoaderDescription chase = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.CarScene,
                sceneOverride = "ChaseScene_7_Duomo",
                title = TITLE,
                subtitle = SUBTITLE,
            };

            SceneScript_e1_l7_intro0_duomo square = Script<SceneScript_e1_l7_intro0_duomo>();
            square.nextLevelDescriptor_flow = Level("e1_l7_intro1_duomo");
            // A skip of the intros goes to the chase.
            square.nextLevelDescriptor_skip = chase;

            SceneScript_e1_l7_intro1_duomo street = Script<SceneScript_e1_l7_intro1_duomo>();
            street.nextLevelDescriptor_flow = street.nextLevelDescriptor_skip = chase;
            street.prop_char01PickLock = AnimatedProp("Prefabs/Props/char01_pickLock");
            street.car17_brokenWindow = FootPrefabs.Blank<Sprite>("car17_brokenWindow");

            SceneScript_e1_l7_c0_duomo chaseScript = Script<SceneScript_e1_l7_c0_duomo>();
            chaseScript.nextLevelDescriptor = Level("e1_l7_0_duomo");
            chaseScript.music_name = "mus_level_07";

            SceneScript_e1_l7_0_duomo cathedralSquare = Script<SceneScript_e1_l7_0_duomo>();
            // The car drives in with its exhaust smoking and opens its doors (its one-shot).
            GameObject arrival = AnimatedProp("Prefabs/Props/car17_duomoArrival");
            Child(arrival, "ExhaustSmoke").AddComponent<ParticleSystem>();
            cathedralSquare.prop_car17_DuomoArrival = arrival;
            // The body falling from the roof: its height above the ground, its fall a loop, its landing a one-shot.
            GameObject falling = AnimatedProp("Prefabs/Props/npc_falling");
            falling.AddComponent<MapObjectBehaviour>();
            cathedralSquare.prop_fallingNPC = falling;
            cathedralSquare.bossData = bossFight;

            SceneScript_e1_l7_1_duomo nave = Script<SceneScript_e1_l7_1_duomo>();
            nave.nextLevelDescriptor = Level("e1_l7_2_duomo");
            // The chase's spotlight, its spot on the lights' layer: the boss can be hit only while he stands in one.
            nave.spotLight = Resources.Load<LightSource_SpotCone>("Prefabs/Vehicles/Chase/Spotlight");
            nave.spotLight.spotRenderer.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.LIGHT_SOURCES);
            nave.epilogueMotionComicData = Chapter0.Comic("lv07_epilogue");
            nave.prop_boss03_executionProp = AnimatedProp("Prefabs/Props/boss03_execution");
            // Piero dropping his glasses: his torso and legs, hidden once he is back.
            GameObject glasses = AnimatedProp("Prefabs/Props/char01_dropGlasses");
            Child(glasses, "Torso");
            Child(glasses, "Legs");
            nave.prop_pieroDropGlasses = glasses;
            nave.char01Animator_gun = PlayerController("char01_gun");
            nave.char01Animator_noGlasses = PlayerController("char01_noGlasses");
            // The henchmen that come to the boss's sides in the final fight.
            CharacterSpawner gunmen = Resources.Load<CharacterSpawner>(GUNMAN_SPAWNER);
            nave.bossSidekicks = new[] { gunmen, gunmen };
            nave.boss_finalFightData = bossFight;
        }

        static CharacterData Boss(string name, CharacterData.ArtificialIntelligenceBrain brain, CharacterData enemy, CharacterData.AllowedPatterns[] patterns)
        {
            CharacterData boss = FootPrefabs.Data(name, enemy.weaponData, brain);
            boss.factionID = enemy.factionID;
            boss.allowedPatterns = patterns;
            boss.aimPrecision = 0.15f;
            return boss;
        }

        /// <summary>The chapter's foot level under Serialized/LevelData.</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = TITLE,
                subtitle = SUBTITLE,
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + level),
                allow2Players = true,
            };
        }

        /// <summary>A prop the scripts play: its sprite and the generic animator.</summary>
        static GameObject AnimatedProp(string path)
        {
            GameObject prop = Prefab(path);
            prop.AddComponent<SpriteRenderer>();
            prop.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return prop;
        }

        static AnimatorOverrideController PlayerController(string name)
        {
            return new AnimatorOverrideController { name = name, runtimeAnimatorController = Controllers.Character };
        }
    }
}
