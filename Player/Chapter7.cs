// The start: what story chapter 7 (the skyscraper, e1_l6_intro0_pirellone to e1_l6_8_pirellone) loads and reads beyond the foot scene's common pieces.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the chapter's backgrounds, the window cleaners'
    /// platform and the window mask its scripts move and fade, and the fields its scene scripts read: each level's
    /// next level (the last one's the cathedral chapter's first).
    /// </summary>
    public static class Chapter7
    {
        public const string PLATFORM = "Prefabs/Props/pirellone_platform";
        public const string MASK = "Prefabs/Props/pirellone_mask";
        public const string HELICOPTER = "Prefabs/Props/helicopter";
        public const string ROOF_DOOR = "Prefabs/Props/roof_door";
        public const string FALLING_BODY = "Prefabs/Props/africana_fall";
        public const string CHIMNEY = "Prefabs/Covers/cover_chimney";

        /// <summary>The chapter's levels in the order their scripts lead, then the next chapter's first.</summary>
        static readonly string[] Levels = { "e1_l6_intro0_pirellone", "e1_l6_0_pirellone", "e1_l6_1_pirellone", "e1_l6_2_pirellone",
            "e1_l6_3_pirellone", "e1_l6_4_pirellone", "e1_l6_5_pirellone", "e1_l6_6_pirellone", "e1_l6_7_pirellone", "e1_l6_8_pirellone", "e1_l7_intro0_duomo" };

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // The street (20 x 8 units), the tower's foot (20 x 16), the floors the platform stops at (20 x 12), the roof (24 x 16).
            FootPrefabs.Background(Levels[0], 20, 8);
            FootPrefabs.Background(Levels[1], 20, 16);
            for (int i = 2; i < 9; i++) FootPrefabs.Background(Levels[i], 20, 12);
            FootPrefabs.Background(Levels[9], 24, 16);

            WeaponData pistol = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_player").characterData.weaponData;
            // The window cleaners' platform the player rides from floor to floor, and the mask over a floor's windows that fades as he climbs in.
            Chapter0.Prop(PLATFORM, new Vector2(1.2f, 0.2f));
            Prefab(MASK).AddComponent<MapObject>();

            // The roof: the doors the reinforcements come out of (their frames played on them) and the boss's body falling off
            // the helicopter's wreck (the generic layout's loop, then its one-shot as it lands).
            Prefab(ROOF_DOOR).AddComponent<MapObject>();
            // A chimney to hide behind: the start's cover, which no shot breaks.
            Copy(Resources.Load<CoverObject>(FootCombatPrefabs.COVER), CHIMNEY).destroyable = false;
            Prefab(FALLING_BODY).AddComponent<MapObject>().gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            SceneScript_e1_l6_8_pirellone roof = Script<SceneScript_e1_l6_8_pirellone>();
            Helicopter();
            roof.helicopterIntegrityStatus = Chapter0.Frames("helicopter", 4);
            // Her pistol fires a shot every four seconds.
            roof.bossWeaponData = Object.Instantiate(pistol);
            roof.bossWeaponData.name = "africana_pistol";
            roof.bossWeaponData.fireRate = 0.25f;
            roof.bossThrowableData = FootCombatPrefabs.GrenadeData;
            roof.fallingBurntBodyProp = Resources.Load<GameObject>(FALLING_BODY);
            roof.doorFrames = Chapter0.Frames("roofDoor", 3);
            // The gunmen who come out of the doors, more of them as the helicopter takes damage.
            CharacterSpawner enemy = Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy");
            roof.reinforcements = new[] { enemy, enemy, enemy };
            roof.grenadePowerup = Resources.Load<PickablePowerup_Throwable>(FootCombatPrefabs.POWERUP_GRENADE);

            Script<SceneScript_e1_l6_intro0_pirellone>().nextLevelDescriptor = Next(1);
            Script<SceneScript_e1_l6_0_pirellone>().nextLevelDescriptor = Next(2);
            Script<SceneScript_e1_l6_1_pirellone>().nextLevelDescriptor = Next(3);
            Script<SceneScript_e1_l6_2_pirellone>().nextLevelDescriptor = Next(4);
            Script<SceneScript_e1_l6_3_pirellone>().nextLevelDescriptor = Next(5);
            Script<SceneScript_e1_l6_4_pirellone>().nextLevelDescriptor = Next(6);
            Script<SceneScript_e1_l6_5_pirellone>().nextLevelDescriptor = Next(7);
            Script<SceneScript_e1_l6_6_pirellone>().nextLevelDescriptor = Next(8);
            Script<SceneScript_e1_l6_7_pirellone>().nextLevelDescriptor = Next(9);
            Script<SceneScript_e1_l6_8_pirellone>().nextLevelDescriptor = Next(10);
        }

        /// <summary>
        /// The boss's helicopter: a stand-in character (its health and the grenades' target; no input or body of its own, so
        /// only the script's forces fly it) with the body whose look shows the damage, the dust its rotor raises and africana
        /// at its door, a character the script aims, fires and throws (no hit box of her own: the shots hit the helicopter).
        /// </summary>
        static void Helicopter()
        {
            CharacterInput helicopter = Dummy(Copy(FootPrefabs.Character, HELICOPTER));
            helicopter.enabled = false;
            helicopter.coarseCollider.size = new Vector2(2.5f, 1.2f);
            Rigidbody2D body = helicopter.GetComponent<Rigidbody2D>();
            body.isKinematic = false;
            body.drag = 2f;
            Child(helicopter.gameObject, "Body").AddComponent<SpriteRenderer>();
            GameObject dust = Child(helicopter.gameObject, "Dust");
            Child(dust, "Bottom").AddComponent<ParticleSystem>();
            Child(dust, "Top").AddComponent<ParticleSystem>();
            CharacterInput africana = Dummy(Object.Instantiate(FootPrefabs.Character, helicopter.transform));
            africana.name = "Boss05";
            africana.transform.localPosition = new Vector3(0.6f, 0f, 0f);
            africana.currentMode = CharacterInput.ControllerMode.ScriptControlled;
            africana.coarseCollider.enabled = false;
        }

        /// <summary>A prefab at path that copies a registered one (made under a placeholder, so it never comes alive).</summary>
        static T Copy<T>(T original, string path) where T : Component
        {
            T copy = Object.Instantiate(original, Prefab(path).transform);
            Resources.Register(path, copy.gameObject);
            copy.transform.SetParent(null);
            copy.name = path.Substring(path.LastIndexOf('/') + 1);
            return copy;
        }

        /// <summary>A copy of the start's character without its crosshair, riding along without a body of its own.</summary>
        static CharacterInput Dummy(GameCharacter character)
        {
            CharacterInput dummy = character.GetComponent<CharacterInput>();
            Object.DestroyImmediate(dummy.aimCrosshair.gameObject);
            dummy.GetComponent<Rigidbody2D>().isKinematic = true;
            // Not interpolated: a rider shows where its parent carries it, not its own last steps.
            dummy.GetComponent<Rigidbody2D>().interpolation = RigidbodyInterpolation2D.None;
            dummy.GetComponent<CircleCollider2D>().isTrigger = true;
            dummy.movementBumper.isTrigger = true;
            return dummy;
        }

        /// <summary>The descriptor of Levels[index]: this chapter's title, or the next chapter's for its first level.</summary>
        static UI_LevelSelector.LevelLoaderDescription Next(int index)
        {
            int chapter = index < Levels.Length - 1 ? 7 : 8;
            return new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = "menu_levelSelect_levelTitle_" + chapter,
                subtitle = "menu_levelSelect_levelDesc_" + chapter,
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + Levels[index]),
                allow2Players = true,
            };
        }
    }
}
