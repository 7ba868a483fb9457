/*
 * Drives a boss that holds a saved spot and shifts to one side of it depending on where the hazard
 * is, with "sidekick" and "ducking" tags giving variants that plan no moves here. The spot is
 * saved when CalculateMovement runs in StandStill without a valid save. In LookForCover, a boss
 * builds a one-vertex path to saved x + 1.3 or saved x − 1.5, on the side away from the hazard.
 * CalculateMovementBehaviourChange cycles the boss between LookForCover, AttackStance and
 * KeepCover by comparing its x and the hazard's x with the saved x, and toggles ducking sidekicks
 * on awareness. timer_positionChange rate-limits moves when faction 0 holds more than one entry.
 */
using System;
using System.Collections.Generic;
using ArtificialIntelligence.DataStructures;

namespace ArtificialIntelligence.Core
{
    public class Boss02Brain : AIBrain {
        /// <summary>
        /// The target sits 1.5 left or 1.3 right of the saved x; VAN_OFFSET_HEIGHT of 0 keeps the
        /// saved y.
        /// </summary>
        private const float VAN_OFFSET_LEFT = 1.5f;
        private const float VAN_OFFSET_RIGHT = 1.3f;
        private const float VAN_OFFSET_HEIGHT = 0f;
        /// <summary>
        /// When faction 0 has more than one entry, side changes wait until timer_positionChange
        /// reaches this value.
        /// </summary>
        private const float TWOPLAYERS_MINIMUM_WAIT_TIME = 3f;
        
        private bool isSidekick = false;
        /// <summary>
        /// Set by the "ducking" tag; it only has an effect together with isSidekick.
        /// </summary>
        private bool isSidekick_ducking = false;

        /// <summary>
        /// Time since the last permitted side change: advanced in CalculateMovementBehaviourChange
        /// and reset in CalculateMovement.
        /// </summary>
        private float timer_positionChange = 0.0f;

        /// <summary>
        /// Starts in StandStill so the first movement call can save the anchor position. Tag
        /// matching is exact, and a null array sets no flags.
        /// </summary>
        public Boss02Brain(int randomSeed, int factionID, int instanceID, Position startingPosition,string[] tags = null)
            : base(randomSeed, factionID, instanceID, startingPosition, tags) {
            this.MovementBehaviour = MovementBehaviours.StandStill;

            if (tags != null) {
                for (int i = 0; i < tags.Length; i++) {
                    if (tags[i] == "sidekick") this.isSidekick = true;
                    if (tags[i] == "ducking") this.isSidekick_ducking = true;
                }
            }

        }

        public override Position CalculateMovement(float xPos, float yPos, float footRadius, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate) {
            Position pos = new Position();
            pos.x = xPos;
            pos.y = yPos;

            if (gamestate.movementMatrix == null || this.Paused) return pos;  

            switch (this.MovementBehaviour) { 
                case MovementBehaviours.StandStill:
                    // Saves the spot once; later StandStill calls leave it alone while
                    // savedPositionIsvalid holds.
                    if (!this.savedPositionIsvalid) this.SavePosition(xPos, yPos);

                    break;
                case MovementBehaviours.AttackStance:
                    break;
                case MovementBehaviours.LookForCover:
                    // Only a boss without a path plans a side change; sidekicks and a boss already
                    // holding a path skip this.
                    if (!isSidekick && this._currentMovementPath == null)
                    {
                        if (_lastmovementBehaviour == MovementBehaviours.StandStill || _lastmovementBehaviour == MovementBehaviours.KeepCover) _lastmovementBehaviour = MovementBehaviours.AttackStance; 

                        Position selfPositionNoZ = new Position { x = xPos, y = yPos };

                        float distanceToHazard;
                        int finalHazardId;
                        Position? hazardPoint = CalculateCoverHazardPoint(selfPositionNoZ, gamestate, out distanceToHazard, out finalHazardId);
                        if (hazardPoint != null)
                        {
                            bool allowMovement = true;

                            // With more than one faction-0 entry, a move is blocked until
                            // timer_positionChange reaches 3; with one entry, moves are allowed at
                            // once.
                            if (gamestate.factionPositions[0].Count > 1 && timer_positionChange < TWOPLAYERS_MINIMUM_WAIT_TIME) allowMovement = false;
                            if (allowMovement)
                            {
                                // If the boss is left of the saved x, or within min(hearing
                                // threshold, 0.65) of it, and the hazard is at or left of it, the
                                // target is the right side; the mirrored case targets the left.
                                // Example: saved x 10, boss x 9, hazard x 6 gives target x 11.3;
                                // boss x 11, hazard x 14 gives 8.5.
                                if (((selfPositionNoZ.x <= this.savedPosition.x) || Math.Abs(selfPositionNoZ.x - this.savedPosition.x) < Math.Min(AI_AWARNESS_HEARING_THRESHOLD, 0.65f)) && hazardPoint.Value.x <= this.savedPosition.x)
                                {
                                    _currentMovementPath = new List<MovementVertex>();
                                    _currentMovementPath.Add(new MovementVertex(this.savedPosition.x + VAN_OFFSET_RIGHT, this.savedPosition.y - VAN_OFFSET_HEIGHT));
                                    pathExecutionStep = 0;
                                }
                                else if (((selfPositionNoZ.x >= this.savedPosition.x) || Math.Abs(selfPositionNoZ.x - this.savedPosition.x) < Math.Min(AI_AWARNESS_HEARING_THRESHOLD, 0.65f)) && hazardPoint.Value.x >= this.savedPosition.x)
                                {
                                    _currentMovementPath = new List<MovementVertex>();
                                    _currentMovementPath.Add(new MovementVertex(this.savedPosition.x - VAN_OFFSET_LEFT, this.savedPosition.y - VAN_OFFSET_HEIGHT));
                                    pathExecutionStep = 0;
                                }
                                // The timer restarts whenever a move was allowed, even if neither
                                // side matched and no path was built.
                                timer_positionChange = 0.0f;
                            }
                        }
                    }


                    if (this._currentMovementPath != null)
                    {
                        // Only a path of more than one vertex, with the step in range, supplies
                        // the position; otherwise the current position is returned.
                        if (this._currentMovementPath.Count > 1 && pathExecutionStep < _currentMovementPath.Count)
                        {
                            pos.x = this._currentMovementPath[pathExecutionStep].Position.x;
                            pos.y = this._currentMovementPath[pathExecutionStep].Position.y;

                            // Sets the cover-distance multiplier in the status back to 1 whenever
                            // a path step is taken.
                            Psicology.status.multiplier_maxLookForCoverDistance = 1f;

                        }
                    }
                    break;
            }
            
            return pos;
        }


    
        /// <summary>
        /// Chooses the behaviour for the next tick. Boss transitions compare its x and the hazard's
        /// x with the saved x; sidekick transitions use awareness of enemies.
        /// </summary>
        public override MovementBehaviours CalculateMovementBehaviourChange(float xPos, float yPos, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate)
        {
            long ticks = DateTime.Now.Ticks;
            float deltaTime = (ticks - lastTicks_CalculateMovementBehaviourChange) * TICKS_TO_SECONDS;
            lastTicks_CalculateMovementBehaviourChange = ticks;
            // The elapsed time is added before the skip and pause checks, so the timer keeps
            // running while paused.
            timer_positionChange += deltaTime;


            // A pending skip is consumed by the first unpaused call; paused calls keep both the
            // behaviour and the flag.
            if (this.skipMoventBehaviourChange || this.Paused)
            {
                if (!this.Paused) skipMoventBehaviourChange = false;
                return _movementBehaviour;
            }

            // Evaluo movementBehaviour
            if (currentPattern == null || currentPattern.Actions.Count == 0 || currentPattern.allowMovementBehaviourChange)
            {
                Position pos = new Position();
                pos.x = xPos;
                pos.y = yPos;

                switch (this._movementBehaviour)
                {
                    case MovementBehaviours.StandStill:
                        // A boss leaves StandStill for LookForCover, a sidekick for KeepCover.
                        if (!isSidekick) return MovementBehaviours.LookForCover;
                        return MovementBehaviours.KeepCover;

                    case MovementBehaviours.AttackStance:

                        if (isSidekick)
                        {
                            if (isSidekick_ducking)
                            {
                                // A ducking sidekick drops to KeepCover and clears its pattern as
                                // soon as any enemy found in AwarnessMap is below the shooting
                                // threshold. Enemies missing from the map are ignored, and a
                                // non-ducking sidekick stays.
                                for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                                    if (gamestate.factionMatrix_Enemies[this.factionID, i])
                                    {
                                        foreach (KeyValuePair<int, Position> enemy in gamestate.factionPositions[i])
                                        {
                                            if (this.AwarnessMap.ContainsKey(enemy.Key) && this.AwarnessMap[enemy.Key] < AI_AWARNESS_SHOOTING_THRESHOLD)
                                            {
                                                this.currentPattern = null;
                                                return MovementBehaviours.KeepCover;
                                            }
                                        }
                                    }
                            }
                        }
                        else
                        { 
                            float distanceToHazard;
                            int finalHazardId;
                            Position? hazardPoint = CalculateCoverHazardPoint(pos, gamestate, out distanceToHazard, out finalHazardId);
                            if (hazardPoint != null)
                            {
                                // With at most one faction-0 entry, the boss returns to
                                // LookForCover when it is on the same side of the saved x as the
                                // hazard, or within min(hearing threshold, 0.65) of the saved x.
                                // With more entries, it returns once timer_positionChange reaches
                                // 3. Example: saved x 10, hazard x 6 switches at boss x 8 but
                                // stays at boss x 11.3.
                                if (!(gamestate.factionPositions[0].Count > 1 ||
                                    (!(pos.x <= savedPosition.x && hazardPoint.Value.x <= this.savedPosition.x)
                                         && !(pos.x >= savedPosition.x && hazardPoint.Value.x >= this.savedPosition.x)
                                         && !(Math.Abs(pos.x - savedPosition.x) < Math.Min(AI_AWARNESS_HEARING_THRESHOLD, 0.65f))))
                                    || (gamestate.factionPositions[0].Count > 1 && timer_positionChange >= TWOPLAYERS_MINIMUM_WAIT_TIME))
                                        return MovementBehaviours.LookForCover;
                            }
                        }                        
                        
                        break;

                    case MovementBehaviours.DefendPosition:

                        // A boss in DefendPosition switches to AttackStance at once; a sidekick
                        // stays.
                        if (!isSidekick)
                            return MovementBehaviours.AttackStance;
                        
                        
                        break;

                    case MovementBehaviours.KeepCover:

                        if (isSidekick)
                        {
                            if (isSidekick_ducking)
                            {
                                for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                                    if (gamestate.factionMatrix_Enemies[this.factionID, i])
                                    {
                                        foreach (KeyValuePair<int, Position> enemy in gamestate.factionPositions[i])
                                        {
                                            // A ducking sidekick pops up to AttackStance, clearing
                                            // its pattern, when any enemy found in AwarnessMap
                                            // reaches the shooting threshold.
                                            if (this.AwarnessMap.ContainsKey(enemy.Key) && this.AwarnessMap[enemy.Key] >= AI_AWARNESS_SHOOTING_THRESHOLD)
                                            {
                                                this.currentPattern = null;
                                                return MovementBehaviours.AttackStance;
                                            }
                                            // Otherwise, a pattern whose current step is a
                                            // PatternAction_Fire is cleared. The bounds checks
                                            // cover a null action list and a pattern past its last
                                            // step.
                                            if (currentPattern != null && currentPattern.Actions != null && currentPattern.stepIndex < currentPattern.Actions.Count && currentPattern.Actions[currentPattern.stepIndex].GetType() == typeof(PatternAction_Fire)) this.currentPattern = null;
                                        }
                                    }
                            }
                        }
                        else
                        { 
                            float distanceToHazard;
                            int finalHazardId;
                            Position? hazardPoint = CalculateCoverHazardPoint(pos, gamestate, out distanceToHazard, out finalHazardId);
                            if (hazardPoint != null)
                            {
                                // Same test as in AttackStance but without the closeness
                                // allowance. With at most one faction-0 entry, the boss leaves
                                // KeepCover when it and the hazard are on the same side of the
                                // saved x; with more, once the timer reaches 3.
                                if (!(gamestate.factionPositions[0].Count > 1 || 
                                        (!(pos.x <= savedPosition.x && hazardPoint.Value.x <= this.savedPosition.x) 
                                             && !(pos.x >= savedPosition.x && hazardPoint.Value.x >= this.savedPosition.x)))
                                    || (gamestate.factionPositions[0].Count > 1 && timer_positionChange >= TWOPLAYERS_MINIMUM_WAIT_TIME))
                                        return MovementBehaviours.LookForCover;
                            }
                        }                    
                        
                        break;

                    case MovementBehaviours.LookForCover:

                        if (!isSidekick)
                        {
                            // Applies only when the boss has no path (null or empty) and is more
                            // than min(hearing threshold, 0.65) away from the saved x.
                            if ((this._currentMovementPath == null || this._currentMovementPath.Count == 0) && Math.Abs(pos.x - this.savedPosition.x) > Math.Min(AI_AWARNESS_HEARING_THRESHOLD, 0.65f))
                            {
                                float distanceToHazard;
                                int finalHazardId;
                                Position? hazardPoint = CalculateCoverHazardPoint(pos, gamestate, out distanceToHazard, out finalHazardId);
                                if (hazardPoint != null)
                                {
                                    // Switches to AttackStance when, with at most one faction-0
                                    // entry, the boss and the hazard are on opposite sides of the
                                    // saved x, or, with more entries, while the timer is still
                                    // below 3. Example: saved x 10, boss x 11.3, hazard x 6 gives
                                    // AttackStance.
                                    if (!(gamestate.factionPositions[0].Count > 1 || 
                                        (!(pos.x <= savedPosition.x && hazardPoint.Value.x >= this.savedPosition.x) && !(pos.x >= savedPosition.x && hazardPoint.Value.x <= this.savedPosition.x)))
                                        || (gamestate.factionPositions[0].Count > 1 && timer_positionChange < TWOPLAYERS_MINIMUM_WAIT_TIME))
                                            return MovementBehaviours.AttackStance;
                                }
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
