using System;
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core {
    /// <summary>
    /// Class that represents the Brain of the IdleElement entity that simulates a 'Decision Making' flow for said AI.
    /// IdleElement has a really simple flow that allows him to walk around the map and be able to take some hits, but
    /// will be never shooting, so he's the perfect candidate for an Idle element that can be used to occupy spaces as 
    /// obstacles or friends to offer cover to the Player.
    /// </summary>
    public class IdleBrain : AIBrain {
        /// <summary>
        /// Pending destination from Goto. It is consumed on the next unpaused CalculateMovement
        /// call.
        /// </summary>
        private Position? targetMovementPoint = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="randomSeed">Seed for the PseudoRandom Number Generator in the Brain</param>
        /// <param name="factionID">ID of the faction this AI belongs to</param>
        /// <param name="instanceID">Unique Instance ID of the Brain generating the AI</param>
        /// <param name="startingPosition">Position where the AI starts the game at</param>
        /// <param name="tags">Tags a level designer may want to assign to the Brain for identification reasons</param>
        public IdleBrain(int randomSeed, int factionID, int instanceID, Position startingPosition, string[] tags = null)
            : base(randomSeed, factionID, instanceID, startingPosition, tags) {
        }

        /// <summary>
        /// Function that calculates the next position the AI wants to move to according to the game's state.
        /// </summary>
        /// <param name="xPos">X position of the AIHandler</param>
        /// <param name="yPos">Y position of the AIHandler</param>
        /// <param name="footRadius">Specifies how many cells are occupied by the AIHandler (feet). Normally 1</param>     
        /// <param name="attackRange">Ignored</param>
        /// <param name="pathExecutionVersion">Ignored</param>
        /// <param name="pathExecutionStep">Next step on the current move path. Usually incremented by 1 or 2 by the AIHandler that runs the AI</param>
        /// <param name="gamestate">All the needed Gamestate that will allow the AI to calculate a proper motion</param>
        /// <returns>Returns the next X, Y position the AI wants the AIHandler to move to in the movementMatrix</returns>
        public override Position CalculateMovement(float xPos, float yPos, float footRadius, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {
            Position pos = new Position();
            pos.x = xPos;
            pos.y = yPos;

            // A clear request drops the path even while paused.
            if (this.clearPath) {
                this._currentMovementPath = null;
                this.clearPath = false;
            }

            if (!this.Paused)
            {
                if (targetMovementPoint != null)
                {
                    // The path is limited to 100. The target is cleared whether or not a path was
                    // found, so a failed Goto is not retried.
                    CalculatePath(gamestate, gamestate.movementMatrix.FindNearestVertexToPosition(pos), gamestate.movementMatrix.FindNearestVertexToPosition(targetMovementPoint.Value), 100f);
                    targetMovementPoint = null;
                }

                #region Calculate Position in CurrentPath

                if (this._currentMovementPath != null) {
                    // Step is clamped to the last vertex, so the figure stays at the end of the
                    // path instead of going out of range.
                    pos.x = this._currentMovementPath[Math.Min(pathExecutionStep, _currentMovementPath.Count - 1)].Position.x;
                    pos.y = this._currentMovementPath[Math.Min(pathExecutionStep, _currentMovementPath.Count - 1)].Position.y;
                }

                #endregion
            }
            return pos;            
        }


        /// <summary>
        /// Never changes behaviour on its own.
        /// </summary>
        public override MovementBehaviours CalculateMovementBehaviourChange(float xPos, float yPos, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {            
            return _movementBehaviour;
        }

        /// <summary>
        /// Only records the point. Pathing happens on the next unpaused CalculateMovement, and a
        /// second call before then replaces the first.
        /// </summary>
        public void Goto(Position pos) {
            targetMovementPoint = pos;
        
        }
    }
}
