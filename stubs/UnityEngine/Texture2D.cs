// Stand-in for the Unity engine: Texture2D (holds RGBA pixels).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true in this stub; in Unity a texture stops being readable after Apply with
        /// makeNoLongerReadable set.
        /// </summary>
        public bool isReadable => true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        /// <summary>
        /// The Apply overloads do nothing here, as pixels live only in memory; in Unity they upload
        /// the pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        /// <summary>
        /// The mip level is ignored here; Unity returns that level's smaller pixel array.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("Array size must be width * height.");
            }
            m_pixels = (Color32[])colors.Clone();
        }

        // Bilinear sample at normalized coordinates (clamped at the edges).
        public Color GetPixelBilinear(float u, float v)
        {
            // Edges always clamp here whatever wrapMode says; Unity follows the texture's wrap
            // mode when sampling.
            if (width == 0 || height == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            float x = u * width - 0.5f;
            float y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            Color a = PixelAt(x0, y0);
            Color b = PixelAt(x0 + 1, y0);
            Color c = PixelAt(x0, y0 + 1);
            Color d = PixelAt(x0 + 1, y0 + 1);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, fx), Color.LerpUnclamped(c, d, fx), fy);
        }

        // Copies a block of the active RenderTexture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null)
            {
                return;
            }
            int sx = (int)source.x;
            int sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x;
                    int ty = destY + y;
                    if (tx < width && ty < height && tx >= 0 && ty >= 0)
                    {
                        m_pixels[ty * width + tx] = rt.PixelAt(sx + x, sy + y);
                    }
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);

        // Reads a PNG header (size from the IHDR chunk). Pixel data is not decoded: the texture takes the size
        // and stays blank. Returns false for bytes that are not a PNG.
        internal bool LoadPng(byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != sig[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            format = TextureFormat.RGBA32;
            Resize(w, h);
            return true;
        }
    }
}
