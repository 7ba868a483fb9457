/*
 * Holds per-brain tuning: serializable Parameters with fixed defaults, a Status of runtime timers,
 * multipliers and flags, and action patterns grouped by movement behaviour. Clone shares the
 * Parameters object with the original, while the copy gets a fresh Status and empty pattern and
 * behaviour collections.
 */
using System;
using System.Collections.Generic;
using ArtificialIntelligence.DataStructures;


namespace ArtificialIntelligence.Core
{
    #region Auxiliar Classes

    [Serializable]
    public class BrainPsicology : System.ICloneable
    {
        /// <summary>
        /// Static, so one value is shared by every instance and a change affects all of them.
        /// </summary>
        public static float DEFAULT_TIMEOUT_LOOKFORCOVER = 1f;

        #region Parameters (Persistible)

        [Serializable]
        public class Parameters {
            public float minimumHazardDistance = 7f;
            public float feelAllyCloseIfCloserThan = 3.5f;
            public float roamDistance = 5.0f;
            /// <summary>
            /// Path reset timeouts per behaviour. Behaviours not listed have no entry, and
            /// DefendPosition and StandStill use float.MaxValue.
            /// </summary>
            public AIPathResetTimeout[] pathresetTimeout = new AIPathResetTimeout[] {
                                                                                     new AIPathResetTimeout() { behaviour = MovementBehaviours.CombatStance, timeout = 0.75f }
                                                                                    , new AIPathResetTimeout() { behaviour = MovementBehaviours.DefendPosition, timeout = float.MaxValue }
                                                                                    , new AIPathResetTimeout() { behaviour = MovementBehaviours.LookForCover, timeout = 0.10f }
                                                                                    , new AIPathResetTimeout() { behaviour = MovementBehaviours.Patrol, timeout = 2.5f }
                                                                                    , new AIPathResetTimeout() { behaviour = MovementBehaviours.Roam, timeout = 3f }
                                                                                    , new AIPathResetTimeout() { behaviour = MovementBehaviours.StandStill, timeout = float.MaxValue }
                                                                                    };
        }

        #endregion

        #region Status (In-game-trackeable parameters that can affect future decisions)

        public class Status {
            public float timeout_lookForCover = 0f;
            public float timer_wait = 0f;
            public float timer_changeCombatBehaviourTimeout = 0f;

            /// <summary>
            /// Scale factor on the cover search distance; 1 means no scaling.
            /// </summary>
            public float multiplier_maxLookForCoverDistance = 1f;

            public bool quoteDiscriminator_everSeenPlayer = false;
            public bool quoteDiscriminator_everHeardPlayer = false;

            /// <summary>
            /// The fields keep their initializer values; initParams is not read.
            /// </summary>
            public Status(Parameters initParams) {
                
            }
        }

        #endregion

        #region Inline properties

        public List<MovementBehaviours> ForbiddenBehaviours { get; private set; } // Reservado

        public Dictionary<MovementBehaviours, List<ActionPattern>> AllowedPatterns { get; private set; }


        public Parameters parameters = new Parameters();
        public Status status;

        #endregion

        #region Constructor

        public BrainPsicology() {
            parameters = new Parameters();
            status = new Status(parameters);
            AllowedPatterns = new Dictionary<MovementBehaviours, List<ActionPattern>>();
            ForbiddenBehaviours = new List<MovementBehaviours>();
        }

        /// <summary>
        /// Creates the behaviour's list on first use. The same pattern can be added more than once,
        /// and the order of addition is kept.
        /// </summary>
        public void AddAllowedPattern(MovementBehaviours movementBehaviour, ActionPattern pattern) {
            if (!AllowedPatterns.ContainsKey(movementBehaviour))
                AllowedPatterns[movementBehaviour] = new List<ActionPattern>();

            AllowedPatterns[movementBehaviour].Add(pattern);
        }

        #endregion

        #region System.ICloneable Members

        public object Clone() {
            BrainPsicology clone = new BrainPsicology();

            // Copies the reference, so the original and the clone share one Parameters, and a
            // change made through either is seen by both.
            clone.parameters = this.parameters;
            // A new Status starts at its defaults, so timers and flags are not copied.
            // AllowedPatterns and ForbiddenBehaviours stay the empty ones made by the constructor.
            clone.status = new Status(parameters);

            return clone;
        }

        #endregion
    }

    #endregion
}
