// Stand-in for the Unity engine: Collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        // Every collider made, for the physics queries (destroyed ones are dropped there).
        internal static readonly List<Collider> s_all = new List<Collider>();

        public Collider()
        {
            s_all.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
}
