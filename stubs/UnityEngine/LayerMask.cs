// Stand-in for the Unity engine: LayerMask and the fixed table of layer names.
using System;

namespace UnityEngine
{
    /// <summary>A bit mask of layers; the layer names are the engine's built-in ones and those the game uses.</summary>
    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "SolidObjects";
            names[9] = "FootColliders";
            names[10] = "ShadowCasters";
            names[11] = "LightSource";
            names[12] = "MaskedSprite";
            names[13] = "TempCalculation";
            names[14] = "MotionComic";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }

        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }

        public static int NameToLayer(string layerName) { return Array.IndexOf(names, layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
