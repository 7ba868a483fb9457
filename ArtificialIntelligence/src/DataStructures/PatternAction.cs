using ArtificialIntelligence.Core;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// One step of an ActionPattern.
    /// </summary>
    public abstract class PatternAction
    {
        /// <summary>
        /// Returns the parameters the character acts on now. currentParameters are those it
        /// still holds from the last call; elapsedTime is in seconds since then. moveToNext
        /// tells the brain that this action is done.
        /// </summary>
        public abstract ActionParameters Execute(AIBrain brain, ActionParameters currentParameters, float elapsedTime, out bool moveToNext);

        /// <summary>
        /// Clears the run state, so the action can run again.
        /// </summary>
        public virtual void Reset() { }
    }

    /// <summary>
    /// Draws the gun and asks for a shot on every call for duration seconds; the character
    /// fires each time its gun is ready.
    /// </summary>
    public class PatternAction_Fire : PatternAction
    {
        public float duration;
        private float elapsed = 0f;

        public PatternAction_Fire(float duration)
        {
            this.duration = duration;
        }

        public override ActionParameters Execute(AIBrain brain, ActionParameters currentParameters, float elapsedTime, out bool moveToNext)
        {
            elapsed += elapsedTime;
            moveToNext = elapsed >= duration;
            return new ActionParameters() { drawGun = true, shoot = true };
        }

        public override void Reset()
        {
            elapsed = 0f;
        }
    }
}
