// Stand-in for the Unity engine: ImageConversion (in its own assembly, UnityEngine.ImageConversionModule).
namespace UnityEngine
{
    public static partial class ImageConversion
    {
        // Accepts a PNG: the texture takes the width and height from its IHDR chunk (pixels are not decoded).
        // Returns false for bytes that are not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            return tex != null && tex.LoadPng(data);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }
    }
}
