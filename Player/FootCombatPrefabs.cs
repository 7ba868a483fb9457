// The start: the combat prefabs and data the on-foot scene places (cover, weapon and throwable pickups) and the throwables' blast ranges.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the combat pieces the level data and scene scripts place:
    /// a wooden cover box, a breakable crate, a billboard bullets ricochet off, a pigeon and a rat, an uzi pickup,
/// grenade and molotov pickups with their throwable data; gives the pooled
    /// grenade and molotov their blast range and effects.
    /// </summary>
    public static class FootCombatPrefabs
    {
        public const string COVER = "Prefabs/Covers/cover_box";
        public const string POWERUP_UZI = "Prefabs/Powerups/powerup_uzi";
        public const string POWERUP_GRENADE = "Prefabs/Powerups/powerup_grenade";
        public const string POWERUP_MOLOTOV = "Prefabs/Powerups/powerup_molotov";
        public const string CRATE = "Prefabs/Level_Objects/breakable_crate";
        public const string BILLBOARD = "Prefabs/Level_Objects/billboard";
        public const string PIGEON = "Prefabs/Critters/pigeon";
        public const string RAT = "Prefabs/Critters/rat";

        public static ThrowableData GrenadeData { get; private set; }
        public static ThrowableData MolotovData { get; private set; }

        public static void Register(WeaponData uzi)
        {
            // A unit of blast radius around the landing point, as the throwables' splashDamageRange.
            Throwable((ThrowableWeapon)FootPrefabs.Grenade, SpriteFX.FXType.HitEffect_MediumExplosion);
            Throwable((ThrowableWeapon)FootPrefabs.Molotov, SpriteFX.FXType.HitEffect_MolotovExplosion);
            ((LineBullet)FootPrefabs.Bullet).material = FootPrefabs.Blank<Material>("Bullet");

            GrenadeData = ThrowableData("grenade", BulletManager.ThrowableType.Grenade);
            MolotovData = ThrowableData("molotov", BulletManager.ThrowableType.Molotov);

            // A cover one unit wide, tagged Cover like its solid box: the graph builder finds covers by the tag, a broken cover drops it.
            GameObject cover = Prefab(COVER, "cover_box");
            cover.tag = Globals.TagDictionary.COVER;
            CoverObject coverObject = cover.AddComponent<CoverObject>();
            coverObject.sprites = new Sprite[0];
            coverObject.destroyable = true;
            coverObject.activationArea = new Bounds(Vector3.zero, new Vector3(1.6f, 1f, 0f));
            Areas(coverObject, Globals.TagDictionary.COVER);

            // A crate that a shot or a walk into it breaks; it stays broken (its permanent sprite).
            BreakableProp crate = Prefab(CRATE).AddComponent<BreakableProp>();
            crate.mapObject = Areas(crate.gameObject.AddComponent<MapObject>(), Globals.TagDictionary.BREAKABLEPROP);
            crate.animator = crate.gameObject.AddComponent<Animator>();
            crate.animator.runtimeAnimatorController = Controllers.Generic;
            crate.DestroyCompletely = false;
            crate.destroyEffect = SpriteFX.FXType.HitEffect_WoodenPlank;
            crate.fxCount = 1;

            // A billboard bullets ricochet off: the map object makes its ricochet area from the RicochetArea prefab.
            MapObject billboard = Areas(Prefab(BILLBOARD).AddComponent<MapObject>(), null);
            billboard.ricochetType = RicochetSurface.RicochetSurfaceType.Billboard;
            billboard.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;

            // A pigeon that flies off when something comes near or a shot is heard, and a rat that roams.
            GameObject pigeon = Critter(PIGEON);
            pigeon.GetComponent<CircleCollider2D>().isTrigger = true;
            pigeon.GetComponent<CircleCollider2D>().radius = 1f;
            pigeon.AddComponent<Critter_Pigeon>();
            GameObject rat = Critter(RAT);
            rat.AddComponent<Rigidbody2D>().gravityScale = 0f;
            rat.GetComponent<CircleCollider2D>().radius = 0.1f;
            rat.AddComponent<CritterInput>().footArea = rat.GetComponent<CircleCollider2D>();
            rat.AddComponent<Critter_Rat>();

            PickablePowerup_Weapon uziPickup = Pickup<PickablePowerup_Weapon>(POWERUP_UZI, "powerup_uzi");
            uziPickup.weaponData = uzi;
            uziPickup.animatorOverride = uziPickup.animatorOverride_sidekick = new AnimatorOverrideController { name = "uzi", runtimeAnimatorController = FootPrefabs.Character.GetComponent<Animator>().runtimeAnimatorController };
            Pickup<PickablePowerup_Throwable>(POWERUP_GRENADE, "powerup_grenade").weaponData = GrenadeData;
            Pickup<PickablePowerup_Throwable>(POWERUP_MOLOTOV, "powerup_molotov").weaponData = MolotovData;
        }

        /// <summary>A throwable of 5 units' range, one a pickup, released from the hand at the throw's start in all eight directions.</summary>
        static ThrowableData ThrowableData(string name, BulletManager.ThrowableType type)
        {
            ThrowableData data = ScriptableObject.CreateInstance<ThrowableData>();
            data.name = name;
            data.range = 5f;
            data.throwableType = type;
            data.throwPoints = new ThrowPointInfo[8];
            return data;
        }

        /// <summary>A map object's blank one-unit sprite, foot box on the ground and solid box standing on it (its height, for
        /// bullets: a trigger, so feet stop at the foot box), tagged as given.</summary>
        internal static T Areas<T>(T mapObject, string tag) where T : MapObject
        {
            GameObject go = mapObject.gameObject;
            go.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0f), 64f);
            BoxCollider2D foot = Child(go, "Foot").AddComponent<BoxCollider2D>();
            foot.size = new Vector2(1f, 0.4f);
            mapObject.footArea = foot;
            GameObject solid = Child(go, "Solid");
            if (tag != null) solid.tag = tag;
            BoxCollider2D solidBox = solid.AddComponent<BoxCollider2D>();
            solidBox.size = new Vector2(1f, 1f);
            solidBox.offset = new Vector2(0f, 0.5f);
            solidBox.isTrigger = true;
            mapObject.solidArea = solidBox;
            return mapObject;
        }

        /// <summary>A critter: tagged Critter, its animator controller, sprite and circle.</summary>
        static GameObject Critter(string path)
        {
            GameObject go = Prefab(path);
            go.tag = Globals.TagDictionary.CRITTER;
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Critter;
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<MapObjectBehaviour>();
            go.AddComponent<CircleCollider2D>();
            return go;
        }

        static void Throwable(ThrowableWeapon throwable, SpriteFX.FXType explosion)
        {
            throwable.splashDamageRange = 1f;
            throwable.impactEffect_floor = throwable.impactEffect_wall = explosion;
        }

        internal static T Pickup<T>(string path, string name) where T : PickablePowerup
        {
            GameObject go = Prefab(path, name);
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.GetComponent<CircleCollider2D>().radius = 0.25f;
            T pickup = go.AddComponent<T>();
            pickup.spriteRenderer = go.AddComponent<SpriteRenderer>();
            return pickup;
        }
    }
}
