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
    /// times gravityScale and drag change the velocity; the velocity moves the transform. An interpolated body
    /// shows, each frame, its pose between its last two steps (a script moving its transform moves the body there).</summary>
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
        Vector2 pose, lastPose, shown;
        bool interpolating, stepped;

        /// <summary>Adds a force for the next fixed step (dynamic bodies only).</summary>
        public void AddForce(Vector2 force)
        {
            if (!isKinematic) this.force += force;
        }

        internal void Simulate(float dt)
        {
            if (!simulated) return;
            if (interpolation == RigidbodyInterpolation2D.Interpolate)
            {
                if (!interpolating || (Vector2)transform.position != shown) pose = transform.position;
                transform.position = new Vector3(pose.x, pose.y, transform.position.z);
                lastPose = pose;
            }
            interpolating = interpolation == RigidbodyInterpolation2D.Interpolate;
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

        /// <summary>The step's end: the pose the physics left the body in.</summary>
        internal void Stepped()
        {
            if (interpolating) pose = transform.position;
            stepped = true;
        }

        /// <summary>An interpolated body's transform at the fraction t of the way from its last step's pose to its pose.</summary>
        internal void Interpolate(float t)
        {
            if (!interpolating) return;
            if (!stepped && (Vector2)transform.position != shown) pose = lastPose = transform.position;
            stepped = false;
            shown = Vector2.Lerp(lastPose, pose, t);
            transform.position = new Vector3(shown.x, shown.y, transform.position.z);
        }
    }

    /// <summary>A force added to the body's Rigidbody2D each fixed step.</summary>
    public class ConstantForce2D : Behaviour
    {
        public Vector2 force;
    }
}
