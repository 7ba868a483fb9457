// Stand-in for the Spine Unity runtime (namespace Spine.Unity): the skeleton data asset and the SkeletonAnimation component.
using UnityEngine;

namespace Spine.Unity
{
    /// <summary>An atlas: art, so there is nothing to reload.</summary>
    public class AtlasAsset : ScriptableObject
    {
        public void Reset() { }
    }

    /// <summary>A skeleton JSON and its atlases; the skeleton data is read from the JSON on first use.</summary>
    public class SkeletonDataAsset : ScriptableObject
    {
        public TextAsset skeletonJSON;
        public AtlasAsset[] atlasAssets = new AtlasAsset[0];

        SkeletonData skeletonData;

        /// <summary>The skeleton data, or null without a JSON.</summary>
        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (skeletonData == null && skeletonJSON != null) skeletonData = new SkeletonData(skeletonJSON.text);
            return skeletonData;
        }

        /// <summary>Forgets the skeleton data, so the next use reads the JSON again.</summary>
        public void Reset() { skeletonData = null; }
    }

    /// <summary>
    /// Plays a skeleton's animations: Initialize builds the skeleton and the animation state and starts AnimationName
    /// on track 0; each frame Update advances the state by Time.deltaTime * timeScale. Nothing is drawn.
    /// </summary>
    public class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        public bool loop;
        public float timeScale = 1f;

        [SerializeField] string animationName;

        public Skeleton skeleton { get; private set; }

        public AnimationState state { get; private set; }

        /// <summary>The animation on track 0; setting it plays it at once (an empty name clears the tracks).</summary>
        public string AnimationName
        {
            get { return animationName; }
            set
            {
                animationName = value;
                if (state == null) return;
                if (string.IsNullOrEmpty(value)) state.ClearTracks();
                else state.SetAnimation(0, value, loop);
            }
        }

        /// <summary>Builds the skeleton and state from the data asset (again when overwrite is set); without data it leaves them null.</summary>
        public void Initialize(bool overwrite)
        {
            if (state != null && !overwrite) return;
            SkeletonData data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : null;
            skeleton = data != null ? new Skeleton(data) : null;
            state = data != null ? new AnimationState(data) : null;
            if (state != null && !string.IsNullOrEmpty(animationName)) state.SetAnimation(0, animationName, loop);
        }

        void Awake() { Initialize(false); }

        void Update()
        {
            if (state != null) state.Update(Time.deltaTime * timeScale);
        }
    }
}
