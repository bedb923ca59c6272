// Stand-in for the Unity engine: Renderer (holds its materials and flags; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] m_sharedMaterials = new Material[0];
        private bool m_instanced;
        private MaterialPropertyBlock m_propertyBlock;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Here visibility means only enabled and active in the hierarchy; Unity's isVisible is
        /// true only while some camera renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // World bounds of the mesh (MeshFilter or skinned mesh), or an empty box at the transform's position.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer smr ? smr.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return Bounds.Transformed(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        public Material sharedMaterial
        {
            get => m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null;
            set
            {
                if (m_sharedMaterials.Length == 0)
                {
                    m_sharedMaterials = new Material[1];
                }
                else
                {
                    m_sharedMaterials = (Material[])m_sharedMaterials.Clone();
                }
                m_sharedMaterials[0] = value;
                m_instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set
            {
                m_sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                m_instanced = false;
            }
        }

        // The renderer's own copies of its materials, made on first use.
        public Material material
        {
            get
            {
                Instance();
                return m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                m_instanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                Instance();
                return (Material[])m_sharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = value;
                m_instanced = true;
            }
        }

        private void Instance()
        {
            if (m_instanced)
            {
                return;
            }
            m_instanced = true;
            var copies = new Material[m_sharedMaterials.Length];
            for (int i = 0; i < copies.Length; i++)
            {
                Material src = m_sharedMaterials[i];
                if (src != null)
                {
                    copies[i] = new Material(src) { name = src.name + " (Instance)" };
                }
            }
            m_sharedMaterials = copies;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_sharedMaterials);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(m_propertyBlock);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_propertyBlock = new MaterialPropertyBlock();
            m_propertyBlock.CopyFrom(properties);
        }

        public bool HasPropertyBlock() => m_propertyBlock != null && !m_propertyBlock.isEmpty;
    }
}
