// The start: the first story chapter (the tenement, e1_l1_*_ringhiera): its levels' backgrounds, the props and characters its data and scripts place, and its scene scripts' fields.
using MotionComic;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, what the chapter's levels load by path (blank backgrounds the size of
    /// their bounds, the props its scripts animate or open, its characters' spawners) and sets each SceneScript_e1_l1_*
    /// prefab's fields, so each level leads to the next: intro0 to intro3, 0, 0a, 0b, 1, 2, 2a, 3, then the chase.
    /// </summary>
    public static class Chapter1
    {
        public const string PROPS = "Prefabs/Props/";

        public static void Register()
        {
            // The player hears the world: the railing's opening moves his listener along with the scooter he rides in on.
            Child(FootPrefabs.Character.gameObject, "Listener").AddComponent<FMODUnity.StudioListener>();

            Background("intro0", 0f, 0f, 12f, 6f);
            Background("intro1", 0f, 3.5f, 12f, 7f);
            Background("intro2", 0f, 0f, 12f, 6f);
            Background("intro3", 0f, 0f, 12f, 6f);
            Background("0", 2f, -6f, 24f, 13f);
            Background("0a", 0f, 0f, 12f, 6f);
            Background("0b", 0f, 0f, 12f, 6f);
            Background("1", 0f, 0f, 14f, 8f);

            // A prop whose animator the scripts drive (gags, windows, NPCs).
            Prop("prop_animated");
            // The scooter: it blocks the feet, and puffs smoke while it rides.
            MapObject bike = Prop("bike");
            bike.footArea = Box(bike.gameObject, "Foot", new Vector2(1.2f, 0.3f), Vector2.zero, false);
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
        }

        /// <summary>The level's blank background, covering the world area centred on (x, y), w by h units (64 pixels a unit).</summary>
        static void Background(string level, float x, float y, float w, float h)
        {
            Rect pixels = new Rect(0f, 0f, w * 64f, h * 64f);
            Vector2 pivot = new Vector2(0.5f - x / w, 0.5f - y / h);
            Resources.Register("Graphics/Level_Backgrounds/" + Name(level), Sprite.Create(new Texture2D((int)pixels.width, (int)pixels.height), pixels, pivot, 64f));
        }

        static string Name(string level) { return "e1_l1_" + level + "_ringhiera"; }

        /// <summary>A story level of the chapter, loaded as the level select loads one (its title and subtitle the chapter's).</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_1",
                subtitle = "menu_levelSelect_levelDesc_1",
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + Name(level)),
            };
        }

        /// <summary>An in-game comic of one plain panel, drawn with the prelude's placeholder skeleton.</summary>
        static MotionComicData Comic(string name)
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

        static T Script<T>() where T : SceneScript
        {
            return Resources.Load<T>("Prefabs/Game Logic/SceneScripts/" + typeof(T).Name);
        }

        /// <summary>A map object prop under Prefabs/Props: a blank sprite, its animator and MapObject.</summary>
        static MapObject Prop(string name)
        {
            GameObject go = Prefab(PROPS + name);
            go.AddComponent<SpriteRenderer>().sprite = FootPrefabs.Blank<Sprite>(name);
            go.AddComponent<Animator>();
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
