// Stand-in for the Unity engine: Vector4.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
        public static Vector4 one => new Vector4(1f, 1f, 1f, 1f);

        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public override string ToString()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", ci) + ", " + y.ToString("F2", ci) + ", " + z.ToString("F2", ci) + ", " + w.ToString("F2", ci) + ")";
        }
    }
}
