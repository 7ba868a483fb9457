/*
 * Brain whose behaviour decision ignores its inputs and always returns Roam; movement is left to
 * the AIBrain base, since CalculateMovement is not overridden.
 */
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core {
    public class CritterBrain : AIBrain {

        public CritterBrain(int randomSeed, int factionID, int instanceID, Position startingPosition,string[] tags = null)
            : base(randomSeed, factionID, instanceID, startingPosition, tags) {
        }

        public override MovementBehaviours CalculateMovementBehaviourChange(float xPos, float yPos, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {
            return MovementBehaviours.Roam;
        }
    }
}
