using System;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// Designer-set description of a pattern action; each pattern built from it gets its own
    /// action, so run state is not shared between characters.
    /// </summary>
    [Serializable]
    public class PatternActionSignature
    {
        /// <summary>
        /// Seconds the action lasts.
        /// </summary>
        public float duration;

        public PatternAction CreateAction()
        {
            return new PatternAction_Fire(duration);
        }
    }
}
