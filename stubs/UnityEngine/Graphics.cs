// Stand-in for the Unity engine: Graphics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Graphics
    {
        // Copies the source pixels into the destination, scaled by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || dest.width == 0 || dest.height == 0)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / dest.width;
                    int sy = source.height == 0 ? 0 : y * source.height / dest.height;
                    dest.m_pixels[y * dest.width + x] = source.PixelAt(sx, sy);
                }
            }
        }
    }
}
