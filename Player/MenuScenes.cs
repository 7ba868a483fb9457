// The start: the setups of the menu scenes (MenuScene, LoadingScreenScene, ClosingCreditsScene): the objects and real components they hold.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Builds each scene under inactive roots, sets the references the scripts read, then activates the roots
    /// in order (so Awake/OnEnable find what they look up), as a scene load does.
    /// </summary>
    public static class MenuScenes
    {
        /// <summary>First level of each story chapter (GameLevelProgressData keys 0-8) and of each arena.</summary>
        static readonly string[] StoryLevels = { "e1_l0_0_bar", "e1_l1_intro0_ringhiera", "e1_l2_intro0_deposito", "e1_lc_intro0_carcere",
            "e1_l3_intro0_darsena", "e1_l4_intro0_metro", "e1_l5_intro0_colonne", "e1_l6_intro0_pirellone", "e1_l7_intro0_duomo" };
        /// <summary>
        /// LevelSelector makes film element i and description i from entry i, so the order here is
        /// the order the selector shows.
        /// </summary>
        static readonly string[] ArenaLevels = { "e1_a1_ringhiera", "e1_a2_carcere", "e1_a3_darsena", "e1_a4_metro", "e1_a5_metro" };
        /// <summary>
        /// The length sets both the number of film elements and the number of portraits in the
        /// extra menu, so one name here adds one slot to each.
        /// </summary>
        static readonly string[] Characters = { "Piero", "Lanzetta", "Tony", "Ciro", "Elena", "Lucia", "L'Africana", "Il Torinese" };

        /// <summary>The options menu's entries: a GameSettings field and, for numbers, its range and step.</summary>
        static readonly (string id, float min, float max, float step)[] Options =
        {
            ("LANGUAGE", 0f, 0f, 1f), ("DIFFICULTY", 0f, 0f, 1f), ("SCREENRESOLUTION", 0f, 0f, 1f),
            ("AUDIO_VOLUME_MUSIC", 0f, 1f, 0.05f), ("AUDIO_VOLUME_FX", 0f, 1f, 0.05f),
            ("SHOW_AIM_TRACER", 0f, 0f, 1f), ("SHOW_PATH_ARROWS", 0f, 0f, 1f),
            ("AIMCURSOR_SPEED_MOUSE", 0.1f, 3f, 0.1f), ("AIMCURSOR_SPEED_JOYPAD", 1f, 10f, 0.5f), ("AIMCURSOR_ACCELERATION_JOYPAD", 0.1f, 3f, 0.1f),
            ("AIM_ASSIST_GLOBAL_VALUE_KEYBOARD", 0f, 1f, 0.05f), ("AIM_ASSIST_GLOBAL_VALUE_JOYPAD", 0f, 1f, 0.05f),
            ("SENSITIVITY_STEERING_CHASESCENES", 0.1f, 3f, 0.1f),
        };

        /// <summary>
        /// Registration only stores one delegate per scene name; the scene's objects are made each
        /// time that delegate runs, not when Register is called.
        /// </summary>
        public static void Register()
        {
            Engine.RegisterScene("MenuScene", () => Build(MenuScene));
            Engine.RegisterScene("LoadingScreenScene", () => Build(LoadingScreenScene));
            Engine.RegisterScene("ClosingCreditsScene", () => Build(ClosingCreditsScene));
        }

        /// <summary>
        /// Steps run in dependency order: the event system exists before the menus that keep it,
        /// and the main menu's level list is filled last because it holds every submenu's
        /// transform.
        /// </summary>
        static void MenuScene()
        {
            MainCamera();

            GameObject events = Root("EventSystem");
            EventSystem eventSystem = events.AddComponent<EventSystem>();
            StandaloneInputModule module = events.AddComponent<StandaloneInputModule>();
            // The input module reads the axis named by UI_OptionElement's constant, so menu
            // navigation and the options elements use the same horizontal axis.
            module.horizontalAxis = UI_OptionElement.CONTROLLERNAME_HORIZONTAL;
            module.verticalAxis = "VerticalMenu";
            // one key confirms and joins (as the level selector and the first Start read it): the keyboard's join action
            module.submitButton = "Join" + CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD;

            GameObject services = Root("ServicesManager");
            services.AddComponent<SteamManager>();
            // The disabled component stays on the object, but Unity does not call its Start,
            // Update or OnEnable while it is disabled.
            services.AddComponent<GOGManager>().enabled = false;
            // Added after both platform managers, so they already exist on this object when it is
            // added.
            services.AddComponent<ServicesManager>();

            // kept to its scene, as the level's: the next scene's own MusicPlayer takes over and plays its music
            Root("MusicPlayer").AddComponent<MusicPlayer>().dontDestroyOnLoad = false;

            GameObject canvasRoot = Root("Canvas");
            RectTransform canvas = canvasRoot.AddComponent<RectTransform>();
            // The scaler's reference resolution is copied from this size on the next line, so the
            // two stay equal at 640 by 360.
            canvas.sizeDelta = new Vector2(640f, 360f);
            canvasRoot.AddComponent<CanvasScaler>().referenceResolution = canvas.sizeDelta;
            Canvas canvasComponent = canvasRoot.AddComponent<Canvas>();

            // main menu: background, version label, the five menus as UI_MainMenu finds them by name
            RectTransform menuNode = Node(canvas, "MainMenu", false);
            // The node was created inactive, so UI_MainMenu's Awake and OnEnable wait until it is
            // switched on, after the fields below are set.
            UI_MainMenu menu = menuNode.gameObject.AddComponent<UI_MainMenu>();
            menu.container = menuNode;
            menuNode.sizeDelta = canvas.sizeDelta;
            menu.eventSystem = eventSystem;
            menu.canvas = canvasComponent;
            menu.backgroundAnimator = Add<Animator>(menuNode, "Background");
            // The three layer images are only named children of the animator; only the Scroller
            // image is kept in a field.
            foreach (string layer in new[] { "Layer2", "Layer3", "Layer4" }) Add<Image>(menu.backgroundAnimator, layer);
            menu.backgroundRenderer = Add<Image>(menu.backgroundAnimator, "Scroller");
            // If no sprite exists at Menu/Background, Resources.Load gives null and the array
            // holds one null entry.
            menu.backgroundImages = new[] { Resources.Load<Sprite>("Menu/Background") };
            menu.label_version = Label(menuNode, "Label_Version");

            RectTransform main = Node(menuNode, "Menu_0_main");
            CanvasGroup buttons = Add<CanvasGroup>(main, "Buttons");
            Add<Animator>(buttons, "Bkg");
            CanvasGroup buttonsRoot = Add<CanvasGroup>(buttons, "ButtonsRoot");
            // Start is kept as the first selected button; the call order is also the row order,
            // because MenuButton places each row by its index among siblings.
            menu.defaultButton_MainMenu = MenuButton(buttonsRoot, "Button_Start", menu.Button_Start);
            MenuButton(buttonsRoot, "Button_Arena", menu.Button_Arena);
            MenuButton(buttonsRoot, "Button_Options", menu.Button_Options);
            MenuButton(buttonsRoot, "Button_Extra", menu.Button_Extra);
            MenuButton(buttonsRoot, "Button_Quit", menu.Button_Quit);

            // Terms are built from the prefix: story titles run from menu_levelSelect_levelTitle_0
            // to _8, subtitles menu_levelSelect_levelDesc_0 onward; the story selector's tag is
            // empty, the arena's is arena.
            UI_LevelSelector story = LevelSelector(menuNode, "Menu_1_levelSelect", "", StoryLevels, "menu_levelSelect_level");
            story.AutoGoToNextLevel = true;
            // the first chapter opens with its comic
            story.descriptions[0].preludeToLoad = ComicAssets.Prelude;
            // The sub selector starts hidden and holds one chapter launcher per story level.
            story.subSelector = Node(story, "SubSelector", false);
            for (int i = 0; i < StoryLevels.Length; i++)
            {
                // Node returns the RectTransform it made, so the outer call puts Button_Chapter
                // under the node named by the index, e.g. 0/Button_Chapter.
                RectTransform launcher = Node(Node(story.subSelector, i.ToString()), "Button_Chapter");
                // The shown number is one more than the index, so chapter 0 is labelled 1.
                launcher.gameObject.AddComponent<Text>().text = (i + 1).ToString();
                UI_Button_LevelLauncher launch = launcher.gameObject.AddComponent<UI_Button_LevelLauncher>();
                launch.levelSelectorRoot = story;
                // Launcher i uses description i, so chapter buttons and selector entries share the
                // order of StoryLevels.
                launch.levelLoadDescriptor = story.descriptions[i];
                // The button's click calls the launcher's ButtonClick; the launcher itself holds
                // the selector and the description it needs.
                launcher.gameObject.AddComponent<Button>().onClick.AddListener(launch.ButtonClick);
            }

            // The arena selector gets no sub selector; only it gets a left arrow and a leaderboard
            // viewer.
            UI_LevelSelector arena = LevelSelector(menuNode, "Menu_2_ArenaSelect", "arena", ArenaLevels, "menu_levelSelect_arena");
            arena.arrowLeft = Arrow(arena, "ArrowLeft");
            // Built after LevelSelector returns, since the viewer keeps a reference to the
            // finished selector.
            arena.leaderboardViewer = Leaderboard(arena);

            RectTransform optionsNode = Node(menuNode, "Menu_3_Options", false);
            UI_OptionsMenu options = optionsNode.gameObject.AddComponent<UI_OptionsMenu>();
            options.eventSystem = eventSystem;
            options.container = Node(optionsNode, "Container");
            // Entries follow the Options table order; Option uses the index both to read the tuple
            // and to place the row.
            for (int i = 0; i < Options.Length; i++) Option(options.container, i);

            RectTransform extraNode = Node(menuNode, "Menu_4_extra", false);
            UI_CharactersBio bio = extraNode.gameObject.AddComponent<UI_CharactersBio>();
            bio.filmSelector = Film(extraNode, Characters.Length);
            // Element_0 is kept as the film element; with an empty Characters array there would be
            // no child 0.
            bio.filmElement = (RectTransform)bio.filmSelector.GetChild(0);
            bio.pointer = Pointer(extraNode, "Name", "Bio");
            bio.arrowUp = Arrow(extraNode, "ArrowUp");
            bio.arrowDown = Arrow(extraNode, "ArrowDown");
            bio.returnButton = Add<Animator>(extraNode, "ButtonReturn");
            // Each portrait carries only its name from Characters, in the same order as the film
            // elements.
            bio.portraits = Characters.Select(n => new UI_CharactersBio.CharacterBioPortrait { name = n }).ToArray();
            bio.fontsOverride = new UI_CharactersBio.CharactersBioFontOverride[0];

            // Built last because it needs every submenu's transform; the casts hold because Node
            // gives each node a RectTransform, and main comes first in the list.
            menu.levels = new[] { ("main", main), ("levelSelect", (RectTransform)story.transform), ("arenaSelect", (RectTransform)arena.transform),
                ("options", optionsNode), ("extra", extraNode) }
                .Select(l => new UI_MainMenu.MenuLevelData { name = l.Item1, root = l.Item2 }).ToArray();

            // splash: three logos (each switched on by the splash in turn), then the main menu
            UI_SplashSequence splash = Add<UI_SplashSequence>(canvas, "Splash");
            // Each logo starts inactive with its own Animator, which the loop at the end of this
            // method gives the generic controller.
            RectTransform Logo(string name) { RectTransform logo = Node(splash, name, false); logo.gameObject.AddComponent<Animator>(); return logo; }
            splash.IxtevexLogo = Logo("Logo_1");
            splash.LorvoDorLogo = Logo("Logo_2");
            splash.MilanoirLogo = Logo("Logo_3");
            splash.MainMenu = menu;
            // The splash starts part 0 of the menu music.
            splash.music = new MusicData { name = "mus_menu", part = 0 };

            // The background, the buttons' frame, the logos, pointers, arrows and the confirm and return buttons play the
            // generic layout; the menu buttons' own animators only take their highlight.
            foreach (Animator animator in canvasRoot.GetComponentsInChildren<Animator>(true))
                if (animator.GetComponent<UI_MenuButton>() == null) animator.runtimeAnimatorController = Controllers.Generic;
        }

        /// <summary>
        /// Only a camera and a canvas with an overlay and the loading screen that drives it; this
        /// scene has no event system, scaler or music player.
        /// </summary>
        static void LoadingScreenScene()
        {
            MainCamera();
            GameObject canvasRoot = Root("Canvas");
            RectTransform canvas = canvasRoot.AddComponent<RectTransform>();
            canvasRoot.AddComponent<Canvas>();
            UI_Overlay overlay = Add<UI_Overlay>(canvas, "Overlay");
            // The overlay gets the controller that SetOverlay sets on its new Animator, not the
            // generic one the background below uses.
            overlay.animator = Controllers.SetOverlay(overlay.gameObject.AddComponent<Animator>());
            // hidden: the overlay's LoadingScreen clip switches it on
            RectTransform screen = Node(overlay, "LoadingScreen", false);
            Label(screen, "CenterText");
            Add<Animator>(screen, "Background").runtimeAnimatorController = Controllers.Generic;
            // A sibling of Overlay, created after it so overlayRoot can point at the finished
            // overlay.
            Add<UI_LoadingScreen>(canvas, "LoadingScreen").overlayRoot = overlay;
        }

        static void ClosingCreditsScene()
        {
            MainCamera();
            // As in the menu scene, the music player stays with this scene.
            Root("MusicPlayer").AddComponent<MusicPlayer>().dontDestroyOnLoad = false;
            GameObject canvasRoot = Root("Canvas");
            RectTransform canvas = canvasRoot.AddComponent<RectTransform>();
            canvas.sizeDelta = new Vector2(640f, 360f);
            UI_ClosingCredits credits = Add<UI_ClosingCredits>(canvas, "ClosingCredits");
            // The Canvas goes on the root only after the credits node exists, and the credits keep
            // it.
            credits.canvas = canvasRoot.AddComponent<Canvas>();
            credits.speed = 60f;
            credits.scroll = Node(credits, "Scroll");
            // The scroll node is 720 high, twice the 360 height of the canvas.
            credits.scroll.sizeDelta = new Vector2(640f, 720f);
            Label(credits.scroll, "Text");
            // Added after ClosingCredits as a later sibling, so uGUI draws the overlay image above
            // the credits.
            credits.overlay = Add<Image>(canvas, "Overlay");
        }

        // ---- parts ----

        /// <summary>A menu button "Button_X" one row below the previous, labelled with the term "menu_main_X",
        /// clicking with UI_MenuButton's sound and the handler.</summary>
        static Button MenuButton(Component parent, string name, UnityAction click)
        {
            RectTransform node = Node(parent, name);
            // childCount - 1 is the index of the node just added: the first button sits at y 0,
            // the fifth, Button_Quit, at -80.
            node.anchoredPosition = new Vector2(0f, -20f * (node.parent.childCount - 1));
            // Strips the seven-character Button_ prefix, so Button_Start gives the term
            // menu_main_Start; a name shorter than the prefix makes Substring throw.
            Term(Label(node, "Text"), "menu_main_" + name.Substring("Button_".Length));
            node.gameObject.AddComponent<Animator>();
            Button button = node.gameObject.AddComponent<Button>();
            // The sound listener is added before the handler, so UnityEvent invokes it first on
            // each click.
            button.onClick.AddListener(node.gameObject.AddComponent<UI_MenuButton>().PlayClickSound);
            button.onClick.AddListener(click);
            return button;
        }

        /// <summary>A story or arena level selector: film strip, pointer with texts, arrows, overlay, 1P/2P choice,
        /// one description a level (titles and subtitles from the terms "levels/PREFIXTitle_i", "…Desc_i").</summary>
        static UI_LevelSelector LevelSelector(Component parent, string name, string tag, string[] levels, string terms)
        {
            // The root starts inactive, so the selector's own Awake and OnEnable wait until the
            // menu switches it on.
            RectTransform root = Node(parent, name, false);
            UI_LevelSelector selector = root.gameObject.AddComponent<UI_LevelSelector>();
            selector.menuTag = tag;
            selector.filmSelector = Film(root, levels.Length);
            selector.filmElement = (RectTransform)selector.filmSelector.GetChild(0);
            selector.pointer = Pointer(root, "Title", "Subtitle");
            selector.arrowUp = Arrow(root, "ArrowUp");
            selector.arrowDown = Arrow(root, "ArrowDown");
            selector.confirmButton = Add<Animator>(root, "ButtonConfirm");
            selector.returnButton = Add<Animator>(root, "ButtonReturn");
            // Add always makes an active node, so the overlay is hidden explicitly on the next
            // line.
            selector.overlay = Add<Image>(root, "Overlay");
            selector.overlay.gameObject.SetActive(false);
            selector.twoPlayersSelector = Node(root, "PlayersSelector");
            // the leaderboard's words for one and two players
            Term(Label(selector.twoPlayersSelector, "1P"), "menu_arenafilter_oneplayer");
            Term(Label(selector.twoPlayersSelector, "2P"), "menu_arenafilter_twoplayers");
            // One description per level in the same order: level i gets titles from terms plus
            // Title_i and Desc_i, and data from Serialized/LevelData/<level>, null if that text
            // asset is missing.
            selector.descriptions = levels.Select((level, i) => new UI_LevelSelector.LevelLoaderDescription
            {
                sceneType = Globals.SceneType.FootScene,
                title = terms + "Title_" + i,
                subtitle = terms + "Desc_" + i,
                levelToLoad = Resources.Load<TextAsset>("Serialized/LevelData/" + level),
                allow2Players = true,
            }).ToArray();
            return selector;
        }

        /// <summary>The arena's leaderboard panel: 20 entry rows, a loading overlay, title, filter and error labels.</summary>
        static UI_LeaderboardViewer Leaderboard(UI_LevelSelector selector)
        {
            UI_LeaderboardViewer viewer = Add<UI_LeaderboardViewer>(selector, "LeaderboardViewer");
            viewer.levelSelector = selector;
            // The CanvasGroup sits on the node Add made, so GetComponent returns that node's
            // RectTransform.
            viewer.leaderboardContainer = Add<CanvasGroup>(viewer, "Container").GetComponent<RectTransform>();
            viewer.leaderboardContainer.gameObject.SetActive(false);
            RectTransform list = Node(viewer.leaderboardContainer, "Leaderboard");
            // Rows start inactive, each with Number, Name and Score labels; their count follows
            // UI_LeaderboardViewer.MAX_RESULTS.
            for (int i = 0; i < UI_LeaderboardViewer.MAX_RESULTS; i++)
            {
                RectTransform entry = Node(list, "UILeaderboardEntry_" + i, false);
                foreach (string field in new[] { "Number", "Name", "Score" }) Label(entry, field);
            }
            viewer.label_levelTitle = Label(viewer.leaderboardContainer, "Title");
            viewer.label_filter = Label(viewer.leaderboardContainer, "Filter");
            viewer.label_errorMessage = Label(viewer.leaderboardContainer, "Error");
            viewer.overlay = Add<CanvasGroup>(viewer, "Overlay").GetComponent<RectTransform>();
            viewer.overlay.gameObject.SetActive(false);
            return viewer;
        }

        /// <summary>Options entry i of <see cref="Options"/>, one row below the previous; its kind follows the field's type.</summary>
        static void Option(RectTransform container, int index)
        {
            var (id, min, max, step) = Options[index];
            // GetField finds only a public field named exactly as the id; for any other name it
            // returns null and FieldType throws a NullReferenceException.
            Type type = typeof(GameSettings).GetField(id).FieldType;
            RectTransform node = Node(container, "Option_" + id);
            // 14 units per row: AUDIO_VOLUME_MUSIC, at index 3, sits at y -42.
            node.anchoredPosition = new Vector2(0f, -14f * index);
            UI_OptionElement option = node.gameObject.AddComponent<UI_OptionElement>();
            option.optionID = id;
            // Enums and strings become string lists, bools on/off, any other type a bar that uses
            // the tuple's min, max and step.
            option.optionType = type.IsEnum || type == typeof(string) ? UI_OptionElement.OptionType.Strings
                : type == typeof(bool) ? UI_OptionElement.OptionType.OnOff : UI_OptionElement.OptionType.Bar;
            option.minValue = min;
            option.maxValue = max;
            option.increment = step;
            // True when the range starts at 0: AUDIO_VOLUME_MUSIC (0 to 1) allows zero,
            // AIMCURSOR_SPEED_MOUSE (0.1 to 3) does not.
            option.allowZero = min == 0f;
            option.dontLocalizeStringedOptions = type == typeof(string);
            // An enum's names become its options with associatedValue equal to their position in
            // Enum.GetNames, which lists names by underlying value; a string field gets an empty
            // list here.
            option.stringOptions = (type.IsEnum ? Enum.GetNames(type) : new string[0])
                .Select((n, i) => new UI_OptionElement.StringedOption { localizedStringID = "menu/menu_option_" + id + "_" + n, associatedValue = i })
                .ToArray();
            option.label = Label(node, "Label");
            // Only the label gets a LabelLocalizer; the value label is not localized here.
            option.label.gameObject.AddComponent<LabelLocalizer>();
            option.value_label = Label(node, "Value");
            // The bar and its two images are made for every kind of entry, not only bars.
            option.value_bar = Node(node, "Bar");
            option.value_bar_background = Add<Image>(option.value_bar, "Background");
            option.value_bar_fill = Add<Image>(option.value_bar, "Fill");
        }

        /// <summary>A film strip of elements "Element_i", each with its "Preview" image.</summary>
        static RectTransform Film(Component parent, int count)
        {
            RectTransform film = Node(parent, "Film");
            // Each element is a node Element_i holding one Preview image, so count elements give
            // count children of the film.
            for (int i = 0; i < count; i++) Add<Image>(Node(film, "Element_" + i), "Preview");
            return film;
        }

        /// <summary>The selector's pointer: an animator with a canvas group, the back hint and the texts named.</summary>
        static Animator Pointer(Component parent, params string[] texts)
        {
            // The pointer is an active node under the parent, with a CanvasGroup on the same
            // object.
            Animator pointer = Add<Animator>(parent, "Pointer");
            pointer.gameObject.AddComponent<CanvasGroup>();
            Label(Node(pointer, "ButtonBack"), "Label");
            RectTransform container = Node(pointer, "TextContainer");
            // One label per name given, all under TextContainer in the given order.
            foreach (string text in texts) Label(container, text);
            return pointer;
        }

        static Animator Arrow(Component parent, string name)
        {
            // The Image sits on the same object as the arrow's Animator.
            Animator arrow = Add<Animator>(parent, name);
            arrow.gameObject.AddComponent<Image>();
            return arrow;
        }

        // ---- nodes ----

        /// <summary>A UI node (RectTransform) under the parent.</summary>
        static RectTransform Node(Component parent, string name, bool active = true)
        {
            GameObject go = UI(parent.gameObject, name);
            // Nodes default to active; passing false hides the node and its children until
            // something switches it on.
            go.SetActive(active);
            return go.GetComponent<RectTransform>();
        }

        static T Add<T>(Component parent, string name) where T : Component
        {
            // The node is always created active, so callers that want it hidden switch it off
            // afterwards.
            return Node(parent, name).gameObject.AddComponent<T>();
        }
    }
}
