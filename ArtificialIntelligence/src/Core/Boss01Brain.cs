/*
 * Decides where a boss entity moves and which movement behaviour it is in, with a "sidekick" tag
 * switching it to a simpler variant. CalculateMovement acts on the current behaviour. In
 * LookForCover it picks a cover vertex within 2.5 of the entity, plans a path to it once, then
 * returns the vertex at the caller's step. In AttackStance it plans a path toward the nearest
 * hazard. CalculateMovementBehaviourChange moves between StandStill, LookForCover, KeepCover,
 * DefendPosition and AttackStance using enemy distances, cover validity and whether a path exists;
 * both methods read and write _currentMovementPath.
 */
using System;
using System.Collections.Generic;
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core
{
    /// <summary>
    /// Class that represents the Brain of the Zoe Boss entity that simulates a 'Decision Making' flow for said AI.
    /// </summary>
    public class Boss01Brain : AIBrain
    {
        /// <summary>
        /// Radius around the entity within which cover points are considered. 1.2 times it (3.0) is
        /// the limit passed to CalculatePath when pathing to cover, and twice it (5.0) is the upper
        /// hazard distance for an AttackStance approach.
        /// </summary>
        private const float MAX_LOOK_FOR_COVER_DISTANCE = 2.5f;
        /// <summary>
        /// Enemy distance below which a non-sidekick boss switches from KeepCover or LookForCover
        /// to DefendPosition.
        /// </summary>
        private const float BOSS_DEFENSIVE_DISTANCE = 1.5f;


        /// <summary>
        /// Set from the "sidekick" tag. Sidekicks only take cover below them and nearly level in x,
        /// this class never moves them into DefendPosition, and they plan no AttackStance path.
        /// </summary>
        private bool isSidekick = false;
        public bool allowAttackStance = false;

        #region Life and Death cycles
        /// <summary>
        /// Cover vertices for which no path could be found; the non-sidekick search skips them, and
        /// this class only ever adds to the list.
        /// </summary>
        public List<MovementVertex> invalidCovers = new List<MovementVertex>();

        /// <summary>
        /// Starts in LookForCover. Any tag exactly equal to "sidekick" marks the brain as a
        /// sidekick; a null tag array leaves it a boss.
        /// </summary>
        public Boss01Brain(int randomSeed, int factionID, int instanceID, Position startingPosition,string[] tags = null)
            : base(randomSeed, factionID, instanceID, startingPosition, tags) {
            this.MovementBehaviour = MovementBehaviours.LookForCover;

            if (tags != null) {
                for (int i = 0; i < tags.Length; i++) {
                    if (tags[i] == "sidekick") this.isSidekick = true;
                }
            }

        }

        #endregion

        /// <summary>
        /// Returns the point the entity should head to this tick; when nothing applies it returns
        /// the given position unchanged, so the caller stays put.
        /// </summary>
        public override Position CalculateMovement(float xPos, float yPos, float footRadius, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {
            Position pos = new Position();
            pos.x = xPos;
            pos.y = yPos;

            // When paused or with no movement matrix, the current position is handed back and the
            // path is left untouched.
            if (gamestate.movementMatrix == null || this.Paused) return pos;            // Nothing to calculate without a movementmatrix

            switch (this.MovementBehaviour) { 


                case MovementBehaviours.LookForCover:

                    // Cover is searched only while no path exists; an existing path is kept and
                    // followed until something resets it.
                    if (this._currentMovementPath == null)
                    {
                        Position selfPositionNoZ = new Position { x = xPos, y = yPos };                        
                        MovementVertex bestCoverPointSoFar = null;
                        // Used only by the sidekick branch, where it holds the smallest horizontal
                        // offset accepted so far.
                        float closestDistanceToHazard = AI_SEEK_MAX_TIME;
                        // Best score so far: the vertical offset for sidekicks, or the
                        // cover-to-hazard distance for bosses. Starting at float.MinValue lets the
                        // first qualifying cover win.
                        float closestCoverPoint = float.MinValue;

                        #region Iterate coverpoints

                        for (int i = 0; i < gamestate.movementMatrix.CoverPointsCache.Count; i++)
                        {
                            float distance = PositionHelper.CalculateDistance(gamestate.movementMatrix.CoverPointsCache[i].Position, selfPositionNoZ);
                            float distanceToHazardX = Math.Abs(gamestate.movementMatrix.CoverPointsCache[i].Position.x - selfPositionNoZ.x);
                            float distanceToHazardY = Math.Abs(gamestate.movementMatrix.CoverPointsCache[i].Position.y - selfPositionNoZ.y);
                            // Si distancia ideal menor que 2.5 y la cobertura es menor que la actual (x mas pequeña) o bien es igual (a veces si) que la mas cercana y esta cobertura esta mas profunda que la mejor actual

                            if (isSidekick) {
                                // Sidekick rule: cover must be within 2.5, below the entity
                                // (smaller y) and less than 0.3 off in x. It replaces the best so
                                // far if it is at least as well aligned or lies further down.
                                // Example from (0,0): cover (0.1,-1) is taken (dx 0.1, dy 1), then
                                // (0.2,-2) also wins because dy 2 exceeds 1, even though dx grew.
                                if ( distance <= MAX_LOOK_FOR_COVER_DISTANCE && gamestate.movementMatrix.CoverPointsCache[i].Position.y < selfPositionNoZ.y)
                                    
                                    if (distanceToHazardX < 0.3f && (distanceToHazardX <= closestDistanceToHazard || distanceToHazardY > closestCoverPoint)) 
                                    {
                                        bestCoverPointSoFar = gamestate.movementMatrix.CoverPointsCache[i];
                                        closestDistanceToHazard = distanceToHazardX;
                                        closestCoverPoint = distanceToHazardY;
                                    }
                            }
                            else {
                                // The hazard is computed from the entity's own position, so it is
                                // the same for every cover point in this loop.
                                float distanceToHazard;
                                int finalHazardId;

                                // Calculate worst hazard from cover point
                                Position? hazardPoint = CalculateCoverHazardPoint(selfPositionNoZ, gamestate, out distanceToHazard, out finalHazardId);

                                // Boss rule: cover must be within 2.5 of the entity, and a hazard
                                // must exist; with no hazard no cover is chosen and no path is
                                // planned.
                                if (distance <= MAX_LOOK_FOR_COVER_DISTANCE && hazardPoint != null) {

                                    float coverDistanceFromHazard = PositionHelper.CalculateDistance(gamestate.movementMatrix.CoverPointsCache[i].Position, hazardPoint.Value);
                                    Position differenceVector = PositionHelper.DifferenceVector(hazardPoint.Value, selfPositionNoZ);

                                    // Keeps the valid cover furthest from the hazard, and the >=
                                    // lets a later cover at equal distance replace an earlier one.
                                    // Example: self (0,0), hazard (5,0), valid covers (1,0) then
                                    // (-1,0) give distances 4 then 6, so (-1,0) is chosen.
                                    if (coverDistanceFromHazard >= closestCoverPoint && InValidCover(gamestate.movementMatrix.CoverPointsCache[i].Position, gamestate)) {
                                        if (!invalidCovers.Contains(gamestate.movementMatrix.CoverPointsCache[i])) {
                                            bestCoverPointSoFar = gamestate.movementMatrix.CoverPointsCache[i];
                                            closestCoverPoint = coverDistanceFromHazard;
                                        }
                                    }
                                }
                            }
                        #endregion
                        }

                        if (bestCoverPointSoFar != null)
                        {
                            #region Calculate Movement Path

                            // The path starts from the matrix vertex nearest the entity, since its
                            // float position need not sit on a vertex.
                            MovementVertex okPosition = gamestate.movementMatrix.FindNearestVertexToPosition(selfPositionNoZ);
                            // Planned with a limit of 1.2 × 2.5 = 3.0. A null _currentMovementPath
                            // afterwards is treated as failure.
                            CalculatePath(gamestate, okPosition, bestCoverPointSoFar, MAX_LOOK_FOR_COVER_DISTANCE * 1.2f);

                            // An unreachable cover is blacklisted. The path is still null, so the
                            // next call searches again and picks a different cover.
                            if (_currentMovementPath == null) {
                                invalidCovers.Add(bestCoverPointSoFar);
                            }

                            #endregion
                        }                        

                    }



                    #region Calculate Position in CurrentPath

                    if (this._currentMovementPath != null)
                    {
                        // A one-vertex path or a step past the end yields the current position, so
                        // the entity only moves while a multi-vertex path has steps left.
                        if (this._currentMovementPath.Count > 1 && pathExecutionStep < _currentMovementPath.Count)
                        {
                            pos.x = this._currentMovementPath[pathExecutionStep].Position.x;
                            pos.y = this._currentMovementPath[pathExecutionStep].Position.y;
                        }
                    }

                    #endregion

                    break;

                case MovementBehaviours.AttackStance:


                    // Plans an approach path only once per entry into AttackStance.
                    // _lastmovementBehaviour is set first, so later calls skip this block until it
                    // holds another value; sidekicks never plan here.
                    if (!isSidekick && this._currentMovementPath == null && !(_lastmovementBehaviour == MovementBehaviours.AttackStance))
                    {
                        _lastmovementBehaviour = MovementBehaviours.AttackStance;

                        Position selfPositionNoZ = new Position { x = xPos, y = yPos };

                        float distanceToHazard;
                        int finalHazardId;
                        // Calculate worst hazard from cover point
                        Position? hazardPoint = CalculateCoverHazardPoint(selfPositionNoZ, gamestate, out distanceToHazard, out finalHazardId);
                        // An approach is planned only when the hazard is more than 1 and less than
                        // 5 away (2 × 2.5). Closer than 1, the behaviour change method sends the
                        // boss back to LookForCover.
                        if (hazardPoint != null && PositionHelper.CalculateDistance(hazardPoint.Value, selfPositionNoZ) > 1f && PositionHelper.CalculateDistance(hazardPoint.Value, selfPositionNoZ) < MAX_LOOK_FOR_COVER_DISTANCE * 2f)
                        {
                            MovementVertex startVertex = gamestate.movementMatrix.FindNearestVertexToPosition(selfPositionNoZ);
                            // Three tries with a limit of 8, stopping at the first that yields a
                            // path: the hazard's nearest vertex, then the vertex at the entity's x
                            // and the hazard's y, then the one at the hazard's x and the entity's
                            // y. Example: self (0,0), hazard (3,2) gives targets near (3,2),
                            // (0,2), (3,0).
                            CalculatePath(gamestate, startVertex, gamestate.movementMatrix.FindNearestVertexToPosition(hazardPoint.Value), 8f);
                            if (this._currentMovementPath == null)
                            {
                                MovementVertex targetVertex = gamestate.movementMatrix.FindNearestVertexToPosition(new Position { x = selfPositionNoZ.x, y = hazardPoint.Value.y });
                                CalculatePath(gamestate, startVertex, targetVertex, 8f);
                            }
                            if (this._currentMovementPath == null)
                            {
                                MovementVertex targetVertex = gamestate.movementMatrix.FindNearestVertexToPosition(new Position { x = hazardPoint.Value.x, y = selfPositionNoZ.y });
                                CalculatePath(gamestate, startVertex, targetVertex, 8f);
                            }
                        }    
                        
                    }

                    break;

            }
            return pos;
        }

      
     
        /// <summary>
        /// Picks the behaviour for the next tick from the current one; returning the current value
        /// means no change.
        /// </summary>
        public override MovementBehaviours CalculateMovementBehaviourChange(float xPos, float yPos, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {
            // Stores this call's time so the next call can measure the elapsed interval.
            long ticks = DateTime.Now.Ticks;
            float deltaTime = (ticks - lastTicks_CalculateMovementBehaviourChange) * TICKS_TO_SECONDS;
            lastTicks_CalculateMovementBehaviourChange = ticks;

            // The skip flag suppresses one evaluation: the first unpaused call clears it. A pause
            // keeps both the flag and the behaviour unchanged.
            if (this.skipMoventBehaviourChange || this.Paused) {
                if (!this.Paused) skipMoventBehaviourChange = false;
                return _movementBehaviour;
            }

            // Evaluate based on current dynamic variable conditions
            if (this.currentPattern == null || this.currentPattern.Actions.Count == 0 || this.currentPattern.allowMovementBehaviourChange) {

                

                // Reached only when no pattern is running or the running one allows behaviour
                // changes; otherwise the current behaviour is returned.
                Position pos = new Position();
                pos.x = xPos;
                pos.y = yPos;

                switch (this._movementBehaviour)
                {
                    case MovementBehaviours.StandStill:
                        // StandStill always leads to LookForCover, for sidekicks too.
                        return MovementBehaviours.LookForCover;

                    case MovementBehaviours.DefendPosition:
                        // Walks every faction marked hostile to this one in factionMatrix_Enemies.
                        // The first enemy 2.25 or more away returns KeepCover, even if another
                        // enemy is still close; with no such enemy the method falls to its final
                        // return.
                        if (!isSidekick)
                        {
                            // Go back to cover once a hazard is no longer very close
                            for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                                if (gamestate.factionMatrix_Enemies[this.factionID, i])
                                {
                                    foreach (KeyValuePair<int, Position> enemy in gamestate.factionPositions[i])
                                    {
                                        if (PositionHelper.CalculateDistance(pos, enemy.Value) >= 2.25f)
                                            return MovementBehaviours.KeepCover;
                                    }
                                }
                        }
                        break;

                    case MovementBehaviours.KeepCover:
                        

                        // The cover check does not depend on the enemy, so it is decided at the
                        // first enemy found. Outside valid cover, a boss goes to LookForCover and
                        // a sidekick stays in KeepCover. In valid cover, a boss switches to
                        // DefendPosition when any enemy is closer than 1.5. With no hostile
                        // enemies nothing changes.
                        for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                            if (gamestate.factionMatrix_Enemies[this.factionID, i])
                            {
                                foreach (KeyValuePair<int, Position> enemy in gamestate.factionPositions[i])
                                {
                                    if (!InValidCover(pos, gamestate))
                                    {
                                        if (!isSidekick)
                                            return MovementBehaviours.LookForCover;
                                        else
                                            return MovementBehaviours.KeepCover;
                                            
                                    }
                                    else if (!isSidekick)
                                    {                                    
                                        if (PositionHelper.CalculateDistance(pos, enemy.Value) < BOSS_DEFENSIVE_DISTANCE)
                                            return MovementBehaviours.DefendPosition;
                                    }
                                }
                            }
                        break;

                    case MovementBehaviours.LookForCover:

                        // No path, or a path of at most one vertex, means the search failed or the
                        // move is done. In valid cover the entity goes to KeepCover; otherwise a
                        // boss switches to AttackStance and a sidekick to KeepCover.
                        if (this._currentMovementPath == null || !(this._currentMovementPath.Count > 1))
                        {
                            Position backAnimationNoZ = new Position { x = xPos, y = yPos };
                            if (InValidCover(backAnimationNoZ, gamestate))
                                return MovementBehaviours.KeepCover;
                            else {
                                if (isSidekick) {
                                    return MovementBehaviours.KeepCover;
                                } else {
                                    return MovementBehaviours.AttackStance;
                                }
                            }
                        }
                        else
                        {
                            if (!isSidekick)
                            {
                                // While moving, a boss breaks off to DefendPosition when any enemy
                                // is closer than 1.5.
                                for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                                    if (gamestate.factionMatrix_Enemies[this.factionID, i])
                                    {
                                        foreach (KeyValuePair<int, Position> enemy in gamestate.factionPositions[i])
                                        {
                                            if (PositionHelper.CalculateDistance(pos, enemy.Value) < BOSS_DEFENSIVE_DISTANCE)
                                                return MovementBehaviours.DefendPosition;
                                        }
                                    }

                                // If the path's last vertex is no longer valid cover, the path is
                                // dropped. Staying in LookForCover then makes CalculateMovement
                                // search again on its next call.
                                if (!InValidCover(_currentMovementPath[_currentMovementPath.Count - 1].Position, gamestate)) {
                                    ResetCurrentPath();
                                }

                            
                                return MovementBehaviours.LookForCover;
    
                            }
                            else {
                                return MovementBehaviours.LookForCover;
                            }
                        }

                    case MovementBehaviours.AttackStance:
                        if (!isSidekick)
                        {
                            float distanceToHazard;
                            int finalHazardId;

                            // Calculate worst hazard from cover point
                            Position? hazardPoint = CalculateCoverHazardPoint(pos, gamestate, out distanceToHazard, out finalHazardId);
                            // A hazard within 1 sends the boss back to LookForCover.
                            if (hazardPoint != null && PositionHelper.CalculateDistance(hazardPoint.Value, pos) <= 1f)
                            {
                                return MovementBehaviours.LookForCover;
                            }


                            // Without a multi-vertex path, because none was planned or none was
                            // found, the boss falls back to KeepCover. With one it reaches the
                            // final return; sidekicks always do.
                            if (this._currentMovementPath == null || !(this._currentMovementPath.Count > 1))
                            {
                            return MovementBehaviours.KeepCover;
                            }
                           
                        }
                        break;

                    default:
                        // Any other behaviour is returned unchanged.
                        return this.MovementBehaviour;


                
                }

            }
            return this.MovementBehaviour;
        }

    }

}
