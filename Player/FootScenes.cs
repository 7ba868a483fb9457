// The start: the on-foot scene ("FootScene") and the interface scene it loads ("UIScene"), as their scripts read them.
using ArtificialIntelligence.Runtime;
using MapEngine.ScriptManager;
using UnityEngine;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers the FootScene and UIScene setups (GameUI.LoadUI loads the interface additively) and,
    /// through FootPrefabs, the prefabs and assets they load by path.
    /// </summary>
    public static class FootScenes
    {
        /// <summary>The level FootSceneInitializer loads when no level was chosen: the first story level.</summary>
        public const string FIRST_LEVEL = "Serialized/LevelData/e1_l0_0_bar";

        /// <summary>
        /// Registers the prefabs before the two scene setups. Each registration passes a lambda, so
        /// FootScene or UIScene runs only when that lambda is invoked, not during Register.
        /// </summary>
        public static void Register()
        {
            FootPrefabs.Register();
            Engine.RegisterScene("FootScene", () => Build(FootScene));
            Engine.RegisterScene("UIScene", () => Build(UIScene));
        }

        /// <summary>
        /// Assembles the on-foot scene. It builds the camera with post-processing and the
        /// MapRenderer with its extra cameras, sprites, bounds and object roots, then the
        /// initializer, executors, music, pause, bullets and effects, all pointed at that same map.
        /// </summary>
        static void FootScene()
        {
            Camera mapCamera = MainCamera();
            GameObject cameraObject = mapCamera.gameObject;
            cameraObject.AddComponent<ImagePostProcess>().material = FootPrefabs.Blank<Material>("PostProcess");
            // The aux camera is its own root object tagged AuxCamera, not a child of the main
            // camera.
            Camera auxCamera = Root("Aux Camera").AddComponent<Camera>();
            auxCamera.tag = "AuxCamera";

            GameObject mapObject = Root("MapRenderer");
            MapRenderer map = mapObject.AddComponent<MapRenderer>();
            map.MapCamera = mapCamera;
            // The mask, dynamic light and bullets cameras are children of the main camera object,
            // so their transforms follow it.
            map.MaskCamera = Child(cameraObject, "Mask Camera").AddComponent<Camera>();
            map.DynamicLightCamera = Child(cameraObject, "Dynamic Light Camera").AddComponent<Camera>();
            map.BulletsCamera = Child(cameraObject, "Bullets Camera").AddComponent<Camera>();
            // The sound listener the human player takes over from the camera (CharacterInput.Start).
            Child(cameraObject, "StudioListener").AddComponent<FMODUnity.StudioListener>();
            map.LerpSpeed = 5f;
            // Only the Objects and MaskableObject entries are registered, and both use blank
            // materials fetched by name.
            map.MaterialsDictionary = new[]
            {
                new MapRenderer.NamedImage { name = MapRenderer.MaterialDictionaryType.Objects, mat = FootPrefabs.Blank<Material>("Objects") },
                new MapRenderer.NamedImage { name = MapRenderer.MaterialDictionaryType.MaskableObject, mat = FootPrefabs.Blank<Material>("MaskableObject") },
            };
            map.backgroundImage = Child(mapObject, "Background").AddComponent<SpriteRenderer>();
            GameObject foreground = Child(mapObject, "Foreground");
            map.foregroundImage = foreground.AddComponent<SpriteRenderer>();
            foreground.AddComponent<ForegroundParallax>().mapCamera = mapCamera;
            GameObject bounds = Child(mapObject, "Bounds");
            map.backgroundBounds = bounds.AddComponent<BoxCollider2D>();
            map.backgroundBounds.isTrigger = true;
            // The background bounds are a 20 by 8 unit trigger; the four edge colliders below are
            // separate children and are not triggers.
            map.backgroundBounds.size = new Vector2(20f, 8f);
            // North, east, south, west: the order CreateBorderBounds places them in.
            foreach (string side in new[] { "Bound_T", "Bound_R", "Bound_B", "Bound_L" })
            {
                GameObject edge = Child(bounds, side);
                // Each edge is put on the foot colliders layer and marked static; its shape stays
                // at the collider's default here.
                edge.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
                edge.isStatic = true;
                edge.AddComponent<EdgeCollider2D>();
            }
            // Empty child roots handed to the map for objects, props, static colliders, areas and
            // light sources.
            map.objectsRoot = Child(mapObject, "Objects");
            map.propsRoot = Child(mapObject, "Props");
            map.staticCollidersRoot = Child(mapObject, "StaticColliders");
            map.areasRoot = Child(mapObject, "Areas");
            map.lightSourcesRoot = Child(mapObject, "LightSources");

            // The prelude comic: FootSceneInitializer hides its root when there is no prelude to show.
            var comicEngine = ComicAssets.MakeEngine(Root("MotionComic"), Root("RPGConvo"));

            var initializer = Root("FootSceneInitializer").AddComponent<FootSceneInitializer>();
            initializer.dontDestroyOnLoad = false;
            initializer.mapEngine = map;
            initializer.comicEngine = comicEngine;
            // Resources.Load gives null when no TextAsset exists at FIRST_LEVEL, so the
            // initializer would get no default level.
            initializer.levelToLoad = Resources.Load<TextAsset>(FIRST_LEVEL);
            initializer.preludeData = ComicAssets.Prelude;
            initializer.sidekickSpawner = new[] { new FootSceneInitializer.SidekickSpawnerData { id = "", spawner = FootPrefabs.SidekickSpawner } };

            var scripts = Root("ScriptExecutor").AddComponent<ScriptExecutor>();
            scripts.dontDestroyOnLoad = false;
            scripts.mapEngine = map;

            var ai = Root("AIExecutor").AddComponent<AIExecutor>();
            ai.dontDestroyOnLoad = false;
            ai.mapEngine = map;
            ai.defaultcharacterPrefab = FootPrefabs.Character;

            var music = Root("MusicPlayer").AddComponent<MusicPlayer>();
            music.dontDestroyOnLoad = false;
            music.mapEngine = map;

            Root("PauseManager").AddComponent<PauseManager>();

            Bullets();
            SpriteEffects().mapRenderer = map;
            GameObject particleFXObject = Root("ParticleFX");
            var particleFX = particleFXObject.AddComponent<ParticleFX>();
            particleFX.dontDestroyOnLoad = false;
            particleFX.mapRenderer = map;
            // Two pooled effects go under ParticleFX, both built from the same ParticleEffect
            // prefab.
            FXPool(particleFXObject, "HitEffect_Ricochet", FootPrefabs.ParticleEffect);
            FXPool(particleFXObject, "Loop_Sparkles1", FootPrefabs.ParticleEffect);
        }

        /// <summary>The interface GameUI.LoadUI waits for: the "UI Camera" and the GameUI parts it and the game read.</summary>
        static void UIScene()
        {
            // The UI camera is passed below to the warnings, conversations and tutorial, which all
            // receive this one camera.
            Camera uiCamera = Root("UI Camera").AddComponent<Camera>();
            GameObject canvas = Root("Canvas");
            // The canvas rect is the map's reference width by twice its reference height.
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(MapRenderer.REFERENCE_RESOLUTION_W, MapRenderer.REFERENCE_RESOLUTION_H * 2);
            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            var ui = canvas.AddComponent<GameUI>();
            ui.dontDestroyOnLoad = false;
            // mainCanvas is reused below as the tutorial's canvas.
            ui.mainCanvas = canvas.AddComponent<Canvas>();

            ui.root_RoamScene = UI(canvas, "RoamScene");
            // Builds all three masks the same way. Both arrays hold four entries listed in step,
            // so entry 2 is 0.66 grayscale with tint (1, 0.6, 0.6).
            foreach (string name in new[] { "HitMask_Full", "HitMask_Half_L", "HitMask_Half_R" })
            {
                GameObject maskObject = UI(ui.root_RoamScene, name);
                maskObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.HitMask;
                UI_HitMask mask = maskObject.AddComponent<UI_HitMask>();
                // One damage level a hit point lost, from full health.
                mask.grayscaleValues = new[] { 0f, 0.33f, 0.66f, 1f };
                mask.colorTint = new[] { Color.white, new Color(1f, 0.8f, 0.8f), new Color(1f, 0.6f, 0.6f), new Color(1f, 0.4f, 0.4f) };
            }
            // Only the right half gets an explicit tag here; the full and left masks keep whatever
            // playerTag UI_HitMask starts with.
            ui.root_RoamScene.transform.Find("HitMask_Half_R").GetComponent<UI_HitMask>().playerTag = Globals.TagDictionary.PLAYER_SIDEKICK;
            // The half masks show only in two-player mode (GameUI.SwitchToTwoPlayerMode).
            ui.root_RoamScene.transform.Find("HitMask_Half_L").gameObject.SetActive(false);
            ui.root_RoamScene.transform.Find("HitMask_Half_R").gameObject.SetActive(false);
            ui.root_CarScene = UI(canvas, "CarScene");
            // An arrow with its distance label for each of the first three pursuers off the view's left edge.
            UI_CarSceneArrows arrows = ui.root_CarScene.AddComponent<UI_CarSceneArrows>();
            // The array is fixed at three elements; each arrow element gets a child named Label
            // carrying a Text.
            arrows.arrowElements = new RectTransform[3];
            for (int i = 0; i < arrows.arrowElements.Length; i++)
            {
                arrows.arrowElements[i] = UI(ui.root_CarScene, "Arrow_" + i).GetComponent<RectTransform>();
                UI(arrows.arrowElements[i].gameObject, "Label").AddComponent<Text>();
            }

            GameObject overlay = UI(canvas, "Overlay");
            ui.root_Overlay = overlay.AddComponent<UI_Overlay>();
            ui.root_Overlay.animator = Controllers.SetOverlay(overlay.AddComponent<Animator>());
            ui.root_Overlay.cornerText = UI(overlay, "CornerText").AddComponent<Text>();
            UI(overlay, "SolidCover").AddComponent<Image>();
            // The loading screen starts inactive, with its centre text and its animated background
            // under it.
            GameObject loading = UI(overlay, "LoadingScreen");
            loading.SetActive(false);
            UI(loading, "CenterText").AddComponent<Text>();
            UI(loading, "Background").AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;

            GameObject warnings = UI(canvas, "GameWarnings");
            ui.root_GameWarnings = warnings.AddComponent<UI_GameWarnings>();
            ui.root_GameWarnings.UICamera = uiCamera;
            // The spotted and doubt balloons are separate pools of the same Balloon prefab.
            ui.root_GameWarnings.Balloons_Spotted = Pool(warnings, "Balloons_Spotted", FootPrefabs.Balloon);
            ui.root_GameWarnings.Balloons_Doubt = Pool(warnings, "Balloons_Doubt", FootPrefabs.Balloon);
            ui.root_GameWarnings.Score_RevolverMultiplier = Pool(warnings, "Score_RevolverMultiplier", FootPrefabs.ScoreMultiplier);
            // The banner the boat chase raises as it hands out grenades: its stripe and icon, placed on the caller's side.
            GameObject grenadePickup = UI(warnings, "GrenadePickup");
            // The banner starts inactive; its Stripe and Icon children are plain UI objects with
            // no component added.
            grenadePickup.SetActive(false);
            grenadePickup.AddComponent<Animator>().runtimeAnimatorController = Controllers.PickupBanner;
            UI(grenadePickup, "Stripe");
            UI(grenadePickup, "Icon");
            ui.root_GameWarnings.GrenadePickupUIObject = grenadePickup.GetComponent<RectTransform>();
            // The character and overlay intro panels, shown while time stands still (their animators run on unscaled time):
            // no portrait controllers, so every intro plays the panel's own.
            ui.root_GameWarnings.introControllers = new UI_GameWarnings.CharactersPortrait[0];
            ui.root_GameWarnings.continueButtonsGraphics = new MotionComic.MotionComicController.ContinueButtonData[0];
            ui.root_GameWarnings.CharactersIntroObject = IntroCard(warnings, "CharactersIntro");
            ui.root_GameWarnings.OverlayIntroObject = IntroCard(warnings, "OverlayIntro");
            UI(ui.root_GameWarnings.OverlayIntroObject.gameObject, "Name").AddComponent<Text>();
            UI(ui.root_GameWarnings.OverlayIntroObject.gameObject, "InfoPanelText").AddComponent<Text>();
            // InfoPanel is built as a hidden intro card and then switched on at once, so it shows
            // whenever its parent OverlayIntro card is activated.
            IntroCard(ui.root_GameWarnings.OverlayIntroObject.gameObject, "InfoPanel").gameObject.SetActive(true);

            GameObject conversations = UI(canvas, "Conversations");
            ui.root_Conversations = conversations.AddComponent<UI_Conversation>();
            ui.root_Conversations.UIcamera = uiCamera;
            ui.root_Conversations.canvasScaler = scaler;
            // No localized fonts are set. AnimationCurve.Linear from (0,0) to (1,1) returns t for
            // any t in 0..1, so the alpha read from it equals the time passed in.
            ui.root_Conversations.localizedFonts = new UI_Conversation.LocalizedFont[0];
            ui.root_Conversations.fullscreenConvoAlphaCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            ui.root_Conversations.charactersQuotesPool = Pool(conversations, "Quotes", FootPrefabs.QuoteBalloon);
            ui.root_Conversations.fullscreenConvo = UI(conversations, "FullscreenConvo");
            ui.root_Conversations.fullscreenConvo.SetActive(false);
            UI(ui.root_Conversations.fullscreenConvo, "Overlay").AddComponent<Image>();
            UI(ui.root_Conversations.fullscreenConvo, "Text").AddComponent<Text>();

            GameObject credits = UI(canvas, "IntroCredits");
            // The credits start inactive; their CanvasGroup is added before UI_IntroCredits.
            credits.SetActive(false);
            credits.AddComponent<CanvasGroup>();
            ui.root_IntroCredits = credits.AddComponent<UI_IntroCredits>();
            ui.root_IntroCredits.label_top = UI(credits, "Top").AddComponent<Text>();
            ui.root_IntroCredits.label_middle = UI(credits, "Middle").AddComponent<Text>();
            ui.root_IntroCredits.label_bottom = UI(credits, "Bottom").AddComponent<Text>();

            // The scene scripts' tutorial popups open under it; the path arrows come from its pool.
            Tutorial tutorial = UI(canvas, "Tutorial").AddComponent<Tutorial>();
            tutorial.dontDestroyOnLoad = false;
            tutorial.UICamera = uiCamera;
            tutorial.canvas = ui.mainCanvas;
            tutorial.pathArrowsPool = Pool(tutorial.gameObject, "PathArrows", FootPrefabs.Balloon);

            GameObject healthBars = UI(canvas, "HealthBars");
            ui.root_HealthBars = healthBars.GetComponent<RectTransform>();
            // Four pools named C, R, P1 and P2, all of the HealthBar prefab, sit directly under
            // HealthBars; GameUI keeps only their parent.
            foreach (string bar in new[] { "C", "R", "P1", "P2" }) Pool(healthBars, bar, FootPrefabs.HealthBar);

            GameObject infoTexts = UI(canvas, "InfoTexts");
            ui.root_InfoTexts = infoTexts.GetComponent<RectTransform>();
            // Adds one hidden Text per InfoTextIndex value, named after that value, so a new enum
            // value gets its label automatically; LevelIntroSkip is then found by that same name.
            foreach (GameUI.InfoTextIndex index in System.Enum.GetValues(typeof(GameUI.InfoTextIndex)))
                UI(infoTexts, index.ToString()).AddComponent<Text>().gameObject.SetActive(false);
            // The level-intro skip prompt blinks, and fills while the skip button is held (SceneScript.ListenForLevelSkip).
            GameObject introSkip = infoTexts.transform.Find(GameUI.InfoTextIndex.LevelIntroSkip.ToString()).gameObject;
            introSkip.AddComponent<LabelFilledProgress>().filledTextMaterial = FootPrefabs.Blank<Material>("FilledText");
            introSkip.AddComponent<LabelBlinker>();
            // The whole InfoTexts group is hidden only after its children are set up.
            infoTexts.SetActive(false);

            ui.root_playerCrosshair = UI(canvas, "PlayerCrosshair").GetComponent<RectTransform>();

            GameObject inventory = UI(canvas, "Inventory");
            ui.root_Inventory = inventory.AddComponent<UI_Inventory>();
            ui.root_Inventory.leftImage = UI(inventory, "Left").AddComponent<Image>();
            ui.root_Inventory.rightImage = UI(inventory, "Right").AddComponent<Image>();
            // Both hand images start hidden. leftImages and rightImages below are assigned one
            // shared array, so changing an entry changes it for both sides.
            ui.root_Inventory.leftImage.gameObject.SetActive(false);
            ui.root_Inventory.rightImage.gameObject.SetActive(false);
            // One image a throwable (blank art), for one player (no colour tag).
            ui.root_Inventory.leftImages = ui.root_Inventory.rightImages = System.Array.ConvertAll((BulletManager.ThrowableType[])System.Enum.GetValues(typeof(BulletManager.ThrowableType)),
                type => new UI_Inventory.ThrowableImage { throwable = type, image = FootPrefabs.Blank<Sprite>("Inventory_" + type) });

            // Shown on demand (pause menu, boss bars, arena): present and hidden.
            ui.root_InGameMenu = Hidden<UI_InGameMenu>(canvas, "InGameMenu");
            // Adds one Text child per UI_InGameMenu.Option name, in enum order, each passed to
            // Term with "menu_inGameMenu_" plus that name.
            ui.root_InGameMenu.optionLabels = System.Array.ConvertAll(System.Enum.GetNames(typeof(UI_InGameMenu.Option)), option => Term(UI(ui.root_InGameMenu.gameObject, option).AddComponent<Text>(), "menu_inGameMenu_" + option));
            ui.root_BossHealthBars = Hidden<UI_BossHealthBar>(canvas, "BossHealthBars");
            // A bar for any boss, and one for each of the two the metro's train fights at once (its script widens the frame).
            ui.root_BossHealthBars.bars = System.Array.ConvertAll(new[] { "", "elena", "blackBoss" }, id =>
            {
                GameObject bossBar = UI(ui.root_BossHealthBars.gameObject, "Bar" + id);
                bossBar.SetActive(false);
                bossBar.AddComponent<CanvasGroup>();
                UI(bossBar, "Frame");
                UI(bossBar, "Fill").AddComponent<Image>();
                UI(bossBar, "Fill_Ghost").AddComponent<Image>();
                // Each bar starts hidden with a CanvasGroup, a Frame, and Fill and Fill_Ghost
                // images; its UI_HealthBar and id form one entry.
                return new UI_BossHealthBar.BossHealthBarInfo { id = id, bar = bossBar.AddComponent<UI_HealthBar>() };
            });
            // The ArenaHUD is built hidden and handed to ArenaPrefabs.HUD, whose return value
            // becomes root_ArenaHUD.
            ui.root_ArenaHUD = ArenaPrefabs.HUD(Hidden<UI_ArenaHUD>(canvas, "ArenaHUD"));
        }

        // ---- building blocks ----

        /// <summary>A hidden card that plays the generic one-shot, on unscaled time (the game stands still while it shows).</summary>
        static RectTransform IntroCard(GameObject parent, string name)
        {
            // Because Hidden adds the Animator to an inactive object, the card stays off until
            // something activates it.
            Animator card = Hidden<Animator>(parent, name);
            card.runtimeAnimatorController = Controllers.Generic;
            card.updateMode = AnimatorUpdateMode.UnscaledTime;
            return card.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Creates the child through UI, deactivates it and only then adds T, so T's Awake runs
        /// only once the object is activated; callers reach the object through the returned
        /// component.
        /// </summary>
        static T Hidden<T>(GameObject parent, string name) where T : Component
        {
            GameObject go = UI(parent, name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }
    }
}
