using System;


namespace ArtificialIntelligence.Utils
{
    public static class AIHelper
    {
        private const double TWO_PI = Math.PI * 2.0;

        /// <summary>
        /// True when angle lies in the convex (at most PI wide) arc between the directions
        /// angleA and angleB, ends included. Angles are radians in any range, so Atan2 results
        /// in (-PI, PI] and shifted ones in [0, 2PI) give the same answer.
        /// </summary>
        public static bool InsideConvexAngle(float angleA, float angleB, float angle)
        {
            double start = angleA;
            double span = Wrap((double)angleB - angleA);
            if (span > Math.PI)
            {
                // The short way round runs from B to A.
                start = angleB;
                span = TWO_PI - span;
            }
            return Wrap(angle - start) <= span;
        }

        /// <summary>
        /// Brings an angle into [0, 2PI).
        /// </summary>
        private static double Wrap(double angle)
        {
            angle %= TWO_PI;
            return angle < 0 ? angle + TWO_PI : angle;
        }
    }
}
