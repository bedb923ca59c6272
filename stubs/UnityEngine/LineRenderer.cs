// Stand-in for the Unity engine: LineRenderer (positions, widths and colours are held).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        /// <summary>
        /// An index outside positionCount throws here; Unity logs an error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public Vector3 GetPosition(int index) => m_positions[index];
    }
}
