// The start: what story chapter 0 (the bar, e1_l0_0_bar to e1_l0_4_bar) loads and reads beyond the foot scene's common pieces.
using MotionComic;
using Spine.Unity;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the props its scripts move and
    /// open (the passer-by, the toilet stalls, the scooter), piero's spawner, and the fields its scene scripts
    /// read: the stall doors' hit frames and piero's controller (e1_l0_2_bar); the scooter's rpm curve and
    /// controller, the intro credits comic and chapter 1's first level (e1_l0_4_bar).
    /// </summary>
    public static class Chapter0
    {
        public const string WALKER = "Prefabs/Props/npc_walker";
        public const string STALL = "Prefabs/Props/bath_stall";
        public const string SCOOTER = "Prefabs/Props/scooter";
        public const string PIERO_SPAWNER = FootPrefabs.SPAWNERS + "spawner_piero";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The toilets and the bar again: 16 x 8 units; the street: 20 x 8 units.
            FootPrefabs.Background("e1_l0_2_bar", 1024);
            FootPrefabs.Background("e1_l0_3_bar", 1024);
            FootPrefabs.Background("e1_l0_4_bar", 1280);

            // A passer-by the script walks off the map: a prop (no body, so the map's edges do not hold it), its walk a loop.
            Prefab(WALKER).AddComponent<MapObject>().gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            // A stall door or partition, scaled in the data: its foot box across the stall's front, a box of its height for bullets.
            MapObject stall = Prop(STALL, new Vector2(1f, 0.2f));
            stall.gameObject.isStatic = true;
            stall.solidArea = Box(stall.gameObject, "Solid", new Vector2(1f, 1.6f), 0.8f);
            stall.solidArea.isTrigger = true;
            // The scooter piero rides off on: its foot box, the animator its scene script drives, its exhaust.
            MapObject scooter = Prop(SCOOTER, new Vector2(1.2f, 0.3f));
            scooter.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            Child(scooter.gameObject, "ExhaustSmoke").AddComponent<ParticleSystem>().gameObject.SetActive(false);

            WeaponData pistol = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_player").characterData.weaponData;
            CharacterData piero = FootPrefabs.Data("piero", pistol, CharacterData.ArtificialIntelligenceBrain.None);
            // The script walks him in; a level's player start makes him the player.
            FootPrefabs.Spawner(PIERO_SPAWNER, piero, CharacterInput.ControllerMode.ScriptControlled);

            SceneScript_e1_l0_2_bar toilets = Script<SceneScript_e1_l0_2_bar>();
            toilets.door1HitAnimatioFrames = Frames("door1_hit", 3);
            // Three hits, then the door opening.
            toilets.door2HitAnimatioFrames = Frames("door2_hit", 6);
            toilets.defaultPieroAnimator = piero.animatorControllers[0];

            SceneScript_e1_l0_4_bar street = Script<SceneScript_e1_l0_4_bar>();
            // A plain ramp: the rpm rises over the mount and the ride off.
            street.scooterEngineRPMCurve = AnimationCurve.Linear(0f, 0f, 5f, 1f);
            street.scooterRearingAnimator = new AnimatorOverrideController { name = "scooter_rearing", runtimeAnimatorController = Controllers.Generic };
            street.introCreditsMotionComic = Comic("lv00_introCredits");
            street.nextLevelDescriptor = new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_1",
                subtitle = "menu_levelSelect_levelDesc_1",
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/e1_l1_intro0_ringhiera"),
                allow2Players = true,
            };
        }

        /// <summary>A map object prefab whose foot box (the object's and its placement's foot area) has that size.</summary>
        internal static MapObject Prop(string path, Vector2 foot)
        {
            MapObject prop = Prefab(path).AddComponent<MapObject>();
            prop.footArea = prop.GetComponent<MapObjectBehaviour>().footArea = Box(prop.gameObject, "Foot", foot, 0f);
            return prop;
        }

        internal static BoxCollider2D Box(GameObject owner, string name, Vector2 size, float height)
        {
            BoxCollider2D box = Child(owner, name).AddComponent<BoxCollider2D>();
            box.size = size;
            box.offset = new Vector2(0f, height);
            return box;
        }

        internal static Sprite[] Frames(string name, int count)
        {
            var frames = new Sprite[count];
            for (int i = 0; i < count; i++) frames[i] = FootPrefabs.Blank<Sprite>(name + "_" + i);
            return frames;
        }

        /// <summary>A one-panel comic on the placeholder skeleton MotionComics/name (animation name_01).</summary>
        internal static MotionComicData Comic(string name)
        {
            SkeletonDataAsset skeleton = ScriptableObject.CreateInstance<SkeletonDataAsset>();
            skeleton.name = name + "_SkeletonData";
            skeleton.skeletonJSON = Resources.Load<TextAsset>("MotionComics/" + name);
            MotionComicData comic = ScriptableObject.CreateInstance<MotionComicData>();
            comic.name = name;
            comic.skin = FootPrefabs.Blank<Material>("MotionComic");
            comic.skeletonData = skeleton;
            comic.frames = new[]
            {
                new MotionComicData.FrameInfo
                {
                    animationName = name + "_01",
                    transitionIn = MotionComicController.TransitionType.Fade,
                    transitionOut = MotionComicController.TransitionType.Fade,
                    transitionSpeedMultiplier = 1f,
                    sounds = new SoundInfo[0],
                },
            };
            return comic;
        }
    }
}
