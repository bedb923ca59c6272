// Stand-in for the Unity engine: Texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        // RGBA pixels, row by row from the bottom.
        internal Color32[] m_pixels = new Color32[0];

        internal void Resize(int w, int h)
        {
            width = Math.Max(0, w);
            height = Math.Max(0, h);
            m_pixels = new Color32[width * height];
        }

        internal Color32 PixelAt(int x, int y)
        {
            if (width == 0 || height == 0)
            {
                return new Color32(0, 0, 0, 0);
            }
            x = Math.Max(0, Math.Min(width - 1, x));
            y = Math.Max(0, Math.Min(height - 1, y));
            return m_pixels[y * width + x];
        }

        internal override void AfterShallowClone()
        {
            m_pixels = (Color32[])m_pixels.Clone();
        }
    }
}
