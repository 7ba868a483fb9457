// Stand-in for the Spine runtime (namespace Spine): skeleton data read from the skeleton JSON, and an animation state playing it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Spine
{
    /// <summary>A read-only list that shows its items array, as Spine keeps its collections.</summary>
    public class ExposedList<T> : IEnumerable<T>
    {
        public readonly T[] Items;

        internal ExposedList(IEnumerable<T> items) { Items = items.ToArray(); }

        public int Count { get { return Items.Length; } }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Items).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Animation
    {
        public readonly string name;

        /// <summary>Seconds: the time of the animation's last key.</summary>
        public readonly float duration;

        internal Animation(string name, float duration)
        {
            this.name = name;
            this.duration = duration;
        }
    }

    public class Skin
    {
        public readonly string name;

        internal Skin(string name) { this.name = name; }
    }

    /// <summary>
    /// The animations and skins of a skeleton JSON: "animations" maps each name to its timelines, the duration
    /// being the largest key "time" in them; "skins" maps each skin name to its attachments (or, in the newer
    /// format, lists objects with a "name"). The skin named "default" is the default skin.
    /// </summary>
    public class SkeletonData
    {
        public readonly ExposedList<Animation> animations;
        public readonly ExposedList<Skin> skins;
        public readonly Skin defaultSkin;

        internal SkeletonData(string json)
        {
            JsonNode root = JsonNode.Parse(json);
            var animationList = new List<Animation>();
            if (root["animations"] is JsonObject animationsNode)
                foreach (KeyValuePair<string, JsonNode> pair in animationsNode) animationList.Add(new Animation(pair.Key, LastKeyTime(pair.Value)));
            animations = new ExposedList<Animation>(animationList);

            var skinList = new List<Skin>();
            if (root["skins"] is JsonObject skinsObject)
                foreach (KeyValuePair<string, JsonNode> pair in skinsObject) skinList.Add(new Skin(pair.Key));
            else if (root["skins"] is JsonArray skinsArray)
                foreach (JsonNode skin in skinsArray) skinList.Add(new Skin((string)skin["name"]));
            skins = new ExposedList<Skin>(skinList);
            defaultSkin = skinList.FirstOrDefault(s => s.name == "default");
        }

        public ExposedList<Animation> Animations { get { return animations; } }

        internal Animation FindAnimation(string animationName)
        {
            return animations.FirstOrDefault(a => a.name == animationName) ?? throw new ArgumentException("Animation not found: " + animationName);
        }

        static float LastKeyTime(JsonNode node)
        {
            float last = 0f;
            if (node is JsonObject obj)
                foreach (KeyValuePair<string, JsonNode> pair in obj)
                    last = Math.Max(last, pair.Key == "time" && pair.Value is JsonValue ? (float)pair.Value : LastKeyTime(pair.Value));
            else if (node is JsonArray array)
                foreach (JsonNode item in array) last = Math.Max(last, LastKeyTime(item));
            return last;
        }
    }

    public class Skeleton
    {
        public readonly SkeletonData data;

        internal Skeleton(SkeletonData data) { this.data = data; }
    }

    /// <summary>An animation playing on a track: time runs from 0; endTime is the animation's duration.</summary>
    public class TrackEntry
    {
        internal readonly Animation animation;
        internal readonly bool loop;
        internal int completions;

        /// <summary>Seconds played; a looping entry goes on past endTime.</summary>
        public float time;

        internal TrackEntry(Animation animation, bool loop)
        {
            this.animation = animation;
            this.loop = loop;
        }

        public float endTime { get { return animation.duration; } }
    }

    public delegate void CompleteDelegate(AnimationState state, int trackIndex, int loopCount);

    /// <summary>
    /// Plays animations on tracks as Update advances them. Complete is raised each time a track's time passes a
    /// multiple of its duration (once for an entry that does not loop; a zero-length animation completes on its
    /// first update).
    /// </summary>
    public class AnimationState
    {
        readonly SkeletonData data;
        readonly List<TrackEntry> tracks = new List<TrackEntry>();

        public AnimationState(SkeletonData data) { this.data = data; }

        public event CompleteDelegate Complete;

        public TrackEntry GetCurrent(int trackIndex) { return trackIndex < tracks.Count ? tracks[trackIndex] : null; }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            var entry = new TrackEntry(data.FindAnimation(animationName), loop);
            while (tracks.Count <= trackIndex) tracks.Add(null);
            tracks[trackIndex] = entry;
            return entry;
        }

        public void ClearTracks() { tracks.Clear(); }

        public void Update(float delta)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry entry = tracks[i];
                if (entry == null) continue;
                entry.time += delta;
                int reached = entry.endTime > 0f ? (int)(entry.time / entry.endTime) : 1;
                if (!entry.loop) reached = Math.Min(reached, 1);
                if (reached > entry.completions)
                {
                    entry.completions = reached;
                    Complete?.Invoke(this, i, reached);
                }
            }
        }
    }
}
