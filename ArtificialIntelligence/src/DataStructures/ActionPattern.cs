using System.Collections.Generic;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// A sequence of timed actions that a brain runs one after the other. The brain advances
    /// stepIndex; once it passes the last action, the pattern waits patternCooldown seconds
    /// before the brain drops it.
    /// </summary>
    public class ActionPattern
    {
        public List<PatternAction> Actions = new List<PatternAction>();
        public int stepIndex = 0;
        public float patternCooldown = 0f;
        /// <summary>
        /// False holds the brain's movement behaviour until the actions run out.
        /// </summary>
        public bool allowMovementBehaviourChange = true;
        public bool allowPatternRepetition = true;

        /// <summary>
        /// Starts the pattern over from its first action.
        /// </summary>
        public void Reset()
        {
            stepIndex = 0;
            foreach (PatternAction action in Actions)
                action.Reset();
        }
    }
}
