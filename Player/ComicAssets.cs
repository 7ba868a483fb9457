// The start: the motion comic engine of the foot scene and the comic data it plays (the first level's prelude).
using System.Linq;
using MotionComic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// The comic art is missing: the skeleton is a placeholder JSON (MotionComics/lv00_prelude) with named
    /// animations and bones, drawn with a blank material. Registers the frame animator prefab and makes the
    /// first level's prelude; <see cref="MakeEngine"/> fills a scene's comic root with what the controller reads.
    /// </summary>
    public static class ComicAssets
    {
        public const string SKELETON = "MotionComics/lv00_prelude";

        /// <summary>The first level's prelude: three frames (a balloon, a caption, a plain panel).</summary>
        public static MotionComicData Prelude { get; private set; }

        public static MotionComicFrameAnimator FrameAnimator { get; private set; }

        /// <summary>Portraits of the conversation box: blank, one for each speaker the first level names.</summary>
        static readonly string[] Portraits = { "char00", "bartender", "piero" };

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            GameObject frame = Prefab("Prefabs/MotionComic/FrameAnimator");
            frame.AddComponent<MeshRenderer>();
            frame.AddComponent<SkeletonAnimation>();
            FrameAnimator = frame.AddComponent<MotionComicFrameAnimator>();

            SkeletonDataAsset skeleton = ScriptableObject.CreateInstance<SkeletonDataAsset>();
            skeleton.name = "lv00_prelude_SkeletonData";
            skeleton.skeletonJSON = Resources.Load<TextAsset>(SKELETON);

            Prelude = ScriptableObject.CreateInstance<MotionComicData>();
            Prelude.name = "lv00_prelude";
            Prelude.skin = FootPrefabs.Blank<Material>("MotionComic");
            Prelude.skeletonData = skeleton;
            Prelude.frames = new[]
            {
                new MotionComicData.FrameInfo
                {
                    animationName = "lv00_prelude_01",
                    transitionIn = MotionComicController.TransitionType.Fade,
                    transitionOut = MotionComicController.TransitionType.Fade,
                    transitionSpeedMultiplier = 2f,
                    waitTimeAfterFinish = 0.25f,
                    labels = new[] { new LabelInfo { labelType = MotionComicData.LabelType.Baloon, localizedStringID = "dialogues/comic_lv00-prelude_01-00", boneID = "speaker", offset = new Vector2(0f, 24f), color = Color.white } },
                    sounds = new[] { new SoundInfo { soundName = AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, delay = 0.1f } },
                },
                new MotionComicData.FrameInfo
                {
                    animationName = "lv00_prelude_02",
                    transitionIn = MotionComicController.TransitionType.Slide,
                    slideVector = new Vector2(200f, 0f),
                    transitionSpeedMultiplier = 2f,
                    // A caption does not hold the frame: this lets it fade in.
                    waitTimeAfterFinish = 0.5f,
                    clearAllPrevious = true,
                    labels = new[] { new LabelInfo { labelType = MotionComicData.LabelType.Caption, localizedStringID = "dialogues/comic_lv00-prelude_02-00", offset = new Vector2(0f, -140f), color = Color.white } },
                    sounds = new SoundInfo[0],
                },
                new MotionComicData.FrameInfo
                {
                    animationName = "lv00_prelude_03",
                    transitionIn = MotionComicController.TransitionType.ZoomIn,
                    transitionOut = MotionComicController.TransitionType.Fade,
                    transitionSpeedMultiplier = 2f,
                    // Shortens the 1 s a panel without labels stays.
                    waitTimeAfterFinish = -0.5f,
                    clearAllPrevious = true,
                    sounds = new SoundInfo[0],
                },
            };
        }

        /// <summary>
        /// Fills a scene's comic root (the controller's rootObject): camera, the "Background/Sprite" overlay, the
        /// canvas with its label pools, flash overlay and continue buttons, and the controller on a "Controller"
        /// child whose only children are the frames (GetNextIndex matches them by child index). The conversation
        /// box goes on its own object (convo): scene scripts show conversations while the comic root is hidden.
        /// </summary>
        public static MotionComicController MakeEngine(GameObject root, GameObject convo)
        {
            Register();
            var controller = Child(root, "Controller").AddComponent<MotionComicController>();
            controller.rootObject = root;
            controller.frameAnimatorPrefab = FrameAnimator;
            controller.comicCamera = Child(root, "Camera").AddComponent<Camera>();
            GameObject background = UI(root, "Background");
            background.SetActive(false);
            UI(background, "Sprite").AddComponent<Image>();

            GameObject canvas = UI(root, "Canvas");
            canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(640f, 360f);
            canvas.AddComponent<Canvas>();
            controller.scaler = canvas.AddComponent<CanvasScaler>();
            controller.backgroundOverlay = UI(canvas, "BackgroundOverlay").AddComponent<Image>();
            controller.baloonLabelsPool = Pool(canvas, "Baloons", FootPrefabs.QuoteBalloon);
            controller.baloonLabelsPool_bold = Pool(canvas, "Baloons_Bold", FootPrefabs.QuoteBalloon);
            controller.captionLabelsPool = Pool(canvas, "Captions", FootPrefabs.Label);
            controller.choiceLabelsPool_white = Pool(canvas, "Choices_White", FootPrefabs.QuoteBalloon);
            controller.choiceLabelsPool_black = Pool(canvas, "Choices_Black", FootPrefabs.QuoteBalloon);
            // The controller fades the balloon and caption pools through their CanvasGroup.
            foreach (GameobjectPool pool in new[] { controller.baloonLabelsPool, controller.baloonLabelsPool_bold, controller.captionLabelsPool }) pool.gameObject.AddComponent<CanvasGroup>();
            controller.continueButtons = new[] { "pc", "xbox" }.Select(platform => new MotionComicController.ContinueButtonData { platform = platform, buttonImage = ContinueButton(canvas, "Continue_" + platform) }).ToArray();

            convo.AddComponent<RectTransform>();
            controller.rpgConvoRoot = convo.AddComponent<MotionComicRPGConvo>();
            controller.rpgConvoRoot.leftRoot = ConvoSide(convo, "Left");
            controller.rpgConvoRoot.rightRoot = ConvoSide(convo, "Right");
            controller.rpgConvoRoot.portraits = Portraits.Select(id => new MotionComicRPGConvo.PortraitInfo { id = id, image = FootPrefabs.Blank<Sprite>("Portrait_" + id) }).ToArray();

            controller.foregroundOverlay = UI(canvas, "ForegroundOverlay").AddComponent<Image>();
            controller.foregroundOverlay.gameObject.SetActive(false);
            controller.defaultFont_balloon = FootPrefabs.Blank<Font>("ComicBalloon");
            controller.defaultFont_caption = FootPrefabs.Blank<Font>("ComicCaption");
            controller.transitionAlpha_R = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            controller.transitionAlpha_G = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            controller.transitionAlpha_B = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            controller.transitionAlpha_A = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            return controller;
        }

        /// <summary>A side of the conversation box: hidden, with its "Portrait", "Text" and the animator it plays.</summary>
        static RectTransform ConvoSide(GameObject convo, string name)
        {
            GameObject side = UI(convo, name);
            side.AddComponent<Animator>().runtimeAnimatorController = Controllers.ConvoSide;
            UI(side, "Portrait").AddComponent<Image>();
            UI(side, "Text").AddComponent<Text>();
            side.SetActive(false);
            return side.GetComponent<RectTransform>();
        }

        static Image ContinueButton(GameObject canvas, string name)
        {
            GameObject button = UI(canvas, name);
            button.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            button.SetActive(false);
            return button.AddComponent<Image>();
        }
    }
}
