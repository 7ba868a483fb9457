using System;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// Plane vector arithmetic on Position values.
    /// </summary>
    public static class PositionHelper
    {
        public static float CalculateDistance(Position a, Position b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns a − b, the vector that points from b to a.
        /// </summary>
        public static Position DifferenceVector(Position a, Position b)
        {
            return new Position() { x = a.x - b.x, y = a.y - b.y };
        }

        /// <summary>
        /// Unit vector along v. A zero vector stays zero, so no NaN reaches the callers.
        /// </summary>
        public static Position Normalize(Position v)
        {
            float length = (float)Math.Sqrt(v.x * v.x + v.y * v.y);
            if (length == 0)
                return v;
            return new Position() { x = v.x / length, y = v.y / length };
        }
    }
}
