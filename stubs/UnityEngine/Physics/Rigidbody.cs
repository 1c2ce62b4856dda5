// Stand-in for the Unity engine (UnityEngine): rigidbodies bound to their transform (integrated by Physics.Simulate, no collision response) and joints.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private Vector3 m_Velocity, m_AngularVelocity, m_Force, m_Torque, m_MoveTarget;
        private Quaternion m_TurnTarget;
        private bool m_HasMove, m_HasTurn;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Stays at the pivot (zero) unless it is assigned, and it is never worked out from
        /// colliders. Unity, by contrast, derives it from the attached colliders until it is set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Moves the body to <paramref name="position"/> at the next physics step.</summary>
        public void MovePosition(Vector3 position) { m_MoveTarget = position; m_HasMove = true; }
        public void MoveRotation(Quaternion rot) { m_TurnTarget = rot; m_HasTurn = true; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * m_Mass; break;
                case ForceMode.Impulse: m_Velocity += force / m_Mass; break;
                default: m_Velocity += force; break;
            }
        }

        /// <summary>Angular response is simplified: torque over mass, as if the inertia were the mass.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_Torque += torque * m_Mass; break;
                case ForceMode.Impulse: m_AngularVelocity += torque / m_Mass; break;
                default: m_AngularVelocity += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        private bool Frozen(RigidbodyConstraints c) => (constraints & c) != 0;

        internal void Step(float dt)
        {
            if (m_HasMove) { transform.position = m_MoveTarget; m_HasMove = false; }
            if (m_HasTurn) { transform.rotation = m_TurnTarget; m_HasTurn = false; }
            if (isKinematic) { m_Force = m_Torque = Vector3.zero; return; }
            Vector3 v = m_Velocity + (m_Force / m_Mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= Mathf.Clamp01(1f - linearDamping * dt);
            m_Velocity = v = new Vector3(Frozen(RigidbodyConstraints.FreezePositionX) ? 0f : v.x,
                Frozen(RigidbodyConstraints.FreezePositionY) ? 0f : v.y, Frozen(RigidbodyConstraints.FreezePositionZ) ? 0f : v.z);
            // Angular velocity is never capped here, unlike Unity, which limits it to
            // maxAngularVelocity.
            Vector3 w = (m_AngularVelocity + m_Torque / m_Mass * dt) * Mathf.Clamp01(1f - angularDamping * dt);
            m_AngularVelocity = w = new Vector3(Frozen(RigidbodyConstraints.FreezeRotationX) ? 0f : w.x,
                Frozen(RigidbodyConstraints.FreezeRotationY) ? 0f : w.y, Frozen(RigidbodyConstraints.FreezeRotationZ) ? 0f : w.z);
            m_Force = m_Torque = Vector3.zero;
            transform.position += v * dt;
            if (w.sqrMagnitude > 0f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
        }
    }

    /// <summary>
    /// Joints only hold their settings here. No constraint links the bodies and breakForce never
    /// breaks anything, unlike Unity, which enforces joints and breaks them during the physics
    /// step.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public class HingeJoint : Joint { }
    public class CharacterJoint : Joint { }
    public class FixedJoint : Joint { }
    public class ConfigurableJoint : Joint { }
}
