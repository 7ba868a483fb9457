// The start: the prefabs and assets the on-foot scene loads by path or references (characters, spawners, vehicles, scene scripts, pool items).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the prefabs the foot scene loads by Resources path:
    /// character and vehicle spawners (Prefabs/Spawners/...), one SceneScript_&lt;level&gt; per scene script
    /// class, the ricochet area; and makes the prefabs the scene's fields and pools point at.
    /// </summary>
    public static class FootPrefabs
    {
        public const string SPAWNERS = "Prefabs/Spawners/";

        public static GameCharacter Character { get; private set; }
        public static PlayerSidekickSpawner SidekickSpawner { get; private set; }
        public static PooledObject Bullet, Molotov, Grenade, GrenadeChase, SpriteEffect, ShellEffect, HitEffect, FireEffect, ParticleEffect;
        public static PooledObject Balloon, Label, QuoteBalloon, HealthBar, ScoreMultiplier;

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            Character = MakeCharacter();
            WeaponData pistol = Weapon("pistol", 6, 3f, 8f);
            WeaponData uzi = Weapon("uzi", 20, 10f, 7f);
            uzi.allowAutomatic = true;

            CharacterData player = Data("player", pistol, CharacterData.ArtificialIntelligenceBrain.None);
            // The player's health comes back a while after a hit.
            player.healthRechargeSpeed = 1f;
            Spawner(SPAWNERS + "spawner_player", player, CharacterInput.ControllerMode.HumanPlayer);
            Spawner(SPAWNERS + "spawner_npc", Data("npc", null, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.AI);
            Spawner(SPAWNERS + "spawner_sidekick01_uzi", Data("sidekick01_uzi", uzi, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.HumanPlayer);
            SidekickSpawner = Prefab(SPAWNERS + "spawner_sidekick01", "spawner_sidekick01").AddComponent<PlayerSidekickSpawner>();
            Fill(SidekickSpawner, Data("sidekick01", pistol, CharacterData.ArtificialIntelligenceBrain.None), CharacterInput.ControllerMode.HumanPlayer);

            GameObject car = Prefab("Prefabs/Vehicles/car", "car");
            VehicleInput carInput = car.AddComponent<VehicleInput>();
            car.GetComponent<Rigidbody2D>().gravityScale = 0f;
            carInput.speed = 3f;
            carInput.renderer_body = car.AddComponent<SpriteRenderer>();
            BoxCollider2D carFoot = car.AddComponent<BoxCollider2D>();
            carFoot.size = new Vector2(2.5f, 0.6f);
            carInput.footCollider = carFoot;
            car.AddComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorBool;
            car.AddComponent<MapObjectBehaviour>().footArea = carFoot;
            car.AddComponent<FMODUnity.StudioEventEmitter>().Params = new[] { new FMODUnity.ParamRef { Name = "rpm", Value = 1f } };
            GameObject body = Child(car, "Body");
            body.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            // The area bullets hit: only the foot collider stops the car (the first level's car drives in with it off).
            BoxCollider2D bodyBox = body.AddComponent<BoxCollider2D>();
            bodyBox.size = new Vector2(2.5f, 1.2f);
            bodyBox.isTrigger = true;
            Child(car, "ExhaustSmoke").AddComponent<ParticleSystem>();
            VehicleSpawner carSpawner = Prefab(SPAWNERS + "spawner_vehicle_car", "spawner_vehicle_car").AddComponent<VehicleSpawner>();
            carSpawner.vehiclePrefabs = new[] { carInput };

            // The first level's background: blank art the size of the level (20 x 8 units).
            Background("e1_l0_0_bar", 1280);
            // The bar inside (e1_l0_1_bar): 16 x 8 units; its walls keep the room to 12 x 7.
            Background("e1_l0_1_bar", 1024);

            GameObject ricochet = Prefab("Prefabs/Game Logic/RicochetArea", "RicochetArea");
            // Found by bullets: on the solid objects layer, tagged as a ricochet surface.
            ricochet.tag = Globals.TagDictionary.RICOCHETSURFACE;
            ricochet.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            ricochet.AddComponent<SpriteRenderer>();
            ricochet.AddComponent<RicochetSurface>();

            // One prefab per scene script class, found by ScriptExecutor as SceneScript_<level name>.
            var addComponent = typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes);
            foreach (Type type in typeof(SceneScript).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SceneScript)) && !t.IsAbstract))
                addComponent.MakeGenericMethod(type).Invoke(Prefab("Prefabs/Game Logic/SceneScripts/" + type.Name, type.Name), null);

            // The tutorial popups Tutorial.ShowPopup loads by id: a rect and the animator that pops it in and out, whose "PlatformIndex" picks the keyboard or pad art.
            foreach (string popup in new[] { "Aim_R", "Duck", "Fire", "FireSmall", "Fire_R", "Mash", "Molotov", "Push", "Reload", "Ricochet", "Ricochet_R", "Roll", "Strangle", "StranglePush", "Vault" })
                Prefab("Prefabs/TutorialPopup/TutorialPopup_" + popup, "TutorialPopup_" + popup).AddComponent<RectTransform>().gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.TutorialPopup;

            Bullet = Item<LineBullet>("Bullet");
            Bullet.gameObject.AddComponent<MeshRenderer>();
            ((LineBullet)Bullet).bulletRenderer = Bullet.gameObject.AddComponent<MeshFilter>();
            ((LineBullet)Bullet).scaleCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            Molotov = Item<Molotov>("Molotov");
            Grenade = Item<Grenade>("Grenade");
            GrenadeChase = Item<Grenade_Chase>("Grenade_Chase");
            SpriteEffect = SpriteItem("SpriteEffect", null);
            ShellEffect = SpriteItem("ShellEffect", Controllers.ShellEffect);
            HitEffect = SpriteItem("HitEffect", Controllers.HitEffect);
            FireEffect = SpriteItem("FireEffect", Controllers.FireEffect);
            ParticleEffect = Item<PooledObject>("ParticleEffect");
            ParticleEffect.gameObject.AddComponent<ParticleSystem>();
            Balloon = Item<PooledObject>("Balloon");
            Balloon.gameObject.AddComponent<RectTransform>();
            Balloon.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            Label = Item<PooledObject>("Label");
            Label.gameObject.AddComponent<RectTransform>();
            Label.gameObject.AddComponent<Text>();
            ScoreMultiplier = Item<PooledObject>("ScoreMultiplier");
            ScoreMultiplier.gameObject.AddComponent<RectTransform>();
            ScoreMultiplier.gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.ScoreMultiplier;
            QuoteBalloon = Item<PooledObject>("QuoteBalloon");
            QuoteBalloon.gameObject.AddComponent<RectTransform>();
            UI_QuoteBalloon quote = QuoteBalloon.gameObject.AddComponent<UI_QuoteBalloon>();
            quote.body = UI(QuoteBalloon.gameObject, "Body").GetComponent<RectTransform>();
            quote.label = UI(quote.body.gameObject, "Text").AddComponent<Text>();
            quote.pointers = Enumerable.Range(0, 8).Select(i => UI(QuoteBalloon.gameObject, "Pointer" + i).GetComponent<RectTransform>()).ToArray();
            HealthBar = Item<PooledObject>("HealthBar");
            HealthBar.gameObject.AddComponent<RectTransform>();
            HealthBar.gameObject.AddComponent<UI_HealthBar>();
            UI(HealthBar.gameObject, "Fill").AddComponent<Image>();
            FootCombatPrefabs.Register(uzi);
            FootAIPrefabs.Register(pistol);
        }

        /// <summary>A blank art asset of the type (material, sprite…), as Resources gives for missing art.</summary>
        public static T Blank<T>(string name) where T : UnityEngine.Object
        {
            return Resources.Load<T>("Blank/" + name);
        }

        /// <summary>The pool item of a sprite effect: shells, small fires and hits play to their Destroy state, which returns
        /// them to their pool; blood puddles, dropped weapons and lasting fires stay until cleared.</summary>
        public static PooledObject Effect(SpriteFX.FXType type)
        {
            if (type == SpriteFX.FXType.FloorEffect_SmallFire) return FireEffect;
            if (type.ToString().StartsWith("BulletShell_")) return ShellEffect;
            return type.ToString().StartsWith("HitEffect_") ? HitEffect : SpriteEffect;
        }

        /// <summary>A level's background: blank art width pixels wide and 512 high, at 64 pixels a unit.</summary>
        internal static void Background(string level, int width)
        {
            Resources.Register("Graphics/Level_Backgrounds/" + level, Sprite.Create(new Texture2D(width, 512), new Rect(0f, 0f, width, 512f), new Vector2(0.5f, 0.5f), 64f));
        }

        /// <summary>A level's background: blank art of that size in units, centred on the origin.</summary>
        internal static void Background(string level, float width, float height)
        {
            Resources.Register("Graphics/Level_Backgrounds/" + level, ChaseScenes.Art(width, height));
        }

        /// <summary>
        /// The character every spawner makes: GameCharacter, CharacterInput (foot circle first), Animator with a
        /// controller, renderers, the coarse hit box and the bumper as children, the camera target and the
        /// player's aim scope with its tracer.
        /// </summary>
        static GameCharacter MakeCharacter()
        {
            GameObject go = Prefab("Prefabs/Characters/Character", "Character");
            CircleCollider2D foot = go.AddComponent<CircleCollider2D>();
            foot.radius = 0.15f;
            foot.offset = new Vector2(0f, -0.3f);
            go.AddComponent<Rigidbody2D>().gravityScale = 0f;
            // Drawn between its physics steps, so it moves every frame (its measured speed never drops to 0 between steps).
            go.GetComponent<Rigidbody2D>().interpolation = RigidbodyInterpolation2D.Interpolate;
            go.AddComponent<Animator>().runtimeAnimatorController = Controllers.Character;
            GameCharacter character = go.AddComponent<GameCharacter>();
            CharacterInput input = go.GetComponent<CharacterInput>();
            go.GetComponent<MapObjectBehaviour>().footArea = foot;
            go.AddComponent<CameraTarget>();
            character.renderer_top = Child(go, "Top").AddComponent<SpriteRenderer>();
            input.renderer_Legs = Child(go, "Legs").AddComponent<SpriteRenderer>();
            input.renderer_Torso = Child(go, "Torso").AddComponent<SpriteRenderer>();
            input.coarseCollider = Child(go, "CoarseCollider").AddComponent<BoxCollider2D>();
            input.coarseCollider.isTrigger = true;
            input.coarseCollider.gameObject.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
            input.coarseCollider.size = new Vector2(0.4f, 0.8f);
            input.movementBumper = Child(go, "Bumper").AddComponent<CircleCollider2D>();
            input.movementVectorPoint = Child(go, "MovementVectorPoint").transform;
            input.visionCone = Child(go, "VisionCone").AddComponent<MeshFilter>();
            // The character's mask: CharacterInput hides it at death, scene scripts where they need.
            Child(go, "Mask");

            GameObject scope = Child(go, "AimCrosshair");
            UI_PlayerAimScope aim = scope.AddComponent<UI_PlayerAimScope>();
            aim.owner = input;
            GameObject tracer = Child(scope, "Tracer");
            aim.tracer = tracer.AddComponent<LineTracer>();
            aim.tracer.meshFilter = tracer.AddComponent<MeshFilter>();
            aim.tracer.meshRenderer = tracer.AddComponent<MeshRenderer>();
            aim.rendererPrefabs = new[] { ScopeRenderer("ScopeRenderer"), ScopeRenderer("ScopeRenderer_blue") };
            input.aimCrosshair = scope.transform;
            return character;
        }

        static UI_PlayerAimScopeRenderer ScopeRenderer(string name)
        {
            GameObject go = Prefab("Prefabs/UI/" + name, name);
            go.AddComponent<RectTransform>();
            UI_PlayerAimScopeRenderer scope = go.AddComponent<UI_PlayerAimScopeRenderer>();
            scope.animator = go.AddComponent<Animator>();
            scope.mainSprite = UI(go, "Main").AddComponent<Image>();
            scope.ammoCounter = UI(go, "AmmoCounter").AddComponent<Image>();
            scope.warnIcon = UI(go, "WarnIcon").AddComponent<Image>();
            return scope;
        }

        /// <summary>A pistol-bullet weapon with its eight fire points, clockwise from the left (as CalculateFirePoint indexes them).</summary>
        internal static WeaponData Weapon(string name, int ammo, float fireRate, float range)
        {
            WeaponData weapon = Asset<WeaponData>(name);
            weapon.maxAmmo = weapon.bulletReloadedPerClick = ammo;
            weapon.fireRate = fireRate;
            weapon.range = range;
            weapon.burstCount = 1;
            weapon.bulletType = BulletManager.BulletType.Pistol;
            weapon.shellFX = SpriteFX.FXType.BulletShell_Pistol;
            // No sound (an asset's empty strings).
            weapon.sound_shoot = weapon.sound_reload = weapon.sound_noAmmo = "";
            weapon.firePoints = Enumerable.Range(0, 8).Select(i => new FirePointInfo
            {
                firePoint = new Vector2(Mathf.Cos(Mathf.PI - i * Mathf.PI / 4f), Mathf.Sin(Mathf.PI - i * Mathf.PI / 4f) + 1f) * 0.35f,
            }).ToArray();
            return weapon;
        }

        internal static CharacterData Data(string name, WeaponData weapon, CharacterData.ArtificialIntelligenceBrain brain)
        {
            CharacterData data = Asset<CharacterData>(name);
            data.weaponData = weapon;
            data.AIBrain = brain;
            data.specialAction = CharacterInput.SpecialAction.Roll;
            data.AIPsicology = new ArtificialIntelligence.Core.BrainPsicology();
            data.allowedPatterns = new CharacterData.AllowedPatterns[0];
            data.tags = new string[0];
            data.DuckingColliderBound = new Rect(0f, -0.2f, 0.4f, 0.4f);
            data.animatorControllers = new[] { new AnimatorOverrideController { name = name, runtimeAnimatorController = Character.GetComponent<Animator>().runtimeAnimatorController } };
            return data;
        }

        internal static void Spawner(string path, CharacterData data, CharacterInput.ControllerMode mode)
        {
            Fill(Prefab(path).AddComponent<CharacterSpawner>(), data, mode);
        }

        /// <summary>A spawner: its character, data and mode, and the editor's "Preview" child it hides.</summary>
        internal static void Fill(CharacterSpawner spawner, CharacterData data, CharacterInput.ControllerMode mode)
        {
            spawner.characterPrefab = Character;
            spawner.characterData = data;
            spawner.controllerMode = mode;
            spawner.characterName = data.name;
            Child(spawner.gameObject, "Preview").AddComponent<SpriteRenderer>();
        }

        static T Asset<T>(string name) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        /// <summary>A pooled sprite effect: its renderer and an animator running the controller.</summary>
        static PooledObject SpriteItem(string name, RuntimeAnimatorController controller)
        {
            PooledObject item = Item<PooledObject>(name);
            item.gameObject.AddComponent<SpriteRenderer>();
            item.gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
            return item;
        }

        /// <summary>A pooled item prefab (the pools make copies of it on demand).</summary>
        static T Item<T>(string name) where T : PooledObject
        {
            return Prefab("Prefabs/Pooled/" + name, name).AddComponent<T>();
        }
    }
}
