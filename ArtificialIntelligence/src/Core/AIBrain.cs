/*
 * Decides and plans movement for one agent on a grid of MovementVertex nodes, reading enemy and
 * ally positions, faction relations and awareness values from MovementGameState.
 * CalculateMovementBehaviourChange picks the next MovementBehaviours state from awareness bands,
 * enemy distance and whether the current spot is valid cover. CalculateMovement turns the active
 * state into a path from ComputeAstarPath and returns the waypoint at the caller's step, while
 * ExecutePattern runs ActionPattern actions one at a time with an optional cooldown. The path is
 * shared with the caller's executor through currentMovementPathVersion: each new path bumps it,
 * and CheckPathProgress restarts a step from an older version at 0 or clamps one that ran past the
 * end. Assigning MovementBehaviour drops the path and sets a flag so the next behaviour-change
 * call keeps the new state, and clears requested through ClearCurrentPath and ClearCurrentPattern
 * wait until CalculateMovement and ExecutePattern run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArtificialIntelligence.DataStructures;

using ArtificialIntelligence.Utils;
using System.Threading;

namespace ArtificialIntelligence.Core
{
    /// <summary>
    /// Abstract base for an agent's brain; it holds the behaviour state machine, the planned path,
    /// the pattern runner and the per-agent random source, and leaves nothing abstract in the shown
    /// members.
    /// </summary>
    public abstract class AIBrain
    {
        protected const int THREAD_SLEEP_TIME_MILLISECONDS = 10;
        /// <summary>
        /// Seconds between re-evaluations of the combat behaviours; the countdown in
        /// CalculateMovementBehaviourChange is reset to this value each time it expires.
        /// </summary>
        protected const int COMBAT_BEHAVIOUR_CHANGE_TIMEOUT = 1;

        #region Static parameters

        /// <summary>
        /// Awareness values are compared against these thresholds as bands: at or above 0.9 the
        /// agent engages, 0.75 up to 0.9 or 0.99 leads to seeking, and anything above 0 but below
        /// 0.75 falls back to the default behaviour.
        /// </summary>
        public const float AI_AWARNESS_HEARING_THRESHOLD = 0.75f;
        public const float AI_AWARNESS_VISION_THRESHOLD = 1.0f;
        public const float AI_AWARNESS_TAKINGCOVER_THRESHOLD = 0.99f;
        public const float AI_AWARNESS_SHOOTING_THRESHOLD = 0.9f;
        /// <summary>
        /// Largest per-axis jitter applied to an enemy's position when awareness is used; it is
        /// scaled by one minus the awareness, so full awareness gives no jitter.
        /// </summary>
        public const float AI_AWARNESS_RANGE_SCRAMBLE = 1.0f;

        /// <summary>
        /// Also serves as the starting "infinite" minimum in the nearest-point searches, so any
        /// finite distance beats it.
        /// </summary>
        public const float AI_SEEK_MAX_TIME = float.MaxValue;

        /// <summary>
        /// Multiplies the grid spacing to set the negative end of the random roam offset around the
        /// saved position.
        /// </summary>
        public static int ROAM_DISTANCE_FACTOR = 4;
        public static float ROAM_WAITING_TIME = 1f;
        public static float LOOKFORCOVER_RECHECK_WAITING_TIME = 0.5f;
        /// <summary>
        /// Radius within which another agent or a reserved point makes a cover point count as
        /// crowded.
        /// </summary>
        public static float LOOKFORCOVER_DISTANCE_FROM_OTHERS = 0.5f;
        /// <summary>
        /// Smallest step an AttackStance advance is allowed to take when it advances at all.
        /// </summary>
        public static float ATTACK_STANCE_MINIMUM_ADVANCE = 0.2f;
        /// <summary>
        /// DateTime ticks are 100 nanoseconds, so multiplying a tick difference by 1e-7 gives
        /// seconds.
        /// </summary>
        protected static float TICKS_TO_SECONDS = 0.0000001f;
        /// <summary>
        /// Used by PerspectiveDistance: a distance along the vertical screen axis is shortened by
        /// up to this fraction.
        /// </summary>
        protected static float PERSPECTIVE_DIM_FACTOR = 0.25f;

        public static float PATHFINDING_WAYPOINT_TOLERANCE = 0.25f;

        /// <summary>
        /// Base search radius for cover points, scaled by
        /// Psicology.status.multiplier_maxLookForCoverDistance, which shrinks after failed
        /// searches.
        /// </summary>
        protected static float MAX_LOOK_FOR_COVER_DISTANCE = 5.0f;
        #endregion

        /// <summary>
        /// Returned by CalculateMovementBehaviourChange when an enemy is only faintly noticed and
        /// when ReturnFromSeek has finished its path.
        /// </summary>
        public MovementBehaviours DefaultMovementBehaviour { get; set; }

        /// <summary>
        /// The end vertex of the last planned path, claimed through its ReservedFor so other brains
        /// skip it when choosing cover; released on a new path or when the agent dies.
        /// </summary>
        protected MovementVertex ReservedVertex { get; set; }
        protected MovementBehaviours _movementBehaviour;
        protected MovementBehaviours _lastmovementBehaviour;
        /// <summary>
        /// Assigning a new state resets all per-state planning, so the next CalculateMovement call
        /// plans from scratch for that state.
        /// </summary>
        public MovementBehaviours MovementBehaviour
        {
            get { return _movementBehaviour; }
            set
            {

                // Assigning the current value or a behaviour listed in
                // Psicology.ForbiddenBehaviours is ignored without error.
                if (value != this._movementBehaviour && !Psicology.ForbiddenBehaviours.Contains(value))
                {
                    _lastmovementBehaviour = _movementBehaviour;
                    _movementBehaviour = value;
                    // Dropping the path here makes the movement branches see a null path and plan
                    // again.
                    ResetCurrentPath();
                    // Invalidating the roam anchor makes Roam re-anchor at wherever the agent
                    // stands when it next plans.
                    savedPositionIsvalid = false;
                    // Makes the next CalculateMovementBehaviourChange return the new state
                    // unchanged, so the state holds for at least one evaluation.
                    skipMoventBehaviourChange = true;

                    failedPathSearches = 0;
                    timer_SeekEnemyElapsedTime = 0.0f;

                    // Entering LookForCover restores the full cover search radius and the cover
                    // timeout that earlier failures may have shrunk.
                    if (value == MovementBehaviours.LookForCover)
                    {
                        Psicology.status.timeout_lookForCover = BrainPsicology.DEFAULT_TIMEOUT_LOOKFORCOVER;
                        Psicology.status.multiplier_maxLookForCoverDistance = 1.0f;
                    }
                }

            }
        }

        /// <summary>
        /// One-shot hold on behaviour changes, consumed by CalculateMovementBehaviourChange unless
        /// the brain is paused.
        /// </summary>
        protected bool skipMoventBehaviourChange = false;
        /// <summary>
        /// State returned when the Wait timer exceeds waitTime; set together with waitTime before
        /// returning Wait.
        /// </summary>
        protected MovementBehaviours afterWaitBehaviour;
        protected float waitTime;
        /// <summary>
        /// Waypoints of the current plan, ending at the reserved target; null means nothing is
        /// planned and the movement branches try to plan again.
        /// </summary>
        protected List<MovementVertex> _currentMovementPath = null;

        /// <summary>
        /// Targets that were chosen but produced no path; the SeekEnemy and LookForCover searches
        /// reject anything in this list.
        /// </summary>
        protected List<MovementVertex> deprecatedPathTargets = new List<MovementVertex>();

        /// <summary>
        /// One slot per point of the current path, reallocated whenever a new path is installed.
        /// </summary>
        public float[] currentMovementPath_timeouts;
        /// <summary>
        /// Bumped for every newly installed path; the caller passes back the version it is
        /// executing so CheckPathProgress can tell a stale step from a current one.
        /// </summary>
        public uint currentMovementPathVersion = 0;
        /// <summary>
        /// Counts plans that found no target or no path; reset on a behaviour change and after a
        /// target is chosen, and it lets AttackStance fall back to LookForCover once it exceeds 5.
        /// </summary>
        protected int failedPathSearches = 0;
        /// <summary>
        /// Rotation state for fallback targets that persists across calls: each call where the
        /// primary target lookup fails tries the next fallback and advances the selector.
        /// </summary>
        protected int parallelInterceptSelector = 0;
        public List<MovementVertex> CurrentMovementPath
        {
            get { return _currentMovementPath; }
            set {
                _currentMovementPath = value;
                // value must not be null, since its Count sizes the timeout array; use
                // ResetCurrentPath or ClearCurrentPath to clear the path instead.
                currentMovementPath_timeouts = new float[value.Count];
                // As in CalculatePath: the executor restarts a path set from outside at its first
                // point.
                currentMovementPathVersion++;
            }
        }
        /// <summary>
        /// Awareness of other agents, keyed by the same ids used in gamestate.factionPositions; a
        /// missing key is read as zero awareness.
        /// </summary>
        private Dictionary<int, float> awarnessMap;
        public Dictionary<int, float> AwarnessMap
        {
            get { return awarnessMap; }
            protected set { awarnessMap = value; }
        }
        public int instanceID { get; protected set; }
        /// <summary>
        /// Anchor for Roam targets, set from the current position when savedPositionIsvalid is
        /// false.
        /// </summary>
        protected Position savedPosition;
        /// <summary>
        /// Position ReturnFromSeek plans back to.
        /// </summary>
        protected Position startingPosition;
        protected bool savedPositionIsvalid=false;

        /// <summary>
        /// Last known position of an enemy that dropped below full awareness; SeekEnemy plans to it
        /// once and then clears it.
        /// </summary>
        protected Position? lastCombatTargetBeforeDisappear = null;
        
        protected int factionID;
        protected string[] tags;
        public BrainPsicology Psicology { get; set; }

        /// <summary>
        /// Seeded in the constructor, so with the same seed and the same sequence of calls the
        /// random choices repeat.
        /// </summary>
        protected System.Random rand = null;

        public System.Threading.Thread reasoningThread { get; protected set; }
        protected bool continueThread = false;
        public float threadRunningTime { get; protected set; }
        /// <summary>
        /// True only while the thread object exists, is alive and the continue flag is still set.
        /// </summary>
        public bool IsThreadRunning
        {
            get { return reasoningThread!=null && reasoningThread.IsAlive && continueThread; }
        }

        /// <summary>
        /// Each timed method keeps its own timestamp so their elapsed-time measurements do not
        /// interfere.
        /// </summary>
        protected long lastTicks_ExecutePattern = 0;
        protected long lastTicks_CalculateMovementBehaviourChange = 0;
        protected long lastTicks_CalculateMovement = 0;

        protected ActionPattern currentPattern = null;
        /// <summary>
        /// Seconds left before a finished pattern is released; while it is positive ExecutePattern
        /// counts it down instead of running actions.
        /// </summary>
        protected float timer_patternCooldown = 0.0f;

        /// <summary>
        /// Deferred clear requests, set by ClearCurrentPattern and ClearCurrentPath and consumed at
        /// the start of ExecutePattern and CalculateMovement.
        /// </summary>
        protected bool clearPattern = false;
        protected bool clearPath = false;

        /// <summary>
        /// Accumulated seconds spent seeking a heard enemy; ExtendSeek can set it negative to grant
        /// extra time.
        /// </summary>
        protected float timer_SeekEnemyElapsedTime = 0.0f;

        protected bool _alive = true;
        /// <summary>
        /// Setting false releases the reserved vertex so other brains may take that cover point.
        /// </summary>
        public bool Alive
        {
            get { return _alive; }
            set
            {
                _alive = value;
                if (!value)
                {
                    if(ReservedVertex!=null)
                    ReservedVertex.ReservedFor = null;
                    ReservedVertex = null;
                }
            }
        }

        /// <summary>
        /// While paused, CalculateMovement returns the current position, behaviour changes are held
        /// without consuming the skip flag, and ExecutePattern returns default parameters.
        /// </summary>
        public bool Paused { get; set; }

        public string debugString = "";

        /// <summary>
        /// The setter of Alive runs here with true, which leaves any reservation untouched;
        /// awareness starts empty, so every enemy reads as zero awareness.
        /// </summary>
        public AIBrain(int randomSeed, int factionID, int instanceID, Position startingPosition, string[] tags=null)
        {
            Alive = true;
            rand = new System.Random(randomSeed);
            this.startingPosition = startingPosition;
            this.factionID = factionID;
            this.instanceID = instanceID;
            this.Psicology = new BrainPsicology();
            this.AwarnessMap = new Dictionary<int, float>();
            this.tags = tags;
        }

        /// <summary>
        /// Returns the point the agent should move toward: the path point at pathExecutionStep when
        /// a usable path exists, otherwise the current position, and plans a new path for the
        /// active state when none exists.
        /// </summary>
        public virtual Position CalculateMovement(float xPos, float yPos, float footRadius, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate)
        {
            Position direction;
            direction.x = xPos;
            direction.y = yPos;

            // Without a movement grid nothing can be planned, so the agent holds its position.
            if (gamestate.movementMatrix == null || this.Paused)
                return direction;
            // lo stop path va fatto su questo thread
            if (clearPath)
            {
                // The clear requested by ClearCurrentPath is applied here, on the thread running
                // this method.
                _currentMovementPath = null;
                clearPath = false;
            }
            else
                CheckPathProgress(pathExecutionVersion, ref pathExecutionStep);
            // When no clear was pending, CheckPathProgress has already set pathExecutionStep to 0
            // for a stale path version or clamped it to the last point for an overrun; the change
            // affects only this call's indexing.
            switch (_movementBehaviour)
            {
                // Stationary states plan nothing and return the current position.
                case MovementBehaviours.StandStill:
                case MovementBehaviours.DefendPosition:
                case MovementBehaviours.IdleRotation:
                case MovementBehaviours.Wait:
                    break;
                // Patrol plans nothing here and only follows a path that already exists; Roam
                // additionally picks a random target when it has no path.
                case MovementBehaviours.Roam:
                case MovementBehaviours.Patrol:
                    if (gamestate.movementMatrix != null)
                    {
                        // A new roam target is chosen only after the previous path was cleared,
                        // for example by a behaviour change.
                        if (_currentMovementPath == null && this._movementBehaviour == MovementBehaviours.Roam)
                        {
                            Position currentPosition;
                            currentPosition.x = xPos;
                            currentPosition.y = yPos;
                            // The first roam plan after a behaviour change anchors the roaming
                            // area at the current position.
                            if (!savedPositionIsvalid)
                                SavePosition(xPos, yPos);

                            MovementVertex walkTarget = null;
                                int cycles = 0;
                                // Up to 100 random draws are tried; if none is accepted, no path
                                // is planned and the next call tries again.
                                while (walkTarget == null && cycles < 100)
                                {
                                    Position randomTarget;
                                    // The offset runs from -spacing*ROAM_DISTANCE_FACTOR up to
                                    // that plus 2*roamDistance; with spacing 0.5 and roamDistance
                                    // 2 it spans -2 to 2 around the anchor.
                                    randomTarget.x = savedPosition.x + (-gamestate.movementMatrix.Spacing_x*ROAM_DISTANCE_FACTOR + (float)rand.NextDouble() * 2.0f * Psicology.parameters.roamDistance);
                                    randomTarget.y = savedPosition.y + (-gamestate.movementMatrix.Spacing_y * ROAM_DISTANCE_FACTOR + (float)rand.NextDouble() * 2.0f * Psicology.parameters.roamDistance);

                                    // A draw is accepted only if both coordinates differ from the
                                    // current ones and it is at least as far from the agent as the
                                    // anchor is, which pulls the agent back toward and past the
                                    // anchor.
                                    if (randomTarget.x != xPos && randomTarget.y != yPos
                                        && PositionHelper.CalculateDistance(randomTarget, currentPosition) >= PositionHelper.CalculateDistance(savedPosition, currentPosition))
                                        walkTarget = gamestate.movementMatrix.FindNearestVertexToPosition(randomTarget);
                                    cycles++;
                                }

                                if (walkTarget != null) {
                                    // Roam paths are limited to a walk distance of 3.5.
                                    CalculatePath(gamestate, gamestate.movementMatrix.FindNearestVertexToPosition(currentPosition), walkTarget, 3.5f);
                                }
                            }


                        // The step is clamped to the last point so a step that runs past the end
                        // keeps the agent at the final point.
                        if (_currentMovementPath != null && pathExecutionStep >= 0)
                        {
                            direction.x = _currentMovementPath[Math.Min(pathExecutionStep, _currentMovementPath.Count - 1)].Position.x;
                            direction.y = _currentMovementPath[Math.Min(pathExecutionStep, _currentMovementPath.Count - 1)].Position.y;
                        }
                    }
                    break;
                // Plans once toward the vertex nearest the starting position with a long walk
                // limit of 30; CalculateMovementBehaviourChange ends this state when the path is
                // used up.
                case MovementBehaviours.ReturnFromSeek:
                    if (_currentMovementPath == null)
                    {
                        Position currentPosition;
                        currentPosition.x = xPos;
                        currentPosition.y = yPos;
                        CalculatePath(gamestate, gamestate.movementMatrix.FindNearestVertexToPosition(currentPosition), gamestate.movementMatrix.FindNearestVertexToPosition(startingPosition), 30);
                    }
                    break;
                // These states share one planner: pick a target vertex relative to the nearest
                // enemy, plan a path to it, and on failure record the target and shrink the
                // search.
                case MovementBehaviours.LookForCover:
                case MovementBehaviours.CombatStance:
                case MovementBehaviours.AttackStance:
                case MovementBehaviours.SeekEnemy:
                    MovementVertex coverTarget = null;
                    // Walk limit passed to CalculatePath; the fallback targets raise it to 15.
                    float coverFactor = 10.0f;

                    if (_currentMovementPath == null)
                    {
                        Position currentPosition;
                        currentPosition.x = xPos;
                        currentPosition.y = yPos;

                        float hazardAngle;
                        int hazardID;
                        // For SeekEnemy the hazard position is jittered by awareness, so a poorly
                        // known enemy is sought near, not exactly at, its position.
                        Position? hazard = CalculateCoverHazardPoint(currentPosition, gamestate, out hazardAngle, out hazardID, MovementBehaviour == MovementBehaviours.SeekEnemy);

                        if (hazard != null)
                        {
                            Position currentToHazard;


                            // Combat and attack stances take a single step along the line to the
                            // hazard rather than searching for cover.
                            if (_movementBehaviour == MovementBehaviours.CombatStance ||
                                _movementBehaviour == MovementBehaviours.AttackStance)
                            {
                                currentToHazard = PositionHelper.DifferenceVector(hazard.Value, currentPosition);
                                // Step length; CombatStance keeps the fixed 0.75, AttackStance
                                // replaces it below.
                                float tolerance = AI_AWARNESS_HEARING_THRESHOLD;

                                if (_movementBehaviour == MovementBehaviours.AttackStance)
                                {
                                    // considero la distanza del target dal currentposition, calcolo il differenziale, e distinguo due casi:
                                    //  se differenziale positivo, avanzo fino a che non e' finito
                                    //  se differenziale negativo, avanzo verso il target di max 1.5 fino a che non e' arrivato a differenziale nullo (avanza in questo caso proporzionalmente al valore di differenziale)
                                    currentToHazard.x *= -1.0f;
                                    currentToHazard.y *= -1.0f;
                                    // dn is how far the hazard is beyond attack range, dp how far
                                    // it is beyond 1.25 times the perspective-scaled minimum
                                    // hazard distance.
                                    float distToCurrentPosition = PositionHelper.CalculateDistance(hazard.Value, currentPosition);
                                    float differential_negative = (distToCurrentPosition - attackRange);
                                    float differential_positive = (distToCurrentPosition - PerspectiveDistance(Psicology.parameters.minimumHazardDistance*1.25f, hazardAngle));

                                    // Advance only when both are positive; e.g. distance 10,
                                    // attack range 6, minimumHazardDistance 4 at angle 0 gives dn
                                    // 4, dp 5, so the step is max(min(5,1.5),4) = 4 before the
                                    // later factor, floored at 0.2.
                                    if (differential_negative>0 && differential_positive>0)
                                        tolerance = Math.Max(ATTACK_STANCE_MINIMUM_ADVANCE, Math.Max(Math.Min(differential_positive, 1.5f), differential_negative) * (1-failedPathSearches / THREAD_SLEEP_TIME_MILLISECONDS));
                                    else
                                        tolerance = 0.0f;
                                }

                                // The target is the grid vertex nearest the stepped point; a step
                                // of 0 targets the vertex under the agent.
                                coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position() { x = currentPosition.x - PositionHelper.Normalize(currentToHazard).x * tolerance, 
                                            y = currentPosition.y - PositionHelper.Normalize(currentToHazard).y * tolerance });

                                //--> evita algoritmi stupidi
                                if (coverTarget == null && parallelInterceptSelector == 0)
                                {
                                    // When the stepped point has no vertex, successive calls try
                                    // the hazard's x at the agent's y, then the agent's x at the
                                    // hazard's y, then the hazard itself, and then wrap back to
                                    // the first.
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position() { x = hazard.Value.x, y = currentPosition.y });
                                    parallelInterceptSelector = 1;
                                }
                                else if (coverTarget == null && parallelInterceptSelector == 1)
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position() { x = currentPosition.x, y = hazard.Value.y });
                                    parallelInterceptSelector = 2;
                                }
                                else if (coverTarget == null && (parallelInterceptSelector == 2 || parallelInterceptSelector==3))
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(hazard.Value);
                                    parallelInterceptSelector = 0;

                                    // Targeting the hazard itself may need a longer route, so the
                                    // walk limit is raised.
                                    coverFactor = 15.0f;
                                }
                            }
                            else if (_movementBehaviour == MovementBehaviours.SeekEnemy)
                            {
                                // SeekEnemy walks toward the hazard by a step that shrinks as the
                                // search radius multiplier drops after rejections.
                                Position currentToTarget = PositionHelper.DifferenceVector(hazard.Value, currentPosition);
                                // Math.Abs lets the multiplier be set to -1 after repeated
                                // failures and still give the full 4-unit step.
                                float distanceTolerance = 4.0f*Math.Abs(Psicology.status.multiplier_maxLookForCoverDistance);
                                

                                // A remembered last position of a vanished enemy takes priority
                                // and is used only once.
                                if(lastCombatTargetBeforeDisappear!=null)
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(lastCombatTargetBeforeDisappear.Value);
                                    lastCombatTargetBeforeDisappear = null;
                                    coverFactor = 15.0f;

                                    if (coverTarget == null)
                                        coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                            new Position() { 
                                                x = currentPosition.x + PositionHelper.Normalize(currentToTarget).x * distanceTolerance, 
                                                y = currentPosition.y + PositionHelper.Normalize(currentToTarget).y * distanceTolerance });

                                }
                                else
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position()
                                        {
                                            x = currentPosition.x + PositionHelper.Normalize(currentToTarget).x * distanceTolerance,
                                            y = currentPosition.y + PositionHelper.Normalize(currentToTarget).y * distanceTolerance
                                        });
                                
                               
                                // Fallbacks rotate through stepping along x only, along y only,
                                // the hazard itself, and finally an ally's position, one per
                                // failed call.
                                if (coverTarget == null && parallelInterceptSelector == 0)
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position()
                                        {
                                            x = currentPosition.x + PositionHelper.Normalize(currentToTarget).x * distanceTolerance,
                                            y = currentPosition.y
                                        });
                                    parallelInterceptSelector = 1;
                                }
                                else if (coverTarget == null && parallelInterceptSelector == 1)
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(
                                        new Position()
                                        {
                                            x = currentPosition.x,
                                            y = currentPosition.y + PositionHelper.Normalize(currentToTarget).y * distanceTolerance
                                        });
                                    parallelInterceptSelector = 2;
                                }
                                else if (coverTarget == null && parallelInterceptSelector == 2)
                                {
                                    coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(hazard.Value);
                                    parallelInterceptSelector = 3;

                                    coverFactor = 15.0f;
                                }
                                else if (coverTarget == null && parallelInterceptSelector == 3)
                                {
                                    // Last fallback: go to the nearest ally that is highly aware
                                    // of this hazard, so the agent joins someone who can see it.
                                    float min_dist_from_enemies = AI_SEEK_MAX_TIME;
                                    for (int i = 0; i < gamestate.factionMatrix_Allies.GetLength(0); i++)
                                    {
                                        if (gamestate.factionMatrix_Allies[factionID,i])//if this faction is allied with the other then scout their seek
                                        {
                                            foreach (KeyValuePair<int, Position> dataFromAllies in gamestate.factionPositions[i])
                                            {
                                                // Skips any ally sharing an x or y coordinate with
                                                // this agent, which includes this agent's own entry.
                                                if (dataFromAllies.Value.x != currentPosition.x && dataFromAllies.Value.y != currentPosition.y)
                                                {
                                                    if (PositionHelper.CalculateDistance(dataFromAllies.Value, currentPosition)<min_dist_from_enemies)
                                                    {
                                                        // Only allies whose awareness of hazardID reaches
                                                        // the shooting threshold qualify; hazardID is set
                                                        // only when the hazard search used awareness, as it
                                                        // does for SeekEnemy.
                                                        if (gamestate.awarnessSituation.ContainsKey(dataFromAllies.Key) && 
                                                            gamestate.awarnessSituation[dataFromAllies.Key].ContainsKey(hazardID) && 
                                                            gamestate.awarnessSituation[dataFromAllies.Key][hazardID]>= AI_AWARNESS_SHOOTING_THRESHOLD)
                                                        {
                                                            coverTarget = gamestate.movementMatrix.FindNearestVertexToPosition(dataFromAllies.Value);
                                                            min_dist_from_enemies = PositionHelper.CalculateDistance(dataFromAllies.Value, currentPosition);
                                                        }
                                                    }
                                                    
                                                }
                                            }
                                        }
                                    }
                                    parallelInterceptSelector = 0;
                                    coverFactor = 15.0f;
                                }

                                // A target already known to yield no path, or one closer than the
                                // foot radius, is dropped and the step multiplier shrinks by 5%,
                                // e.g. from 4 to 3.8 units.
                                if (deprecatedPathTargets.Contains(coverTarget) || 
                                    (coverTarget!=null && PositionHelper.CalculateDistance(coverTarget.Position, currentPosition)<footRadius))
                                {
                                    coverTarget = null;
                                    Psicology.status.multiplier_maxLookForCoverDistance *= 0.95f;
                                }
                            }
                            else if (MovementBehaviour == MovementBehaviours.LookForCover)
                            {
                                //cycle between precalculated points in order to calculate the best
                                float minDistance = AI_SEEK_MAX_TIME;
                                // Points reserved by others that lost the comparison in this scan;
                                // later candidates within LOOKFORCOVER_DISTANCE_FROM_OTHERS of
                                // them count as crowded.
                                List<MovementVertex> ignoredPoints = new List<MovementVertex>();
                                // Scores every cached cover point and keeps the lowest score;
                                // lower means closer, adjusted by facing and cover quality.
                                for (int i = 0; i < gamestate.movementMatrix.CoverPointsCache.Count; i++)
                                {
                                    float distanceFromSelf = PositionHelper.CalculateDistance(gamestate.movementMatrix.CoverPointsCache[i].Position, currentPosition);
                                    // Agent-to-hazard distance; the same for every candidate.
                                    float distanceToTarget = PositionHelper.CalculateDistance(currentPosition, hazard.Value);
                                    // Only points within the shrinking search radius are
                                    // considered; with the multiplier at 0.75 the radius drops
                                    // from 5 to 3.75.
                                    if (distanceFromSelf <= MAX_LOOK_FOR_COVER_DISTANCE * Psicology.status.multiplier_maxLookForCoverDistance)
                                    {

                                        //check if enemy can see inside convex angle
                                        Position fromHazardToCandidate = PositionHelper.DifferenceVector(new Position() { x = hazard.Value.x, y = hazard.Value.y + 0.5f },
                                            gamestate.movementMatrix.CoverPointsCache[i].Position);
                                        // The hazard point is raised by 0.5 in y, as in
                                        // CalculateCoverHazardPoint, before measuring the hazard's
                                        // angle to the candidate.
                                        float angleOnHazard = (float)Math.Atan2(fromHazardToCandidate.y, fromHazardToCandidate.x);

                                        // Atan2 returns -π to π; adding 2π maps the angle to 0..2π
                                        // to match the cover angle range.
                                        if (angleOnHazard < 0) angleOnHazard = (float)Math.PI * 2.0f + angleOnHazard;
                                        // The candidate protects only if the hazard's direction
                                        // lies within the point's cover arc.
                                        if (AIHelper.InsideConvexAngle(gamestate.movementMatrix.CoverPointsCache[i].CoverAngle_Min,
                                            gamestate.movementMatrix.CoverPointsCache[i].CoverAngle_Max, angleOnHazard))
                                        {
                                            float distanceFromEnemy = PositionHelper.CalculateDistance(gamestate.movementMatrix.CoverPointsCache[i].Position, hazard.Value);
                                            // The point must be farther from the hazard than the
                                            // minimum hazard distance yet within 110% of attack
                                            // range, both scaled by PerspectiveDistance.
                                            if (distanceFromEnemy > PerspectiveDistance(Psicology.parameters.minimumHazardDistance, angleOnHazard) && 
                                                distanceFromEnemy < PerspectiveDistance(attackRange*1.1f, angleOnHazard))
                                            {
                                                //check orientation w/r to hazard, if behind, do nothing
                                                Position fromSelfToCandidate = PositionHelper.DifferenceVector(gamestate.movementMatrix.CoverPointsCache[i].Position, currentPosition);
                                                float angleOnSelf = (float)Math.Atan2(fromSelfToCandidate.y, fromSelfToCandidate.x);
                                                if (angleOnSelf < 0) angleOnSelf = (float)Math.PI * 2.0f + angleOnSelf;

                                                // A positive cosine means the candidate lies within
                                                // 90 degrees of the hazard's direction from the
                                                // agent.
                                                if ((float)Math.Cos(Math.Abs(angleOnSelf-hazardAngle))>0)
                                                {
                                                    // Such forward points get their distance scaled by
                                                    // 2/distanceFromEnemy; at 4 units from the enemy a
                                                    // 3-unit walk scores 1.5.
                                                    float backwardsNegation = 2.0f/distanceFromEnemy;

                                                    // If the agent is already beyond attack range the
                                                    // factor is halved again, so the 3-unit walk above
                                                    // scores 0.75.
                                                    if (distanceToTarget > PerspectiveDistance(attackRange, angleOnHazard))//if the enemy is too close it's better to round-about instead of going behind, geometric reasons
                                                        backwardsNegation *= 0.5f;

                                                    distanceFromSelf *= backwardsNegation;

                                                }

                                                //add distance from enemy to the normalizer
                                                distanceFromSelf += gamestate.movementMatrix.CoverPointsCache[i].Cover_Distance;

                                                // Cover_Distance of the point has already been added
                                                // to the score; next the point is marked crowded if
                                                // reserved points or allies are too near it.
                                                bool coverPointTooCloseToOthers = false;
                                                for (int k = 0; k < ignoredPoints.Count; k++)
                                                {
                                                    // Reserved points belonging to this brain do not
                                                    // count against nearby candidates.
                                                    if (ignoredPoints[k].ReservedFor != this &&
                                                        PositionHelper.CalculateDistance(ignoredPoints[k].Position, 
                                                        gamestate.movementMatrix.CoverPointsCache[i].Position)< LOOKFORCOVER_DISTANCE_FROM_OTHERS)
                                                        coverPointTooCloseToOthers = true;
                                                }

                                                //controlla se altri allies puntano a questo cover point
                                                for (int otherFaction = 0; otherFaction < gamestate.factionMatrix_Allies.GetLength(0); otherFaction++)
                                                {
                                                    // Every allied faction is checked, including the
                                                    // agent's own if the ally matrix marks it, skipping
                                                    // only this agent's own id.
                                                    if (gamestate.factionMatrix_Allies[factionID, otherFaction])//if this faction is allied with the other then scout their seek
                                                    {
                                                        foreach (KeyValuePair<int, Position> dataFromAllies in gamestate.factionPositions[otherFaction])
                                                        {
                                                            if ((dataFromAllies.Key != instanceID) &&
                                                                (PositionHelper.CalculateDistance(dataFromAllies.Value, gamestate.movementMatrix.CoverPointsCache[i].Position) < LOOKFORCOVER_DISTANCE_FROM_OTHERS))
                                                            {
                                                                coverPointTooCloseToOthers = true;
                                                            }
                                                        }
                                                    }
                                                }

                                                // A candidate wins if its score ties or beats the
                                                // best, it is not crowded, it is free or reserved by
                                                // this brain, and it is not a known failure; among
                                                // points sharing the current best's CoverID, one
                                                // with a larger Cover_Distance is refused.
                                                if (distanceFromSelf<=minDistance && 
                                                    !((coverTarget!=null && gamestate.movementMatrix.CoverPointsCache[i].CoverID == coverTarget.CoverID) 
                                                    && gamestate.movementMatrix.CoverPointsCache[i].Cover_Distance > coverTarget.Cover_Distance) && !(coverPointTooCloseToOthers) && 
                                                    (gamestate.movementMatrix.CoverPointsCache[i].ReservedFor == null || gamestate.movementMatrix.CoverPointsCache[i].ReservedFor == this) && !deprecatedPathTargets.Contains(gamestate.movementMatrix.CoverPointsCache[i]))
                                                {
                                                    coverTarget = gamestate.movementMatrix.CoverPointsCache[i];
                                                    minDistance = distanceFromSelf;
                                                }
                                                else if (gamestate.movementMatrix.CoverPointsCache[i].ReservedFor != null)
                                                    ignoredPoints.Add(gamestate.movementMatrix.CoverPointsCache[i]);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A chosen target is planned from the vertex under the agent, with
                        // coverFactor as the walk limit.
                        if (coverTarget != null)
                        {

                            MovementVertex currentPositionVertex = gamestate.movementMatrix.FindNearestVertexToPosition(currentPosition);

                            CalculatePath(gamestate, currentPositionVertex, coverTarget, coverFactor);
                            // Choosing a target counts as progress, so the failure counter
                            // restarts.
                            failedPathSearches = 0;
                        }else
                            failedPathSearches++;
                    }

                    // With a usable path the agent heads for the point at the current step.
                    if (_currentMovementPath!=null)
                    {
                        // A single-point path holds the agent in place; the step check guards the
                        // index.
                        if (_currentMovementPath.Count > 1 && pathExecutionStep < _currentMovementPath.Count &&
                        _currentMovementPath[pathExecutionStep] != null)
                        {

                            direction.x = _currentMovementPath[pathExecutionStep].Position.x;
                            direction.y = _currentMovementPath[pathExecutionStep].Position.y;
                            // A usable path means the search succeeded, so the cover search radius
                            // returns to full.
                            Psicology.status.multiplier_maxLookForCoverDistance = 1;
                        }
                        
                    }else
                    {
                        // A target that produced no path is remembered so later searches skip it.
                        if (coverTarget != null)
                            deprecatedPathTargets.Add(coverTarget);

                        // A CombatStance agent with nowhere to step switches to searching for
                        // cover.
                        if (_movementBehaviour == MovementBehaviours.CombatStance)
                            MovementBehaviour = MovementBehaviours.LookForCover;
                        else if (_movementBehaviour == MovementBehaviours.LookForCover || _movementBehaviour == MovementBehaviours.SeekEnemy)
                        {
                            // Failures shrink the radius by 0.75 each time until it is no larger
                            // than twice the foot radius; with foot radius 0.3 that is 1, 0.75,
                            // 0.5625 and then the agent gives up.
                            if (Math.Abs(Psicology.status.multiplier_maxLookForCoverDistance) > footRadius*2)
                            {
                                Psicology.status.multiplier_maxLookForCoverDistance *= AI_AWARNESS_HEARING_THRESHOLD;
                                // Holding the state for one evaluation lets the next call retry
                                // with the smaller radius.
                                skipMoventBehaviourChange = true;
                            }
                            else {
                                // A failing seek resets the magnitude to 1 and keeps seeking,
                                // while a failing cover search settles on DefendPosition.
                                if(MovementBehaviour== MovementBehaviours.SeekEnemy)
                                    Psicology.status.multiplier_maxLookForCoverDistance = -1;
                                else
                                    MovementBehaviour = MovementBehaviours.DefendPosition;
                            }
                        }
                    }
                    break;

            }
            return direction;
        }

        /// <summary>
        /// Returns the state the agent should be in; the current MovementBehaviour is returned when
        /// no rule fires, and the method does not assign the property.
        /// </summary>
        public virtual MovementBehaviours CalculateMovementBehaviourChange(float xPos, float yPos, float attackRange, uint pathExecutionVersion, int pathExecutionStep, MovementGameState gamestate)
        {

            // Elapsed seconds since the previous call, measured with wall-clock ticks.
            long currentExecutionTicks = DateTime.Now.Ticks;
            float elapsedTime = (currentExecutionTicks - lastTicks_CalculateMovementBehaviourChange) * TICKS_TO_SECONDS;
            // The step is a local copy here; only the depleted flag is used, by ReturnFromSeek and
            // LookForCover.
            bool pathDepleted = CheckPathProgress(pathExecutionVersion, ref pathExecutionStep);

            lastTicks_CalculateMovementBehaviourChange = currentExecutionTicks;

            // The skip flag survives a pause and is consumed on the first unpaused call.
            if (skipMoventBehaviourChange || this.Paused)
            {
                if (!this.Paused)
                    skipMoventBehaviourChange = false;

                return _movementBehaviour;
            }

            // An active pattern that forbids behaviour changes keeps the current state, including
            // during its cooldown, since the pattern stays set then.
            if (currentPattern != null && currentPattern.Actions.Count != 0 && !currentPattern.allowMovementBehaviourChange)
                return MovementBehaviour;


            switch (_movementBehaviour)
            {
                // Wait counts up in Psicology.status.timer_wait and, once past waitTime, resets it
                // and hands over to afterWaitBehaviour.
                case MovementBehaviours.Wait:
                    Psicology.status.timer_wait += elapsedTime;
                    if (Psicology.status.timer_wait> waitTime)
                    {
                        Psicology.status.timer_wait = 0;

                        return afterWaitBehaviour;
                    }
                    break;
                // Idle and seek states react to the first enemy, in faction and dictionary order,
                // whose awareness is above zero.
                case MovementBehaviours.StandStill:
                case MovementBehaviours.Roam:
                case MovementBehaviours.Patrol:
                case MovementBehaviours.VehicleMountedIdle:
                case MovementBehaviours.IdleRotation:

                case MovementBehaviours.SeekEnemy:
                case MovementBehaviours.ReturnFromSeek:
                    for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                    {
                        if (gamestate.factionMatrix_Enemies[factionID, i])
                        {
                            foreach (KeyValuePair<int, Position> kv in gamestate.factionPositions[i])
                            {
                                // Awareness of an enemy without an entry is read as 0.
                                KeyValuePair<int, float> pairAware = new KeyValuePair<int, float>(kv.Key,
                                    (AwarnessMap.ContainsKey(kv.Key))?AwarnessMap[kv.Key]:0.0f);
                                float value = pairAware.Value;
                                // A nonzero awareness always leads to a return, so later enemies
                                // are not examined.
                                if (value > 0.0f)
                                {

                                    if (_movementBehaviour == MovementBehaviours.VehicleMountedIdle)
                                        return MovementBehaviours.VehicleMountedCombat;

                                    // At shooting awareness the preferred state is DefendPosition,
                                    // then AttackStance if that is forbidden, then CombatStance.
                                    if (value >= AI_AWARNESS_SHOOTING_THRESHOLD)
                                    {
                                        if (!Psicology.ForbiddenBehaviours.Contains(MovementBehaviours.DefendPosition))
                                        return MovementBehaviours.DefendPosition;
                                        if (!Psicology.ForbiddenBehaviours.Contains(MovementBehaviours.AttackStance))
                                            return MovementBehaviours.AttackStance;
                                        return MovementBehaviours.CombatStance;
                                    }else if (value >= AI_AWARNESS_HEARING_THRESHOLD)
                                    {
                                        // After two or more failed searches the seek timer runs
                                        // twice as fast; with zero or one failure it runs at
                                        // normal speed.
                                        timer_SeekEnemyElapsedTime += elapsedTime * Math.Min(Math.Max(failedPathSearches,1),2);
                                        if (timer_SeekEnemyElapsedTime>AI_SEEK_MAX_TIME)//if enemy can't be seen in this amount of time
                                        {
                                            // Giving up erases the awareness of this enemy, then
                                            // waits 2 seconds before returning to the starting
                                            // position.
                                            AwarnessMap[pairAware.Key] = 0;
                                            timer_SeekEnemyElapsedTime = 0.0f;
                                                waitTime = 2.0f;

                                            
                                            afterWaitBehaviour = MovementBehaviours.ReturnFromSeek;
                                            return MovementBehaviours.Wait;
                                        }
                                        else
                                        {
                                            if (!Psicology.ForbiddenBehaviours.Contains(MovementBehaviours.SeekEnemy))
                                                return MovementBehaviours.SeekEnemy;
                                            return MovementBehaviours.CombatStance;
                                        }
                                        
                                    }else
                                    {
                                        // Awareness above 0 but below the hearing threshold
                                        // returns the default state.
                                        return DefaultMovementBehaviour;
                                    }
                                }
                                else if (_movementBehaviour == MovementBehaviours.ReturnFromSeek)
                                {
                                    // With no awareness, ReturnFromSeek ends once its path is
                                    // missing, a single point, or used up.
                                    if ((_currentMovementPath == null || _currentMovementPath.Count <= 1) || pathDepleted)
                                    {
                                        return DefaultMovementBehaviour;
                                    }
                                }
                            }
                        }
                    }
                    
                    break;

                // Combat states are re-evaluated only when the countdown has expired, examining
                // each enemy of each hostile faction.
                case MovementBehaviours.DefendPosition:
                case MovementBehaviours.KeepCover:

                case MovementBehaviours.CombatStance:
                case MovementBehaviours.AttackStance:

                    // Between evaluations the countdown drops by elapsed time and no change is
                    // made.
                    if (Psicology.status.timer_changeCombatBehaviourTimeout > 0)
                    {
                        Psicology.status.timer_changeCombatBehaviourTimeout -= elapsedTime;
                    }else { 
                        // The countdown restarts before evaluating, so the next re-evaluation
                        // comes roughly one COMBAT_BEHAVIOUR_CHANGE_TIMEOUT later.
                        Psicology.status.timer_changeCombatBehaviourTimeout = COMBAT_BEHAVIOUR_CHANGE_TIMEOUT;

                        Position currentPosition = new Position() { x = xPos, y = yPos };
                        //cycle through hazard list

                        for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
                        {
                            if (gamestate.factionMatrix_Enemies[factionID, i])
                            {
                                int countSizeCycle = 0;
                                foreach (KeyValuePair<int, Position> kv in gamestate.factionPositions[i])
                                {
                                    float distance = PositionHelper.CalculateDistance(kv.Value, currentPosition);

                                    Position currentToHazard = PositionHelper.DifferenceVector(kv.Value, currentPosition);
                                    float angle = (float)Math.Atan2(currentToHazard.y, currentToHazard.x);
                                    float multiplier = 1.0f;
                                    if (_movementBehaviour == MovementBehaviours.KeepCover)
                                        multiplier = 1.1f;
                                    // An enemy is too close when nearer than the
                                    // perspective-scaled minimum hazard distance, widened by 10%
                                    // in KeepCover.
                                    if (distance < PerspectiveDistance(Psicology.parameters.minimumHazardDistance * multiplier, angle))
                                    {
                                        
                                        // The test holds for DefendPosition, AttackStance and
                                        // KeepCover; a CombatStance agent skips this too-close
                                        // enemy.
                                        if (!(_movementBehaviour != MovementBehaviours.DefendPosition && _movementBehaviour != MovementBehaviours.AttackStance) || _movementBehaviour == MovementBehaviours.KeepCover)
                                        {
                                            // Out of cover with a close enemy: half the time look
                                            // for cover, otherwise seek if awareness is between
                                            // hearing and taking-cover thresholds, else stand in
                                            // combat.
                                            if (!InValidCover(currentPosition, gamestate))
                                            {
                                                if (rand.NextDouble() < 0.5)
                                                    return MovementBehaviours.LookForCover;
                                                if (AwarnessMap.ContainsKey(kv.Key) && AwarnessMap[kv.Key] < AI_AWARNESS_TAKINGCOVER_THRESHOLD &&
                                                    AwarnessMap[kv.Key] >= AI_AWARNESS_HEARING_THRESHOLD)
                                                {
                                                    lastCombatTargetBeforeDisappear = kv.Value;
                                                    return MovementBehaviours.SeekEnemy;
                                                }
                                                return MovementBehaviours.CombatStance;
                                            }else
                                            {
                                                // In valid cover, only an enemy within 75% of the
                                                // minimum distance forces CombatStance; otherwise
                                                // the loop moves on.
                                                if (PositionHelper.CalculateDistance(kv.Value, currentPosition) < PerspectiveDistance(Psicology.parameters.minimumHazardDistance*AI_AWARNESS_HEARING_THRESHOLD, angle))//se il nemico è troppo vicino girati verso di lui
                                                    return MovementBehaviours.CombatStance;
                                            }
                                        }
                                    }
                                    else if (_movementBehaviour == MovementBehaviours.CombatStance || 
                                        _movementBehaviour == MovementBehaviours.AttackStance)
                                    {
                                        // Enemy at a safe distance while in a stance: half the
                                        // time consider cover, the other half stay or become
                                        // AttackStance.
                                        Psicology.status.timeout_lookForCover -= elapsedTime;
                                        if (rand.NextDouble() < 0.5)
                                        {
                                            // The default timeout is added to whatever remains
                                            // rather than replacing it.
                                            Psicology.status.timeout_lookForCover = BrainPsicology.DEFAULT_TIMEOUT_LOOKFORCOVER + Psicology.status.timeout_lookForCover;
                                            // CombatStance moves to cover right away; AttackStance
                                            // only after more than 5 failed path searches,
                                            // otherwise the next enemy is examined.
                                            if (_movementBehaviour == MovementBehaviours.CombatStance)
                                                return MovementBehaviours.LookForCover;
                                            else if (failedPathSearches > 5)
                                            {
                                                return MovementBehaviours.LookForCover;
                                            }
                                        }else
                                        {

                                            // An attacking agent whose target is not fully seen
                                            // remembers its position and seeks it.
                                            if (_movementBehaviour == MovementBehaviours.AttackStance && AwarnessMap.ContainsKey(kv.Key) && AwarnessMap[kv.Key] < AI_AWARNESS_TAKINGCOVER_THRESHOLD)
                                            {
                                                lastCombatTargetBeforeDisappear = kv.Value;
                                                return MovementBehaviours.SeekEnemy;
                                            }
                                            return MovementBehaviours.AttackStance;
                                        }
                                    }
                                    else if (_movementBehaviour == MovementBehaviours.DefendPosition)
                                    {
                                        // DefendPosition with a distant enemy: half the time look
                                        // for cover; the counter for the AttackStance test grows
                                        // only for enemies beyond 95% of attack range, so it
                                        // reaches the faction's count only when every enemy of
                                        // that faction is that far.
                                        Psicology.status.timeout_lookForCover -= elapsedTime;
                                        if (rand.NextDouble() < 0.5)
                                        {
                                            Psicology.status.timeout_lookForCover = BrainPsicology.DEFAULT_TIMEOUT_LOOKFORCOVER + Psicology.status.timeout_lookForCover;
                                            return MovementBehaviours.LookForCover;
                                        }
                                        //if within attack range and at the same distance or behind cover point
                                        if (distance > PerspectiveDistance(attackRange * 0.95f, angle) && (++countSizeCycle) >= gamestate.factionPositions[i].Count && 
                                            distance > PerspectiveDistance(Psicology.parameters.minimumHazardDistance*1.25f, angle))
                                            return MovementBehaviours.AttackStance;
                                        // A heard but not fully seen enemy is remembered and
                                        // sought.
                                        if (AwarnessMap.ContainsKey(kv.Key) && AwarnessMap[kv.Key] >= AI_AWARNESS_HEARING_THRESHOLD && AwarnessMap[kv.Key] < AI_AWARNESS_TAKINGCOVER_THRESHOLD)
                                        {
                                            lastCombatTargetBeforeDisappear = kv.Value;
                                            return MovementBehaviours.SeekEnemy;
                                        }
                                        
                                    }
                                    else if (_movementBehaviour == MovementBehaviours.KeepCover)
                                    {
                                        //if behind cover then I'm not in danger, just scout for other nearby troops
                                        if (!InValidCover(currentPosition, gamestate))
                                        {
                                            // Out of valid cover, KeepCover falls back to
                                            // DefendPosition.
                                            return MovementBehaviours.DefendPosition;
                                        }else
                                        {
                                            // The counter grows only for enemies beyond 110% of
                                            // attack range, so DefendPosition is returned once
                                            // every enemy of the faction is that far.
                                            if (distance > PerspectiveDistance(attackRange*1.1f, angle) && !((++countSizeCycle)<gamestate.factionPositions[i].Count))
                                                return MovementBehaviours.DefendPosition;
                                            //cycle alleati
                                            for (int otherFaction = 0; otherFaction < gamestate.factionMatrix_Allies.GetLength(0); otherFaction++)
                                            {
                                                if (gamestate.factionMatrix_Allies[factionID, otherFaction])
                                                {
                                                    foreach (KeyValuePair<int, Position> otherBrainFaction in gamestate.factionPositions[otherFaction])
                                                    {
                                                        // Excludes allies sharing an x or y coordinate with
                                                        // this agent, which includes this agent's own entry.
                                                        if (otherBrainFaction.Value.x != currentPosition.x && otherBrainFaction.Value.y != currentPosition.y)
                                                        {
                                                            if ((PositionHelper.CalculateDistance(otherBrainFaction.Value, currentPosition) < LOOKFORCOVER_DISTANCE_FROM_OTHERS))
                                                            {
                                                                //check solo se è valido effettivamente il punto di copertura
                                                                MovementVertex cp1 = gamestate.movementMatrix.FindNearestVertexToPosition(currentPosition);
                                                                MovementVertex cp2 = gamestate.movementMatrix.FindNearestVertexToPosition(otherBrainFaction.Value);
                                                                // When a nearby ally stands at a vertex with smaller
                                                                // Cover_Distance, this agent leaves its spot.
                                                                if (cp1 != null && cp2!=null && cp1.Cover_Distance > cp2.Cover_Distance)
                                                                {
                                                                    // It defends half the time, always if the enemy is
                                                                    // within 125% of the minimum distance, and otherwise
                                                                    // attacks.
                                                                    if (rand.NextDouble() < 0.5 || distance <= PerspectiveDistance(Psicology.parameters.minimumHazardDistance*1.25f, angle))
                                                                        return MovementBehaviours.DefendPosition;
                                                                    return MovementBehaviours.AttackStance;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // This band ends at the shooting threshold, not the
                                            // taking-cover threshold used by the other states.
                                            if (AwarnessMap.ContainsKey(kv.Key) && AwarnessMap[kv.Key] >= AI_AWARNESS_HEARING_THRESHOLD && AwarnessMap[kv.Key] < AI_AWARNESS_SHOOTING_THRESHOLD)
                                            {
                                                lastCombatTargetBeforeDisappear = kv.Value;
                                                return MovementBehaviours.SeekEnemy;
                                            }
                                        }
                                    }
                                }
                            }

                            
                        }

                    }
                    break;

                case MovementBehaviours.LookForCover:
                    // Arrival, or a path that is missing or a single point, ends the search:
                    // KeepCover if the spot is valid cover, else DefendPosition.
                    if ((_currentMovementPath == null || _currentMovementPath.Count <= 1) || pathDepleted)
                    {
                        if (InValidCover(
                            new Position() { x = xPos, y = yPos }, gamestate))
                            return MovementBehaviours.KeepCover;
                        else
                            return MovementBehaviours.DefendPosition;
                    }
                    else
                    {
                        //check if other allies are on the way, in case ---> defendposition
                        Position coverPoint = new Position() { x = _currentMovementPath[_currentMovementPath.Count - 1].Position.x,
                            y = _currentMovementPath[_currentMovementPath.Count - 1].Position.y };
                        // A path whose end is not valid cover against the current nearest enemy is
                        // abandoned.
                        if (!InValidCover(coverPoint, gamestate))
                            return MovementBehaviours.DefendPosition;
                        for (int otherFaction = 0; otherFaction < gamestate.factionMatrix_Allies.GetLength(0); otherFaction++)
                        {
                            if (gamestate.factionMatrix_Allies[factionID, otherFaction])
                            {
                                foreach (KeyValuePair<int, Position> otherBrainFaction in gamestate.factionPositions[otherFaction])
                                {
                                    // An ally other than this agent already near the destination
                                    // makes the agent stop, choosing DefendPosition or
                                    // AttackStance at random.
                                    if ((otherBrainFaction.Key != instanceID) && 
                                        (PositionHelper.CalculateDistance(otherBrainFaction.Value, coverPoint) < LOOKFORCOVER_DISTANCE_FROM_OTHERS))
                                    {
                                        if (rand.NextDouble() < 0.5)
                                            return MovementBehaviours.DefendPosition;
                                        return MovementBehaviours.AttackStance;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
            // No rule fired, so the current state is kept.
            return MovementBehaviour;
        }

        /// <summary>
        /// Starts a pattern only when none is active, choosing uniformly among the allowed patterns
        /// for the current state; states without an entry start nothing.
        /// </summary>
        public virtual void CalculateNextPattern()
        {
            if (currentPattern == null || currentPattern.Actions.Count == 0)
            {
                if (Psicology.AllowedPatterns.ContainsKey(MovementBehaviour))
                    SetPattern(Psicology.AllowedPatterns[MovementBehaviour][rand.Next(0, Psicology.AllowedPatterns[MovementBehaviour].Count)], true);
            }
        }

        /// <summary>
        /// Runs the current action of the active pattern once per call and returns its parameters;
        /// returns default parameters when nothing runs, including during cooldown.
        /// </summary>
        public ActionParameters ExecutePattern(MovementGameState gamestate, ActionParameters currentParameters)
        {
            // The clear requested by ClearCurrentPattern is applied on the thread calling this
            // method.
            if (clearPattern)
            {
                currentPattern = null;
                clearPattern = false;
            }

            if (currentPattern!= null && currentPattern.Actions.Count > 0 && !this.Paused)
            {
                long currentExecutionTicks = DateTime.Now.Ticks;
                // Elapsed time is measured between calls that find an active pattern.
                float elapsedTime = (currentExecutionTicks - lastTicks_ExecutePattern) * TICKS_TO_SECONDS;

                lastTicks_ExecutePattern = currentExecutionTicks;
                if (timer_patternCooldown <= 0)
                {
                    
                    bool moveToNext = false;
                    // The action reports through moveToNext whether it is finished; until then the
                    // same action runs on every call.
                    ActionParameters actionParams = currentPattern.Actions[currentPattern.stepIndex].Execute(this, currentParameters, elapsedTime, out moveToNext);

                    if (moveToNext)
                    {
                        currentPattern.stepIndex++;

                        // After the last action the pattern is kept during its cooldown, which
                        // stops CalculateNextPattern from replacing it, or is released right away.
                        if (currentPattern.stepIndex >= currentPattern.Actions.Count)
                        {
                            if (currentPattern.patternCooldown > 0)
                                timer_patternCooldown = currentPattern.patternCooldown;
                            else
                                currentPattern = null;
                        }
                    }

                    // Returns the action's parameters even when that action has just completed.
                    return actionParams;
                }
                else {
                    // Cooldown ticks return default parameters and release the pattern once the
                    // timer reaches zero.
                    timer_patternCooldown -= elapsedTime;
                    if (timer_patternCooldown <= 0)
                        currentPattern = null;
                }
            }

            return new ActionParameters();
        }

        [Obsolete("Adesso vengono usati i pattern")]
        public ActionParameters CalculateAction(float xPos, float yPos, MovementGameState gamestate, float elapsedTime)
        {
            return new ActionParameters();

        }

        public void CalculateEventsResponse(float xPos, float yPos, MovementGameState gamestate, EventsGameState events)
        {
        }

        /// <summary>
        /// Installs the pattern if none is active or overwriteExisting is set, cancelling any
        /// cooldown, and returns whether it was installed.
        /// </summary>
        public bool SetPattern(ActionPattern pattern, bool overwriteExisting)
        {
            if (currentPattern == null || currentPattern.Actions.Count == 0 || overwriteExisting)
            {
                timer_patternCooldown = 0.0f;
                currentPattern = pattern;
                // Reset runs on the incoming pattern before its first action executes.
                currentPattern.Reset();

                return true;
            }
            else
            {
                return false;
            }

        }

        public ActionPattern GetCurrentPattern()
        {
            return currentPattern;
        }

        /// <summary>
        /// Only flags the request; ExecutePattern drops the pattern on its next call.
        /// </summary>
        public void ClearCurrentPattern()
        {
            clearPattern = true;
        }

        /// <summary>
        /// Decides whether a position protects against the nearest enemy, using the true enemy
        /// position without awareness jitter.
        /// </summary>
        protected bool InValidCover(Position currentPosition, MovementGameState gamestate)
        {
            // With no grid, no position counts as cover.
            if (gamestate.movementMatrix == null)
                return false;
            else
            {
                float hazardAngle;
                int hazardID;
                Position? hazard = CalculateCoverHazardPoint(currentPosition, gamestate, out hazardAngle, out hazardID, false);

                // With no enemy at all, any position counts as valid cover.
                if (hazard != null)
                {
                    MovementVertex mv = gamestate.movementMatrix.FindNearestVertexToPosition(currentPosition);
                    // The vertex nearest the position must be a cover vertex whose cover arc
                    // contains the direction to the hazard.
                    return mv != null && mv.IsCover && AIHelper.InsideConvexAngle(mv.CoverAngle_Min, mv.CoverAngle_Max, hazardAngle);
                }else
                    return true;
            }
        }

        /// <summary>
        /// Finds the nearest enemy across all hostile factions, optionally jittered by awareness,
        /// and returns its position with the direction angle; returns null, angle 0 and id 0 when
        /// no enemy exists.
        /// </summary>
        protected Position? CalculateCoverHazardPoint(Position currentPosition, MovementGameState gamestate, out float hazardAngle, out int hazardBrainID, bool considerAwarness = false)
        {
            Position? hazard= null;
            hazardAngle = 0;
            hazardBrainID = 0;

            // Distances are compared before any jitter, so the nearest enemy is chosen by true
            // position.
            float minHazardDist = AI_SEEK_MAX_TIME;
            for (int i = 0; i < gamestate.factionMatrix_Enemies.GetLength(0); i++)
            {
                if (gamestate.factionMatrix_Enemies[factionID, i])
                {
                    foreach (KeyValuePair<int, Position> kv in gamestate.factionPositions[i])
                    {
                        float distance = PositionHelper.CalculateDistance(kv.Value, currentPosition);
                        if (distance < minHazardDist)
                        {

                            hazard = kv.Value;
                            // Jitter per axis is up to ±(1 - awareness); at awareness 0.8 the
                            // point moves by at most 0.2 on each axis.
                            if (considerAwarness && AwarnessMap.ContainsKey(kv.Key))
                            {
                                float awareness = AwarnessMap[kv.Key];
                                hazard = new Position() {
                                    x = hazard.Value.x + (-AI_AWARNESS_RANGE_SCRAMBLE + (float)rand.NextDouble() * 2.0f * AI_AWARNESS_RANGE_SCRAMBLE) * (1.0f - awareness), 
                                    y = hazard.Value.y + (-AI_AWARNESS_RANGE_SCRAMBLE + (float)rand.NextDouble() * 2.0f * AI_AWARNESS_RANGE_SCRAMBLE) * (1.0f - awareness) };
                                // The id is written only when jitter was applied, so callers
                                // without awareness get 0.
                                hazardBrainID = kv.Key;
                            }

                            minHazardDist = distance;
                        }
                    }
                }
            }

            if (hazard != null)
            {
                // The angle is measured to a point 0.5 above the hazard in y and mapped from
                // Atan2's range into 0..2π.
                Position currentToHazard = PositionHelper.DifferenceVector(new Position() { x = hazard.Value.x, y = hazard.Value.y + 0.5f }, currentPosition);
                hazardAngle = (float)Math.Atan2(currentToHazard.y, currentToHazard.x);

                if (hazardAngle < 0) hazardAngle = (float)Math.PI * 2.0f + hazardAngle;
            }else
                hazardBrainID = 0;
            
            
            return hazard;
        }

        /// <summary>
        /// Clears the path immediately, leaving the version counter and the reserved vertex
        /// unchanged.
        /// </summary>
        public void ResetCurrentPath()
        {
            _currentMovementPath = null; 
        }
        /// <summary>
        /// Fixes up the executor's step against the current path: 0 when the executor runs an older
        /// version, the last index with a true result when it ran past the end, otherwise
        /// unchanged.
        /// </summary>
        public bool CheckPathProgress(uint runningVersion, ref int pathExecutionStep)
        {
            bool pathDepleted = false;
            // A running version below the current one means a new path was installed since the
            // executor started.
            if (runningVersion < currentMovementPathVersion)
                pathExecutionStep = 0;
            else if (_currentMovementPath != null && pathExecutionStep >= _currentMovementPath.Count)
            {
                // A step at or past Count means every point was visited; clamping keeps the index
                // valid.
                pathDepleted = true;
                pathExecutionStep = _currentMovementPath.Count - 1;
            }
            return pathDepleted;
        }
        /// <summary>
        /// Zero restarts the seek timer; any other value sets it to minus its magnitude, so
        /// ExtendSeek(3) gives 3 extra seconds before the timer reaches zero.
        /// </summary>
        public void ExtendSeek(float floorValue = 0.0f)
        {
            if (floorValue==0.0f)
                timer_SeekEnemyElapsedTime = 0.0f;
            else
                timer_SeekEnemyElapsedTime = -Math.Abs(floorValue);
        }

        /// <summary>
        /// Replaces the current path with a grid path limited to maxWalkDistance; on failure the
        /// path becomes null and the failure counter rises.
        /// </summary>
        protected void CalculatePath(MovementGameState gamestate, MovementVertex startingPos, MovementVertex targetPos, float maxWalkDistance)
        {
            _currentMovementPath = gamestate.movementMatrix.ComputeAstarPath(startingPos, targetPos, maxWalkDistance);
            if (_currentMovementPath != null)
            {

                // The previous target is released before the new end point is claimed, so the
                // brain holds at most one reservation from here.
                if(ReservedVertex != null)
                    ReservedVertex.ReservedFor = null;
                ReservedVertex = _currentMovementPath[_currentMovementPath.Count - 1];
                _currentMovementPath[_currentMovementPath.Count - 1].ReservedFor = this;
                
                // A fresh timeout slot per point and a new version make the executor restart at
                // the first point through CheckPathProgress.
                currentMovementPath_timeouts = new float[_currentMovementPath.Count];
                currentMovementPathVersion++;
            }else
                failedPathSearches++;

        }

        /// <summary>
        /// Only flags the request; CalculateMovement drops the path on its next call.
        /// </summary>
        public void ClearCurrentPath()
        {
            clearPath = true;
        }

        /// <summary>
        /// Marks the anchor valid so later roam targets are drawn around it until a behaviour
        /// change invalidates it.
        /// </summary>
        protected void SavePosition(float xPos, float yPos)
        {
            savedPosition.x = xPos;
            savedPosition.y = yPos;
            savedPositionIsvalid = true;
        }

        /// <summary>
        /// Shortens a distance by up to PERSPECTIVE_DIM_FACTOR as the angle turns vertical: 4 units
        /// at angle 0 stay 4, at π/2 they become 3.
        /// </summary>
        protected float PerspectiveDistance(float horizontalDistance, float angle)
        {
            return horizontalDistance * (1.0f - (float)Math.Abs(Math.Sin(angle)) * PERSPECTIVE_DIM_FACTOR);
        }
    }
}
