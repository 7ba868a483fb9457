/*
 * Pairs a movement behaviour with a timeout, and a brain ID with a position; only the first is
 * marked Serializable.
 */
using System;

using ArtificialIntelligence.DataStructures;


namespace ArtificialIntelligence.Core
{
    [Serializable]
    public struct AIPathResetTimeout
    {
        public MovementBehaviours behaviour;
        public float timeout;
    }

    public struct NoiseData
    {
        public int brainID;
        public Position position;
    }
}
