// The start: what story chapter 2 (the warehouse, e1_l2_intro0_deposito to e1_l2_5_deposito) loads and reads beyond the foot scene's common pieces.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the props its scripts find, move and
    /// animate (the people of the bar, doors, trams at a standstill, the locker), its vehicles (a
    /// crashing tram, ciro's boss tram), the characters it spawns (tony, ciro, beretta and his wife, the gang's
    /// gunmen), and the fields its scene scripts read: the level descriptors (the intro's skip and the scooter ride lead
    /// to e1_l2_0, the last room to the prison chapter), curves, sprites, looks, the reinforcements and the comics.
    /// </summary>
    public static class Chapter2
    {
        public const string PROP = "Prefabs/Props/prop";
        public const string ANIMATED_PROP = "Prefabs/Props/animated_prop";
        public const string NPC_PROP = "Prefabs/Props/npc_prop";
        public const string TONY_SPAWNER = FootPrefabs.SPAWNERS + "spawner_tony";
        public const string THUG_SPAWNER = FootPrefabs.SPAWNERS + "spawner_thug";
        public const string KNIFE = "Prefabs/Powerups/powerup_knife";
        const string LEVELS = "Serialized/LevelData/";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The bar and the street outside: 16 x 8 and 20 x 8 units; the warehouse yard, which the camera pans down: 24 x 26 units.
            FootPrefabs.Background("e1_l2_intro0_deposito", 16, 8);
            FootPrefabs.Background("e1_l2_intro1_deposito", 20, 8);
            FootPrefabs.Background("e1_l2_0_deposito", 24, 26);
            // The warehouse by the tram stop: 30 x 8 units.
            FootPrefabs.Background("e1_l2_1_deposito", 30, 8);
            // The depot and its tram platform: 20 x 8 and 24 x 14 units.
            FootPrefabs.Background("e1_l2_2_deposito", 20, 8);
            FootPrefabs.Background("e1_l2_2a_deposito", 24, 14);
            // The tram yard, tracks one under the other: 24 x 24 units.
            FootPrefabs.Background("e1_l2_3_deposito", 24, 24);
            // The street the tram boss drives down: 80 x 10 units; then a corridor and the last room, 20 x 8 and 16 x 8.
            FootPrefabs.Background("e1_l2_4_deposito", 80, 10);
            FootPrefabs.Background("e1_l2_4a_deposito", 20, 8);
            FootPrefabs.Background("e1_l2_5_deposito", 16, 8);
            Props();
            Trams();
            Characters();
            ScriptFields();
        }

        static void Props()
        {
            // Props the scripts find, move or hide (a parked car, doors, a tram), scaled in the data; the animated
            // ones (a tram, its window) play the generic layout.
            Chapter0.Prop(PROP, new Vector2(1f, 0.3f));
            Chapter0.Prop(ANIMATED_PROP, new Vector2(1f, 0.3f)).gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;

            // Someone the script plays a gesture on (the table bang) and who waits, as the bar's people.
            Chapter0.Prop(NPC_PROP, new Vector2(0.6f, 0.3f)).gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.NPCProp;

            // The locker the player shoots open (a box of its height for his shots) and the knife he picks up.
            MapObject locker = Chapter0.Prop("Prefabs/Props/locker", new Vector2(1f, 0.3f));
            locker.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            locker.solidArea = Chapter0.Box(locker.gameObject, "Solid", new Vector2(1f, 2f), 1f);
            locker.solidArea.isTrigger = true;
            GameObject knife = Prefab(KNIFE);
            knife.AddComponent<CircleCollider2D>().isTrigger = true;
            knife.GetComponent<CircleCollider2D>().radius = 0.25f;
            knife.AddComponent<PickablePowerup_Weapon>().spriteRenderer = knife.AddComponent<SpriteRenderer>();
        }

        static void Characters()
        {
            WeaponData pistol = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_player").characterData.weaponData;
            // Tony: the scripts walk him, draw his gun and have him strangle.
            FootPrefabs.Spawner(TONY_SPAWNER, FootPrefabs.Data("tony", pistol, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);
            // The last room: beretta draws a gun, his wife comes at the player.
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_beretta", FootPrefabs.Data("beretta", pistol, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_wife", FootPrefabs.Data("wife", null, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);
            // Ciro on foot, walking off once his tram is beaten.
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_ciro", FootPrefabs.Data("ciro", null, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);
            // The gang's gunmen the scripts send in waves: the start's enemy, down at one hit, with a slower pistol, firing
            // half a second then pausing two in its combat behaviours and aiming loosely, so a player can hold out against a wave.
            CharacterData enemy = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData;
            CharacterData thug = FootPrefabs.Data("thug", FootPrefabs.Weapon("thug_pistol", 6, 1f, 8f), enemy.AIBrain);
            thug.factionID = enemy.factionID;
            AI_PatternData burst = ScriptableObject.CreateInstance<AI_PatternData>();
            burst.name = "thug_burst";
            burst.signatures = new[] { new ArtificialIntelligence.DataStructures.PatternActionSignature { duration = 0.5f } };
            thug.allowedPatterns = System.Array.ConvertAll(enemy.allowedPatterns, p => new CharacterData.AllowedPatterns { movemenBehaviour = p.movemenBehaviour, AIPatterns = new[] { burst }, patternCooldown = 2f });
            thug.forbiddenBehaviours = enemy.forbiddenBehaviours;
            thug.hitPoints = 1;
            thug.aimPrecision = 0.1f;
            FootPrefabs.Spawner(THUG_SPAWNER, thug, CharacterInput.ControllerMode.AI);
        }

        static void Trams()
        {
            // A tram, driven by its spawner's angle; and ciro's, which takes the player's shots on a body-sized character
            // and its driver's on another (the script hides and shows its window, lights and glass).
            Prefab(FootPrefabs.SPAWNERS + "spawner_vehicle_tram").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { Tram("tram") };
            VehicleInput bossTram = Tram("bossTram");
            Dummy(bossTram.transform, new Vector2(0f, 1.2f), new Vector2(5.6f, 2f));
            // The cab at the front (the left end: it drives left), its driver high enough that his bursts fly over the road.
            Transform cab = bossTram.transform.Find("Driver");
            cab.localPosition = new Vector3(-2.4f, 2f, 0f);
            Dummy(cab, Vector2.zero, new Vector2(0.4f, 0.8f));
            Child(bossTram.gameObject, "AnimatedWindow").AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            GameObject lights = Child(bossTram.gameObject, "Headlights");
            lights.SetActive(false);
            Child(lights, "Left").AddComponent<SpriteRenderer>();
            Child(lights, "Right").AddComponent<SpriteRenderer>();
            GameObject tramBody = Child(bossTram.gameObject, "Body");
            Child(tramBody, "Head").AddComponent<SpriteRenderer>();
            GameObject windows = Child(tramBody, "BreakableWindows");
            for (int i = 0; i < 6; i++)
            {
                GameObject window = Child(windows, "Window" + i);
                window.AddComponent<SpriteRenderer>();
                BreakableProp glass = window.AddComponent<BreakableProp>();
                glass.animator = window.AddComponent<Animator>();
                glass.animator.runtimeAnimatorController = Controllers.Generic;
                glass.destroyEffect = SpriteFX.FXType.HitEffect_GlassParticles;
                glass.fxCount = 1;
            }
            Prefab(FootPrefabs.SPAWNERS + "spawner_vehicle_bossTram").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { bossTram };
        }

        static void ScriptFields()
        {
            // Skipping the intro (held Pause) and the scooter ride lead to the warehouse yard.
            Script<SceneScript_e1_l2_intro0_deposito>().nextLevelDescriptor = Next("e1_l2_0_deposito", 2);
            SceneScript_e1_l2_intro1_deposito outside = Script<SceneScript_e1_l2_intro1_deposito>();
            outside.nextLevelDescriptor = Next("e1_l2_0_deposito", 2);
            // The engine revs up as he mounts, then opens up as he rides off.
            outside.scooterEngineRPMCurve = AnimationCurve.Linear(0f, 0f, 3f, 1.5f);
            // The wrecks left at the stops, and who comes out of the third tram.
            SceneScript_e1_l2_3_deposito yard = Script<SceneScript_e1_l2_3_deposito>();
            yard.crashedTramSprite_front = FootPrefabs.Blank<Sprite>("crashedTram_front");
            yard.crashedTramSprite_back = FootPrefabs.Blank<Sprite>("crashedTram_back");
            yard.tramReinforcements = new[] { Resources.Load<CharacterSpawner>(THUG_SPAWNER) };
            // The tram's damage stages, ciro's three looks (unarmed, armed, jumping out of the cab), the showcase uzi.
            SceneScript_e1_l2_4_deposito street = Script<SceneScript_e1_l2_4_deposito>();
            street.tramDamagePhases = Chapter0.Frames("bossTram_damage", 5);
            street.boss_noGunAnimator = Look("ciro_noGun");
            street.boss_gunAnimator = Look("ciro_gun");
            street.boss_jumpOutAnimator = Look("ciro_jumpOut");
            street.powerup_uzi = Resources.Load<PickablePowerup_Weapon>(FootCombatPrefabs.POWERUP_UZI);
            Script<SceneScript_e1_l2_4a_deposito>().powerup_uzi = street.powerup_uzi;
            // The ending: the locker door shot once to three times, the knife, the last looks of whoever was spared, the
            // comics of either choice and the anonymous call; then the prison chapter.
            SceneScript_e1_l2_5_deposito room = Script<SceneScript_e1_l2_5_deposito>();
            room.lockerDoorSprites = Chapter0.Frames("locker_door", 3);
            room.lockerAnimators = new[] { Look("locker_shot1"), Look("locker_shot2"), Look("locker_shot3") };
            room.knifeprop_powerup = Resources.Load<PickablePowerup_Weapon>(KNIFE);
            room.wife_finalFrameNoKnife = FootPrefabs.Blank<Sprite>("wife_noKnife");
            room.executionProp_beretta = FootPrefabs.Blank<Sprite>("execution_beretta");
            room.executionProp_wife = FootPrefabs.Blank<Sprite>("execution_wife");
            room.comicData_beretta = Chapter0.Comic("lv02_beretta");
            room.comicData_wife = Chapter0.Comic("lv02_wife");
            room.anonymousCallMotionComic = Chapter0.Comic("lv02_anonymousCall");
            room.nextLevelDescriptor = Next("e1_lc_intro0_carcere", 3);
        }

        /// <summary>A tram at Prefabs/Vehicles/name: six units long on its foot box, its body blank art three units high
        /// standing on it; the "Driver" in its cab plays the generic layout; the front door opens on a trigger.</summary>
        static VehicleInput Tram(string name)
        {
            GameObject tram = Prefab("Prefabs/Vehicles/" + name, name);
            VehicleInput input = tram.AddComponent<VehicleInput>();
            tram.GetComponent<Rigidbody2D>().gravityScale = 0f;
            input.renderer_body = tram.AddComponent<SpriteRenderer>();
            input.renderer_body.sprite = Sprite.Create(new Texture2D(384, 192), new Rect(0f, 0f, 384f, 192f), new Vector2(0.5f, 0f), 64f);
            BoxCollider2D foot = tram.AddComponent<BoxCollider2D>();
            foot.size = new Vector2(6f, 0.5f);
            input.footCollider = tram.AddComponent<MapObjectBehaviour>().footArea = foot;
            tram.AddComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorTrigger;
            GameObject driver = Child(tram, "Driver");
            driver.AddComponent<SpriteRenderer>();
            driver.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return input;
        }

        /// <summary>A "DummyCharacter" under parent: the start's character (no crosshair, riding along without a body of
        /// its own) that takes the shots on a box of that size.</summary>
        static void Dummy(Transform parent, Vector2 position, Vector2 size)
        {
            GameCharacter dummy = Object.Instantiate(FootPrefabs.Character, parent);
            dummy.name = "DummyCharacter";
            dummy.transform.localPosition = position;
            CharacterInput input = dummy.GetComponent<CharacterInput>();
            Object.DestroyImmediate(input.aimCrosshair.gameObject);
            dummy.GetComponent<Rigidbody2D>().isKinematic = true;
            dummy.GetComponent<CircleCollider2D>().isTrigger = true;
            input.coarseCollider.size = size;
        }

        /// <summary>A look of a scripted prop: its own override of the generic layout.</summary>
        static RuntimeAnimatorController Look(string name)
        {
            return new AnimatorOverrideController { name = name, runtimeAnimatorController = Controllers.Generic };
        }

        /// <summary>The descriptor of a level that story chapter (its title and subtitle) goes on to.</summary>
        static UI_LevelSelector.LevelLoaderDescription Next(string level, int chapter)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_" + chapter,
                subtitle = "menu_levelSelect_levelDesc_" + chapter,
                levelToLoad = Resources.Load<TextAsset>(LEVELS + level),
                allow2Players = true,
            };
        }
    }
}
