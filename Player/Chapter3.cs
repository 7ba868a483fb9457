// The start: story chapter 3 (the prison): its scene scripts' fields, its levels' backgrounds, the props and map objects its levels place and its scripts spawn.
using System.Linq;
using MotionComic;
using Spine.Unity;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, what the prison's levels (e1_lc_*_carcere) need beyond the start's
    /// pieces: cell doorways and doors, beds, the canteen's counter, tables and cook, the stalls' and the yard's doors,
    /// the props the scripts play in the player's place, the knife and the inmates who fight with one, the three
    /// in-game comics; and sets each level's SceneScript_ prefab so the chapter runs intro0-2, 0a-0f, 1a, 1b, 2a, 2b, 3
    /// (the scripts' own warps and descriptors), then the docks chapter.
    /// </summary>
    public static class Chapter3
    {
        const string LEVELS = "Serialized/LevelData/";
        const string OBJECTS = "Prefabs/Level_Objects/Carcere/";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            foreach (string level in new[] { "intro0", "intro1", "intro2", "0a", "0b", "0c", "0d", "0e", "0f", "1a", "1b", "2a", "2b", "3" })
                FootPrefabs.Background(Name(level), 1024);

            // A cell's doorway (feet pass it), its closed door, the door swung open to its left, a bed; a door (the stalls',
            // the yard's, the green one); the canteen's counter, the tables its inmates sit at (each controller's name ends
            // in the table's layout, 01 to 04, which places the inmates' talk) and the cook behind the counter.
            Object("cellDoor", new Vector2(1f, 0.4f), true);
            Object("cellDoor_door", new Vector2(1f, 0.4f), false);
            MapObject cellDoorOpen = Object("cellDoor_open", new Vector2(0.2f, 0.2f), false);
            cellDoorOpen.footArea.offset = new Vector2(-0.35f, 0f);
            Object("cellBed", new Vector2(1f, 0.4f), true);
            MapObject door = Object("door", new Vector2(1f, 0.4f), false);
            Object("counter", new Vector2(2f, 0.4f), false);
            for (int layout = 1; layout <= 4; layout++)
                Object("table0" + layout, new Vector2(1f, 0.4f), false).gameObject.AddComponent<Animator>().runtimeAnimatorController =
                    new AnimatorOverrideController { name = "table0" + layout, runtimeAnimatorController = Controllers.Generic };
            Object("cook", new Vector2(0.4f, 0.2f), false).gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.NPCProp;

            // Played in the player's place: getting up from the bed, the beating at the cell door (its three figures), sitting
            // down at the visit; and a tray falling.
            MapObjectBehaviour getUp = Prop("char01_jail_getup");
            MapObjectBehaviour beating = Prop("char01_jail_beatdown");
            foreach (string figure in new[] { "Piero", "Policeman_R", "Policeman_L" })
                Child(beating.gameObject, figure).AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            MapObjectBehaviour sitsDown = Prop("char01_jail_sitsdown");
            GameObject tray = Prop("char01_jail_trayfall").gameObject;

            // The knife the player picks up in the yard, and the inmates who come at him with one: they close in to its
            // reach, where a gunman keeps his distance, and strike every few seconds.
            WeaponData knife = FootPrefabs.Weapon("knife", 0, 1.5f, 0.6f);
            knife.bulletType = BulletManager.BulletType.Melee;
            knife.shellFX = SpriteFX.FXType.None;
            CircleCollider2D knifeArea = Prefab("Prefabs/Powerups/powerup_knife").AddComponent<CircleCollider2D>();
            knifeArea.isTrigger = true;
            knifeArea.radius = 0.25f;
            var knifePickup = knifeArea.gameObject.AddComponent<PickablePowerup_Weapon>();
            knifePickup.spriteRenderer = knifeArea.gameObject.AddComponent<SpriteRenderer>();
            knifePickup.weaponData = knife;
            knifePickup.animatorOverride = knifePickup.animatorOverride_sidekick = Override("knife", Controllers.Character);
            CharacterData inmate = FootPrefabs.Data("inmate_knife", knife, CharacterData.ArtificialIntelligenceBrain.Enemy);
            inmate.factionID = ArtificialIntelligence.Runtime.AIFactions.ENEMIES_1;
            inmate.AIPsicology.parameters.minimumHazardDistance = 0.5f;
            inmate.allowedPatterns = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData.allowedPatterns
                .Select(allowed => new CharacterData.AllowedPatterns { movemenBehaviour = allowed.movemenBehaviour, AIPatterns = allowed.AIPatterns, patternCooldown = 3f })
                .ToArray();
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_inmate_knife", inmate, CharacterInput.ControllerMode.AI);

            // Levels that end on the script's own load (the others leave through their warps, named in their data).
            UI_LevelSelector.LevelLoaderDescription level0a = Level(Name("0a"), 3);
            Script<SceneScript_e1_lc_intro0_carcere>().nextLevelDescriptor = level0a;
            SceneScript_e1_lc_intro1_carcere intro1 = Script<SceneScript_e1_lc_intro1_carcere>();
            intro1.nextLevelDescriptor = level0a;
            intro1.doorHitAnimatioFrames = new[] { FootPrefabs.Blank<Sprite>("StallDoor_0"), FootPrefabs.Blank<Sprite>("StallDoor_1") };
            Script<SceneScript_e1_lc_intro2_carcere>().nextLevelDescriptor = level0a;

            SkeletonDataAsset skeleton = ScriptableObject.CreateInstance<SkeletonDataAsset>();
            skeleton.name = "lvc_carcere_SkeletonData";
            skeleton.skeletonJSON = Resources.Load<TextAsset>("MotionComics/lvc_carcere");
            Script<SceneScript_e1_lc_0a_carcere>().jailIntroProps = new[] { getUp };
            SceneScript_e1_lc_0b_carcere night = Script<SceneScript_e1_lc_0b_carcere>();
            night.cellDoor_open = cellDoorOpen;
            night.jailIntroProps = new[] { getUp };
            night.motionComicData = Comic(skeleton, "lvc_0b");
            SceneScript_e1_lc_0c_carcere beatingScript = Script<SceneScript_e1_lc_0c_carcere>();
            beatingScript.nextLevelDescriptor = Level(Name("0d"), 3);
            beatingScript.beatdownProp = beating;
            beatingScript.jailIntroProps = getUp;
            beatingScript.motionComicData = Comic(skeleton, "lvc_0c");
            SceneScript_e1_lc_0d_carcere opening = Script<SceneScript_e1_lc_0d_carcere>();
            opening.cellDoor_open = cellDoorOpen;
            opening.jailIntroProps = new[] { getUp };
            Script<SceneScript_e1_lc_0e_carcere>().jailIntroProps = new[] { getUp };
            SceneScript_e1_lc_0f_carcere secondNight = Script<SceneScript_e1_lc_0f_carcere>();
            secondNight.cellDoor_open = cellDoorOpen;
            secondNight.jailIntroProps = new[] { getUp };
            secondNight.motionComicData = Comic(skeleton, "lvc_0f");

            AnimatorOverrideController trayController = Override("char01_jail_tray", Controllers.Character);
            SceneScript_e1_lc_1a_carcere canteen = Script<SceneScript_e1_lc_1a_carcere>();
            canteen.nextLevelDescriptor = Level(Name("1b"), 3);
            canteen.char01_jail_trayController = trayController;
            canteen.fallingTrayProp = tray;
            SceneScript_e1_lc_1b_carcere secondCanteen = Script<SceneScript_e1_lc_1b_carcere>();
            secondCanteen.nextLevelDescriptor = Level(Name("2a"), 3);
            secondCanteen.char01_jail_trayController = trayController;
            SceneScript_e1_lc_2a_carcere visit = Script<SceneScript_e1_lc_2a_carcere>();
            visit.nextLevelDescriptor = Level(Name("2b"), 3);
            visit.char01_jail_sitsdownProp = sitsDown;
            SceneScript_e1_lc_2b_carcere lawyer = Script<SceneScript_e1_lc_2b_carcere>();
            lawyer.nextLevelDescriptor = Level(Name("3"), 3);
            lawyer.char01_jail_sitsdownProp = sitsDown;
            SceneScript_e1_lc_3_carcere yard = Script<SceneScript_e1_lc_3_carcere>();
            // The docks chapter's first level.
            yard.nextLevelDescriptor = Level("e1_l3_intro0_darsena", 4);
            yard.closedDoor = door;
            yard.knifePowerup = knifePickup;
        }

        static string Name(string part)
        {
            return "e1_lc_" + part + "_carcere";
        }

        /// <summary>The descriptor of a level under its chapter's title and subtitle (the level selector's terms).</summary>
        static UI_LevelSelector.LevelLoaderDescription Level(string level, int chapter)
        {
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_" + chapter,
                subtitle = "menu_levelSelect_levelDesc_" + chapter,
                levelToLoad = Resources.Load<TextAsset>(LEVELS + level),
            };
        }

        static AnimatorOverrideController Override(string name, RuntimeAnimatorController controller)
        {
            return new AnimatorOverrideController { name = name, runtimeAnimatorController = controller };
        }

        /// <summary>A map object of the prison: blank sprite, its height a trigger box, a foot box of the size given that
        /// stops feet, or lets them pass.</summary>
        static MapObject Object(string name, Vector2 foot, bool passable)
        {
            MapObject mapObject = FootCombatPrefabs.Areas(Prefab(OBJECTS + name).AddComponent<MapObject>(), null);
            var footBox = (BoxCollider2D)mapObject.footArea;
            footBox.size = foot;
            footBox.isTrigger = passable;
            mapObject.GetComponent<MapObjectBehaviour>().footArea = footBox;
            return mapObject;
        }

        /// <summary>A prop the scripts place and play: its sprite and the generic animator.</summary>
        static MapObjectBehaviour Prop(string name)
        {
            GameObject go = Prefab("Prefabs/Props/" + name);
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            return go.AddComponent<MapObjectBehaviour>();
        }

        /// <summary>An in-game comic of one panel: an animation of the prison's placeholder skeleton.</summary>
        static MotionComicData Comic(SkeletonDataAsset skeleton, string animation)
        {
            MotionComicData comic = ScriptableObject.CreateInstance<MotionComicData>();
            comic.name = animation;
            comic.skin = FootPrefabs.Blank<Material>("MotionComic");
            comic.skeletonData = skeleton;
            comic.frames = new[]
            {
                new MotionComicData.FrameInfo
                {
                    animationName = animation,
                    transitionIn = MotionComicController.TransitionType.Fade,
                    transitionOut = MotionComicController.TransitionType.Fade,
                    transitionSpeedMultiplier = 2f,
                    sounds = new SoundInfo[0],
                },
            };
            return comic;
        }
    }
}
