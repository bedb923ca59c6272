// Stand-in for the Unity engine: Collision.
namespace UnityEngine
{
    public partial class Collision
    {
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public Collider collider { get; set; }
        /// <summary>
        /// These use the collider; Unity uses the hit rigidbody's object and transform when there
        /// is one.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }
}
