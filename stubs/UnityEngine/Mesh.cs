// Stand-in for the Unity engine: Mesh (vertex data is held; bounds are computed from the vertices).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// This has a setter in this stub. In Unity, isReadable is read-only.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public int vertexCount => m_vertices.Length;

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            // This stub accepts an array of any length. Unity rejects a normals array whose length
            // differs from the vertex count.
            set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_uv.Clone();
            set => m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set => m_subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
                if (value >= 0 && m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
                }
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            // An index past the last submesh grows subMeshCount here. Unity instead logs an
            // out-of-bounds error and sets nothing.
            if (submesh >= m_subMeshes.Count)
            {
                subMeshCount = submesh + 1;
            }
            m_subMeshes[submesh] = (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Every channel but 0 is silently ignored in this stub. Unity stores channels 1 to 7
            // as the further UV sets.
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f;
                    n[tris[i + 1]] += f;
                    n[tris[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_normals = n;
        }

        internal override void AfterShallowClone()
        {
            m_subMeshes = new List<int[]>(m_subMeshes);
        }
    }
}
