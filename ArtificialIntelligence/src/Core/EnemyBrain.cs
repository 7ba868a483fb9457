/*
 * Subclass of AIBrain that adds no members; its constructor passes every argument to the base,
 * with tags defaulting to null.
 */
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core
{
    public class EnemyBrain : AIBrain
    {
        public EnemyBrain(int randomSeed, int factionID, int instanceID, Position startingPosition, string[] tags = null) : base(randomSeed, factionID, instanceID, startingPosition, tags) {}
    }
}
