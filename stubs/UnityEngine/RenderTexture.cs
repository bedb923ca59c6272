// Stand-in for the Unity engine: RenderTexture (a pixel buffer that Graphics.Blit fills).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            Resize(width, height);
        }

        /// <summary>
        /// The format and readWrite arguments are ignored in this stub; Unity honours them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                DestroyImmediate(temp);
            }
        }

        public void Release()
        {
        }
    }
}
