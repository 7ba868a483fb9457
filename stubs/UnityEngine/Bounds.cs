// Stand-in for the Unity engine: Bounds.
using System;

namespace UnityEngine
{
    /// <summary>Axis-aligned box given by centre and extents.</summary>
    [Serializable]
    public struct Bounds
    {
        Vector3 centre;
        Vector3 ext;

        public Bounds(Vector3 center, Vector3 size) { centre = center; ext = size * 0.5f; }

        public Vector3 center { get { return centre; } set { centre = value; } }
        public Vector3 extents { get { return ext; } set { ext = value; } }
        public Vector3 size { get { return ext * 2f; } set { ext = value * 0.5f; } }
        public Vector3 min { get { return centre - ext; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return centre + ext; } set { SetMinMax(min, value); } }

        void SetMinMax(Vector3 min, Vector3 max)
        {
            ext = (max - min) * 0.5f;
            centre = min + ext;
        }

        /// <summary>
        /// Internal and only for a point here; Unity's Encapsulate is public and also has an
        /// overload that takes a Bounds.
        /// </summary>
        internal void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }

        public void Expand(float amount) { ext += new Vector3(amount, amount, amount) * 0.5f; }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public bool Intersects(Bounds other)
        {
            Vector3 lo = min, hi = max, olo = other.min, ohi = other.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }

        public override string ToString() { return "Center: " + centre + ", Extents: " + ext; }
    }
}
