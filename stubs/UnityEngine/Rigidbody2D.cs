// Stand-in for the Unity engine: Rigidbody2D and ConstantForce2D (velocity moves the body; Physics2D pushes it out of solid colliders).
namespace UnityEngine
{
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4,
    }

    /// <summary>A body moved by Physics2D each fixed step: for a dynamic (not kinematic) body forces, gravity
    /// times gravityScale and drag change the velocity; the velocity moves the transform.</summary>
    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float mass = 1f;
        public float drag;
        public float gravityScale = 1f;
        public bool isKinematic;
        public bool simulated = true;
        public RigidbodyInterpolation2D interpolation;
        public RigidbodyConstraints2D constraints;
        Vector2 force;

        /// <summary>Adds a force for the next fixed step (dynamic bodies only).</summary>
        public void AddForce(Vector2 force)
        {
            if (!isKinematic) this.force += force;
        }

        internal void Simulate(float dt)
        {
            if (!simulated) return;
            if (!isKinematic)
            {
                ConstantForce2D constant = GetComponent<ConstantForce2D>();
                if (constant != null && constant.enabled) force += constant.force;
                velocity += (force / mass + Physics2D.gravity * gravityScale) * dt;
                velocity *= 1f / (1f + dt * drag);
            }
            force = Vector2.zero;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) velocity.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) velocity.y = 0f;
            if (velocity != Vector2.zero) transform.position += (Vector3)(velocity * dt);
        }
    }

    /// <summary>A force added to the body's Rigidbody2D each fixed step.</summary>
    public class ConstantForce2D : Behaviour
    {
        public Vector2 force;
    }
}
