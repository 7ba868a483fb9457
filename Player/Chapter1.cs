// The start: the first story chapter (the tenement, e1_l1_*_ringhiera): its levels' backgrounds, the props and characters its data and scripts place, and its scene scripts' fields.
using MotionComic;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, what the chapter's levels load by path (blank backgrounds, the props its
    /// scripts animate or open, its characters' spawners and vehicles) and sets each SceneScript_e1_l1_* prefab's fields, so
    /// each level leads to the next: intro0 to intro3, 0, 0a, 0b, 1, 2, 2a, 3, then the chase, which ends the chapter.
    /// </summary>
    public static class Chapter1
    {
        public const string PROPS = "Prefabs/Props/";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // Blank backgrounds, centred on the origin as the maps are; the level data's bounds keep the player to its part.
            foreach (var (level, w, h) in new[] { ("intro0", 12f, 6f), ("intro1", 12f, 14f), ("intro2", 12f, 6f), ("intro3", 12f, 6f), ("0", 28f, 26f),
                ("0a", 12f, 6f), ("0b", 12f, 6f), ("1", 14f, 8f), ("2", 28f, 6f), ("2a", 26f, 6f), ("3", 22f, 31f) })
                FootPrefabs.Background(Name(level), w, h);
            // The player hears the world: the railing's opening moves his listener along with the scooter he rides in on.
            Child(FootPrefabs.Character.gameObject, "Listener").AddComponent<FMODUnity.StudioListener>();

            // A prop whose animator the scripts drive (gags, windows), and a neighbour's (the bartender's idle moves).
            Prop("prop_animated");
            Prop("prop_npc").GetComponent<Animator>().runtimeAnimatorController = Controllers.NPCProp;
            // The scooter: it blocks the feet, and puffs smoke while it rides.
            MapObject bike = Prop("bike");
            bike.footArea = Box(bike.gameObject, "Foot", new Vector2(1.2f, 0.2f), new Vector2(0f, 0.25f), false);
            Child(bike.gameObject, "ExhaustSmoke").AddComponent<ParticleSystem>().gameObject.SetActive(false);
            // A door: its solid box across the doorway keeps the feet out until a script opens it.
            MapObject door = Prop("door");
            door.solidArea = Box(door.gameObject, "Solid", new Vector2(1f, 0.4f), Vector2.zero, false);

            // A door that fades out while someone stands in its box (the baths' bathroom door).
            MapObject fading = Prop("door_disappearing");
            fading.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
            MapObjectDisappearingPart part = fading.gameObject.AddComponent<MapObjectDisappearingPart>();
            part.baseSprite = fading.GetComponent<SpriteRenderer>();
            part.disappearingSprite = Child(fading.gameObject, "Disappearing").AddComponent<SpriteRenderer>();
            part.disappearingColliders = new Collider2D[0];
            part.switchedObjects = new GameObject[0];
            // The fog over a room not yet entered: its box is the room.
            Prefab(PROPS + "fog").AddComponent<BoxCollider2D>().isTrigger = true;

            // The gunwoman in her bath: a shotgun, two shots a load; the scene script drives her.
            WeaponData shotgun = FootPrefabs.Weapon("shotgun", 2, 1.5f, 8f);
            shotgun.bulletType = BulletManager.BulletType.Shotgun;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_bathEnemy", FootPrefabs.Data("bathEnemy", shotgun, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.ScriptControlled);

            // The knife ladies: the armed enemy's brain and patterns with a knife, one hit kills them; Lucia, with her pistol.
            CharacterData enemy = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData;
            WeaponData knife = FootPrefabs.Weapon("knife", 99, 1f, 0.6f);
            knife.bulletType = BulletManager.BulletType.Melee;
            CharacterData knifeLady = FootPrefabs.Data("knifeLady", knife, CharacterData.ArtificialIntelligenceBrain.Enemy);
            knifeLady.factionID = enemy.factionID;
            knifeLady.allowedPatterns = enemy.allowedPatterns;
            knifeLady.hitPoints = 1;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_knifeLady", knifeLady, CharacterInput.ControllerMode.AI);
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_lucia", FootPrefabs.Data("lucia", enemy.weaponData, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);

            // L'africana, the boss of the courtyard: the armed enemy's brain, patterns and gun; she holds her ground by the van.
            CharacterData boss = FootPrefabs.Data("bossAfricana", enemy.weaponData, CharacterData.ArtificialIntelligenceBrain.Enemy);
            boss.factionID = enemy.factionID;
            boss.allowedPatterns = enemy.allowedPatterns;
            boss.forbiddenBehaviours = enemy.forbiddenBehaviours;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_bossAfricana", boss, CharacterInput.ControllerMode.AI);

            // The courtyard's vehicles: the van l'africana escapes in (its front door opens), the apecar, the police cars.
            VehicleInput van = Vehicle("van", 2.5f, 1.5f);
            van.doorFront = Child(van.gameObject, "DoorFront");
            van.GetComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorBool;
            Vehicle("apecar", 2f, 1.2f);
            Vehicle("police", 2.5f, 1.2f);

            // A small fire lights up around it, fading along its light's intensity curve.
            GameObject fireLight = Child(FootPrefabs.FireEffect.gameObject, "Light");
            fireLight.AddComponent<SpriteRenderer>().sharedMaterial = FootPrefabs.Blank<Material>("FireLight");
            fireLight.AddComponent<LightSource>();
            fireLight.AddComponent<LightSource_FX>().IntensityCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

            Script<SceneScript_e1_l1_intro0_ringhiera>().nextLevelDescriptor = Level("intro1");
            Script<SceneScript_e1_l1_intro1_ringhiera>().nextLevelDescriptor = Level("intro2");
            var intro2 = Script<SceneScript_e1_l1_intro2_ringhiera>();
            intro2.nextLevelDescriptor = Level("intro3");
            // The scooter's revs: starting up over 1.2 s, then rising as it rides off.
            intro2.scooterEngineRPMCurve = AnimationCurve.Linear(0f, 0.2f, 3f, 1.5f);
            var intro3 = Script<SceneScript_e1_l1_intro3_ringhiera>();
            intro3.nextLevelDescriptor = Level("0");
            intro3.openDoorSprite = FootPrefabs.Blank<Sprite>("door_open");
            Script<SceneScript_e1_l1_0_ringhiera>().nextLevelDescriptor = Level("0a");
            Script<SceneScript_e1_l1_0a_ringhiera>().chineseSpeechData = Comic("lv01_encounter01");
            // The chase ends the chapter and leads to the next one's first level.
            Script<SceneScript_e1_l1_c0_ringhiera>().nextLevelDescriptor = Level("e1_l2_intro0_deposito", 2);
            var courtyard = Script<SceneScript_e1_l1_3_ringhiera>();
            // The oil keeps burning at full light while the fight lasts; the interceptors are armed enemies.
            courtyard.persistentFlamesFXCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            courtyard.interceptorsData = enemy;
        }

        /// <summary>
        /// A vehicle the scene scripts drive on foot and its spawner (Prefabs/Spawners/spawner_vehicle_NAME): kinematic,
        /// its body's art w by h units standing on its pivot, its foot box along its bottom, the "Body" box bullets hit (its upper part),
        /// its engine's emitter and its animator.
        /// </summary>
        static VehicleInput Vehicle(string name, float w, float h)
        {
            GameObject go = Prefab("Prefabs/Vehicles/" + name);
            VehicleInput vehicle = go.AddComponent<VehicleInput>();
            go.GetComponent<Rigidbody2D>().gravityScale = 0f;
            go.GetComponent<Rigidbody2D>().isKinematic = true;
            vehicle.renderer_body = go.AddComponent<SpriteRenderer>();
            vehicle.renderer_body.sprite = Sprite.Create(new Texture2D((int)(w * 64f), (int)(h * 64f)), new Rect(0f, 0f, w * 64f, h * 64f), new Vector2(0.5f, 0f), 64f);
            BoxCollider2D foot = go.AddComponent<BoxCollider2D>();
            foot.size = new Vector2(w, 0.6f);
            foot.offset = new Vector2(0f, 0.3f);
            vehicle.footCollider = foot;
            go.AddComponent<MapObjectBehaviour>().footArea = foot;
            // Above the height of someone standing at its front: a shot at them passes under it.
            Box(go, "Body", new Vector2(w, h - 0.7f), new Vector2(0f, (h + 0.7f) * 0.5f), true).gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            go.AddComponent<FMODUnity.StudioEventEmitter>().Params = new[] { new FMODUnity.ParamRef { Name = AudioHelper.PARAMETER_NAME_ENGINE_RPM, Value = 1f } };
            go.AddComponent<Animator>();
            Prefab(FootPrefabs.SPAWNERS + "spawner_vehicle_" + name).AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { vehicle };
            return vehicle;
        }

        static string Name(string level) { return "e1_l1_" + level + "_ringhiera"; }

        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return Level(Name(level), 1);
        }

        /// <summary>A story level of a chapter, loaded as the level select loads one (its title and subtitle the chapter's).</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string levelName, int chapter)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_" + chapter,
                subtitle = "menu_levelSelect_levelDesc_" + chapter,
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + levelName),
            };
        }

        /// <summary>An in-game comic of one plain panel, drawn with the prelude's placeholder skeleton.</summary>
        internal static MotionComicData Comic(string name)
        {
            MotionComicData comic = ScriptableObject.CreateInstance<MotionComicData>();
            comic.name = name;
            comic.skin = ComicAssets.Prelude.skin;
            comic.skeletonData = ComicAssets.Prelude.skeletonData;
            comic.frames = new[]
            {
                new MotionComicData.FrameInfo
                {
                    animationName = ComicAssets.Prelude.frames[0].animationName,
                    transitionIn = MotionComicController.TransitionType.Fade,
                    transitionOut = MotionComicController.TransitionType.Fade,
                    transitionSpeedMultiplier = 2f,
                    sounds = new SoundInfo[0],
                },
            };
            return comic;
        }

        /// <summary>A map object prop under Prefabs/Props: a blank sprite, its animator and MapObject.</summary>
        static MapObject Prop(string name)
        {
            GameObject go = Prefab(PROPS + name);
            go.AddComponent<SpriteRenderer>().sprite = FootPrefabs.Blank<Sprite>(name);
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return go.AddComponent<MapObject>();
        }

        static BoxCollider2D Box(GameObject parent, string name, Vector2 size, Vector2 offset, bool trigger)
        {
            BoxCollider2D box = Child(parent, name).AddComponent<BoxCollider2D>();
            box.size = size;
            box.offset = offset;
            box.isTrigger = trigger;
            return box;
        }
    }
}
