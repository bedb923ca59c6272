// Stand-in for the Unity engine: MeshFilter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // This stub returns the shared mesh itself. Unity gives the filter its own copy of the
            // mesh on first access.
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }
}
