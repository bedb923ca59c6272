// Stand-in for the Unity engine: Gradient (colour and alpha keys; Evaluate interpolates linearly).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// Always blends linearly between neighbouring keys; Unity's Gradient also has a Fixed
        /// mode, which this stub lacks.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys != null && colorKeys.Length > 0)
            {
                c = Sample(colorKeys.Length, i => colorKeys[i].time, i => colorKeys[i].color, time, Color.LerpUnclamped);
            }
            float a = 1f;
            if (alphaKeys != null && alphaKeys.Length > 0)
            {
                a = Sample(alphaKeys.Length, i => alphaKeys[i].time, i => alphaKeys[i].alpha, time, Mathf.LerpUnclamped);
            }
            c.a = a;
            return c;
        }

        private static T Sample<T>(int n, Func<int, float> timeOf, Func<int, T> valueOf, float t, Func<T, T, float, T> lerp)
        {
            if (t <= timeOf(0))
            {
                return valueOf(0);
            }
            for (int i = 1; i < n; i++)
            {
                if (t <= timeOf(i))
                {
                    float span = timeOf(i) - timeOf(i - 1);
                    float f = span > 0f ? (t - timeOf(i - 1)) / span : 1f;
                    return lerp(valueOf(i - 1), valueOf(i), f);
                }
            }
            return valueOf(n - 1);
        }
    }
}
