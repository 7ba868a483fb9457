/*
 * Extends GameState with a movement matrix and lists of noise data keyed by an integer id.
 */
using System.Collections.Generic;
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core {
    public class EventsGameState : GameState {
        public MovementMatrix movementMatrix;

        public Dictionary<int, List<NoiseData>> noiseSources = new Dictionary<int, List<NoiseData>>();
    }
}
