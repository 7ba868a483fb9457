using System.Collections.Generic;

using ArtificialIntelligence.DataStructures;


namespace ArtificialIntelligence.Core
{
    public class MovementGameState : GameState
    {
        // x : rows = index
        // y : cols = index & value
        public MovementMatrix movementMatrix;

        /// <summary>
        /// Indexed by faction IDs; these bools mark which factions count as enemies.
        /// </summary>
        public bool[,] factionMatrix_Enemies; //pointer to the factionMatrix with my faction as enemy
        public bool[,] factionMatrix_Allies;  //pointer to the factionMatrix with my faction as friendly

        // factionID : brainID : {position x,y}
        public Dictionary<int, Dictionary<int,Position>> factionPositions = new Dictionary<int, Dictionary<int, Position>>();

        // factionID : brainID : awarness value
        public Dictionary<int, Dictionary<int,float>> awarnessSituation = new Dictionary<int, Dictionary<int,float>>();
    }

    public class GameState
    {
        public GameState() { }
    }
}
