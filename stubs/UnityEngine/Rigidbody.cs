// Stand-in for the Unity engine: Rigidbody (holds its values; no simulation).
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        private Vector3 m_velocity;

        public Vector3 velocity
        {
            get => m_velocity;
            set => m_velocity = value;
        }

        public Vector3 linearVelocity
        {
            get => m_velocity;
            set => m_velocity = value;
        }

        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);

        public void WakeUp()
        {
        }

        /// <summary>
        /// Moves the transform at once here; in Unity MovePosition takes effect during the next
        /// physics simulation step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }
}
